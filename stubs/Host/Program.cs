// Stand-in for the host programs (event server, Management Client, Smart Client): the one short
// example that loads the plug-ins and does the host's part. Host.exe <Service|Administration|SmartClient> <plug-in dll>...
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using VideoOS.Platform;

namespace Host
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            EnvironmentType environment;
            if (args.Length < 2 || !Enum.TryParse(args[0], true, out environment))
            {
                Console.Error.WriteLine("usage: Host.exe <Service|Administration|SmartClient> <plug-in dll>...");
                return 2;
            }
            var paths = new List<string>(args);
            paths.RemoveAt(0);
            HostSession session = HostSession.Start(environment, paths);
            try
            {
                if (environment == EnvironmentType.Service)
                {
                    var stopped = new ManualResetEvent(false);
                    Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
                    stopped.WaitOne();
                }
                else
                {
                    Application.EnableVisualStyles();
                    Application.Run(new HostWindow(session));
                }
            }
            finally
            {
                session.Close();
            }
            return 0;
        }
    }
}
