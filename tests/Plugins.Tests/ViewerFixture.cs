/*
 * Starts a client host and an administration host with the viewer plug-in, shows a window for each
 * on the shared UI thread, and waits until the first view item's renderer has a picture buffer.
 * Saved state files for the fixed view item and parking camera are deleted first, so earlier runs
 * do not carry state over. Accessors walk private fields by reflection down to the renderer, and
 * Ui runs calls on the client window's thread. WaitFor here treats an exception from the condition
 * as not yet true, because the view and renderer can be missing while the windows load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Host;
using MELTALIX.Enhancer.DllLoader;
using VideoOS.Platform;
using VideoOS.Platform.StandIn;
using Xunit;

namespace Plugins.Tests
{
    [CollectionDefinition("Viewer")]
    public class ViewerCollection : ICollectionFixture<ViewerFixture>
    {
    }

    /// <summary>
    /// 003 loaded by the stand-in Smart Client and Management Client hosts, their windows running on
    /// a UI thread of their own as in the host programs.
    /// </summary>
    public sealed class ViewerFixture : IDisposable
    {
        /// <summary>
        /// Same id as ServerFixture.CameraC.
        /// </summary>
        public const string ParkingCamera = "c0000000-0000-4000-8000-00000000000c";
        public const string ViewItemId = "e1000000-0000-4000-8000-000000000001";

        public ViewerFixture()
        {
            // Removes saved properties and associated files before the hosts load.
            foreach (string file in StateFiles())
            {
                File.Delete(file);
            }
            try
            {
                // The event server's message service, which carries the tab's indication.
                MessageService.Start(MessageService.Port);
            }
            catch (SocketException)
            {
                // Another event server on this machine holds the port; it carries the messages.
            }
            string dll = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ViewerFixture).Assembly.CodeBase).LocalPath), "InsightViewer.dll");
            SmartClient = HostSession.Start(EnvironmentType.SmartClient, new[] { dll });
            Administration = HostSession.Start(EnvironmentType.Administration, new[] { dll });
            // The windows are created and shown on UiThread, which owns them from then on. Ui
            // reaches that thread through ClientWindow.
            UiThread.Invoke(() =>
            {
                ClientWindow = new HostWindow(SmartClient);
                AdminWindow = new HostWindow(Administration);
                ClientWindow.Show();
                AdminWindow.Show();
            });
            // Waits for the client view to exist and for the first renderer's input picture buffer
            // pointer to be non-zero.
            WaitFor(() => View != null && Renderer(0).Option.InVPicture.Buffer != IntPtr.Zero);
        }

        public HostSession SmartClient { get; }

        public HostSession Administration { get; }

        public HostWindow ClientWindow { get; private set; }

        public HostWindow AdminWindow { get; private set; }

        /// <summary>
        /// The view the Smart Client host opened.
        /// </summary>
        public SmartClientView View
        {
            // Searches the client window's control tree on its own thread, and gives null until a
            // view control exists.
            get { return Ui(() => Find<SmartClientView>(ClientWindow)); }
        }

        public static IEnumerable<string> StateFiles()
        {
            string state = SiteFile.Instance.StateFolder;
            // Collects the view item's properties file and, if the associated folder exists, every
            // file there whose name starts with the parking camera id and an underscore. Only
            // files that exist are returned.
            return new[] { Path.Combine(state, "properties", ViewItemId + ".json") }
                .Concat(Directory.Exists(Path.Combine(state, "associated")) ? Directory.GetFiles(Path.Combine(state, "associated"), ParkingCamera + "_*") : new string[0])
                .Where(File.Exists);
        }

        /// <summary>
        /// The maker's renderer behind a view item of the view.
        /// </summary>
        public Renderer Renderer(int index)
        {
            // Two private _renderer fields in a row: the manager's wrapper, then the Renderer
            // inside it.
            return (Renderer)Get(Get(Manager(index), "_renderer"), "_renderer");
        }

        /// <summary>
        /// The view item's ViewItemUserControlManager.
        /// </summary>
        public object Manager(int index)
        {
            // Indexes View.ViewItemControls, so an index out of range throws.
            return Get(View.ViewItemControls[index], "_viewItemUserControlManager");
        }

        /// <summary>
        /// Switches the client's mode as its mode buttons do, and waits until the view item has
        /// followed.
        /// </summary>
        public void SetMode(Mode mode)
        {
            // Returns early when the environment is already in that mode, because the field waited
            // on below would not change.
            if (EnvironmentManager.Instance.Mode == mode)
            {
                return;
            }
            Ui(() => View.SetMode(mode));
            // Waits until the manager's metadata object holds the new mode, then pauses half a
            // second more.
            WaitFor(() => (Mode)Get(Get(Manager(0), "_vcaMetadata"), "_mode") == mode);
            Thread.Sleep(500);
        }

        public T Ui<T>(Func<T> function)
        {
            // Control.Invoke runs the function on the window's thread and blocks until it returns.
            return (T)ClientWindow.Invoke(function);
        }

        public void Ui(Action action)
        {
            ClientWindow.Invoke(action);
        }

        /// <summary>
        /// The frame the renderer presented last.
        /// </summary>
        public Bitmap PresentedFrame(int index)
        {
            Renderer renderer = Renderer(index);
            // The bitmap is cloned under the renderer's _sync lock, and the caller owns the copy.
            lock (Get(renderer, "_sync"))
            {
                return (Bitmap)((Bitmap)Get(renderer, "_presented")).Clone();
            }
        }

        public static T Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                // Depth-first: returns the first match in Controls order, checking each child
                // before its descendants.
                T found = child as T ?? Find<T>(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static object Get(object target, string field)
        {
            // Walks up the base types, because a private field of a base class is not found
            // through the derived type.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (info != null)
                {
                    return info.GetValue(target);
                }
            }
            // Reached only when no type in the chain declares the field.
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Unlike ServerFixture.Call, this also finds static methods.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Try(condition))
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // The windows are closed on their owning thread before the sessions close.
            Ui(() =>
            {
                ClientWindow.Close();
                AdminWindow.Close();
            });
            SmartClient.Close();
            Administration.Close();
        }

        private static bool Try(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
