// Stand-in for the host programs (event server, Management Client, Smart Client): the one short
// example that loads the plug-ins and does the host's part. Host.exe <Service|Administration|SmartClient> <plug-in dll>...
using System;
using System.Collections.Generic;
using System.Reflection;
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
                    // The plug-ins run until Ctrl+C or a stop signal, unlike the event server,
                    // which runs as a Windows service.
                    WaitForStop();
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

        /// <summary>
        /// Waits for Ctrl+C or, under Mono, for SIGINT or SIGTERM (through Mono.Posix, when present).
        /// </summary>
        private static void WaitForStop()
        {
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            const string posix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            Type signalType = Type.GetType("Mono.Unix.UnixSignal" + posix);
            Type signumType = Type.GetType("Mono.Unix.Native.Signum" + posix);
            if (signalType != null && signumType != null)
            {
                Array signals = Array.CreateInstance(signalType, 2);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGINT")), 0);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGTERM")), 1);
                MethodInfo waitAny = signalType.GetMethod("WaitAny", new[] { signals.GetType() });
                new Thread(() => { waitAny.Invoke(null, new object[] { signals }); stopped.Set(); }) { IsBackground = true }.Start();
            }
            stopped.WaitOne();
        }
    }
}
