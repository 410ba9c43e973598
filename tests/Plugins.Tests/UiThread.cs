using System;
using System.Threading;
using System.Windows.Forms;

namespace Plugins.Tests
{
    /// <summary>
    /// The one thread that runs the hosts' windows for all tests: Mono's Windows Forms serves one
    /// UI thread per process well, so the Management Client and Smart Client windows share it.
    /// </summary>
    internal static class UiThread
    {
        private static readonly Lazy<Control> _marshal = new Lazy<Control>(Start);

        public static void Invoke(Action action)
        {
            _marshal.Value.Invoke(action);
        }

        private static Control Start()
        {
            Control marshal = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return marshal;
        }
    }
}
