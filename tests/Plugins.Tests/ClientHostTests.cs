using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DeepSearchClient;
using DeepSearchClient.Admin;
using DeepSearchClient.Background;
using Host;
using MELTALIX.Search.WinForms.Views;
using MELTALIX.Search.WPF.Models;
using MELTALIX.Search.WPF.ViewModels;
using Newtonsoft.Json;
using VideoOS.Platform;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// The client plug-in's jobs in the Management Client and Smart Client stand-ins; in the
    /// server's collection, so that no other host environment starts meanwhile.
    /// </summary>
    [Collection("Server")]
    public class ClientHostTests
    {
        /// <summary>
        /// These camera object ids are compared with plain string equality against the rows'
        /// Id.ToString() and CameraConfigData.CameraGuid, so their case and format must match those
        /// values exactly.
        /// </summary>
        internal const string Entrance = "c0000000-0000-4000-8000-00000000000a";
        internal const string Parking = "c0000000-0000-4000-8000-00000000000c";
        /// <summary>
        /// The property name under which the plug-in item stores its camera list as JSON of a
        /// CameraConfigDataGridModel.
        /// </summary>
        internal const string ConfigKey = "MELTALIX.DeepSearch.CameraConfigs";
        /// <summary>
        /// The saved items file is named after PluginId in "D" format, and item configurations are
        /// read and saved under PluginId with PluginKind.
        /// </summary>
        internal static readonly Guid PluginId = new Guid("c8c01ae4-637a-47a9-bf8b-ce1471526a73");
        internal static readonly Guid PluginKind = new Guid("D540F288-FB89-416B-B82B-1CFC4940D489");

        /// <summary>
        /// The path passed to HostSession.Start as the plug-in to load.
        /// </summary>
        internal static string ClientDll
        {
            get { return typeof(DeepSearchClientPluginDefinition).Assembly.Location; }
        }

        /// <summary>
        /// Points the site stand-in at stubs/site when the test assembly runs from a shadow copy.
        /// </summary>
        internal static void UseSite()
        {
            // An already set VIDEOOS_SITE is kept, so a value set from outside wins and the search
            // below runs at most once per process.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VIDEOOS_SITE")))
            {
                return;
            }
            // Climbs from the test assembly's folder through each parent until one contains
            // stubs/site/site.json. CodeBase gives the assembly's original location, not the
            // shadow copy's. If no folder matches, the variable stays unset.
            for (var dir = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(ClientHostTests).Assembly.CodeBase).LocalPath)); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "site", "site.json")))
                {
                    Environment.SetEnvironmentVariable("VIDEOOS_SITE", Path.Combine(dir.FullName, "stubs", "site"));
                    return;
                }
            }
        }

        internal static void ClearSavedItems()
        {
            // UseSite runs before SiteFile.Instance is first touched here.
            UseSite();
            // A missing file is left alone, so calling this twice is harmless.
            string file = Path.Combine(SiteFile.Instance.StateFolder, "items", PluginId.ToString("D") + ".json");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ConfigurationNode_RefreshSaveCancel_AndSavedListShownAfterRestart()
        {
            ClearSavedItems();
            // First host session: refresh, edit, save and cancel. The second WithNode below starts
            // a new session, which stands for a restart.
            WithNode("Deep Search Configuration", view =>
            {
                Click(view, "refreshButton");
                // Refresh finishes asynchronously and reports progress through the ProgressBar, so
                // the test waits until its value is 100.
                Pump(() => Find<ProgressBar>(view).Value == 100);
                List<CameraConfigDataViewModel> rows = Rows(view);
                // The expected order is the grid's row order, and each name carries its status in
                // parentheses.
                Assert.Equal(new[] { "Entrance (deep search)", "Lobby (metadata not recorded)", "Parking (no deep search)" }, rows.Select(r => r.Name));
                CameraConfigDataViewModel entrance = rows.Single(r => r.Id.ToString() == Entrance);
                Assert.Contains("DeepSearch", entrance.Features);
                Assert.True(entrance.IsActive);
                Assert.False(rows.Single(r => r.Id.ToString() == Parking).IsActive);

                // The view model is changed directly, as a checked box in the grid would change
                // it.
                entrance.IsActive = false;
                Click(view, "saveButton");
                // Single needs exactly one saved item, which holds only because ClearSavedItems
                // ran at the start.
                Item item = Configuration.Instance.GetItemConfigurations(PluginId, null, PluginKind).Single();
                var saved = JsonConvert.DeserializeObject<CameraConfigDataGridModel>(item.Properties[ConfigKey]);
                Assert.Equal(3, saved.Cameras.Count);
                Assert.False(saved.Cameras.Single(c => c.CameraGuid == Entrance).IsRecordingActive);

                // Cancel must bring back the last saved state, so this true has to turn back into
                // the saved false.
                Rows(view).Single(r => r.Id.ToString() == Entrance).IsActive = true;
                Click(view, "cancelButton");
                Assert.False(Rows(view).Single(r => r.Id.ToString() == Entrance).IsActive);
            });

            WithNode("Deep Search Configuration", view =>
            {
                // No refresh is clicked, so these rows can only come from the item saved in the
                // first session.
                List<CameraConfigDataViewModel> rows = Rows(view);
                Assert.Equal(3, rows.Count);
                Assert.Equal("Entrance (deep search)", rows.Single(r => r.Id.ToString() == Entrance).Name);
                Assert.False(rows.Single(r => r.Id.ToString() == Entrance).IsActive);
            });
        }

        [Fact]
        public void PluginNode_ShowsHelpPage()
        {
            WithNode("MELTALIX Deep Search Plug-in", control =>
            {
                Assert.IsType<DeepSearchHelpPage>(control);
                // Find searches depth first, so this reads the first TextBox inside the first
                // MilestoneHelpPage.
                Assert.Contains("Deep Search Configuration", Find<TextBox>(Find<MilestoneHelpPage>(control)).Text);
            });
        }

        [Fact]
        public void CapabilityPlugin_InSmartClient_FillsFeaturesFromSavedSettings()
        {
            ClearSavedItems();
            // The item is saved before the Smart Client session starts, so the plug-in finds it
            // while it starts.
            var item = new Item(new FQID(EnvironmentManager.Instance.MasterSite.ServerId) { ObjectId = Guid.NewGuid(), Kind = PluginKind }, DeepSearchConfigItemManager.ItemName);
            item.Properties[ConfigKey] = JsonConvert.SerializeObject(new CameraConfigDataGridModel
            {
                Cameras = { new CameraConfigData { CameraGuid = Entrance, Features = "DeepSearch,FaceReid", IsRecordingActive = true } }
            });
            Configuration.Instance.SaveItemConfiguration(PluginId, item);
            // DeepSearchFeaturesDict is static and keeps entries from earlier tests, so it is
            // emptied first.
            BackgroundCapabilityPlugin.DeepSearchFeaturesDict.Clear();

            HostSession session = HostSession.Start(EnvironmentType.SmartClient, new[] { ClientDll });
            try
            {
                // This is checked straight after Start with no waiting, so the features must
                // already be filled during start.
                Assert.Equal("DeepSearch,FaceReid", BackgroundCapabilityPlugin.DeepSearchFeaturesDict[Entrance]);
            }
            finally
            {
                session.Close();
                // The saved item is removed again so that later tests start with nothing saved.
                ClearSavedItems();
            }
        }

        [Fact]
        public void CapabilityPlugin_WithNothingSaved_AsksTheEventServer()
        {
            // The collection's fixture runs the event server host with 002.
            ClearSavedItems();
            BackgroundCapabilityPlugin.DeepSearchFeaturesDict.Clear();
            HostSession client = HostSession.Start(EnvironmentType.SmartClient, new[] { ClientDll });
            try
            {
                // Polls every 50 ms for up to 10 seconds until three cameras are known. The
                // assertion below still runs after a timeout and then fails on the key list.
                DateTime until = DateTime.UtcNow.AddSeconds(10);
                while (BackgroundCapabilityPlugin.DeepSearchFeaturesDict.Count < 3 && DateTime.UtcNow < until)
                {
                    Thread.Sleep(50);
                }
                // OrderBy sorts the keys, so the assertion does not depend on the order the
                // answers arrived in.
                Assert.Equal(new[] { Entrance, "c0000000-0000-4000-8000-00000000000b", Parking }, BackgroundCapabilityPlugin.DeepSearchFeaturesDict.Keys.OrderBy(k => k));
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Starts the Administration host with the client plug-in, opens the node and hands its control on.
        /// </summary>
        internal static void WithNode(string nodeText, Action<Control> check)
        {
            UseSite();
            HostSession session = HostSession.Start(EnvironmentType.Administration, new[] { ClientDll });
            try
            {
                // The window and its controls are created, used and disposed on the UI thread that
                // UiThread.Invoke runs this on.
                UiThread.Invoke(() =>
                {
                    using (var window = new HostWindow(session))
                    {
                        window.Show();
                        // First throws when no node anywhere in the tree has this exact text.
                        TreeNode node = All(window.Tree.Nodes).First(n => n.Text == nodeText);
                        window.Tree.SelectedNode = node;
                        // Lets the selection's handlers run so the node's control is placed in the
                        // panel.
                        Application.DoEvents();
                        // Single throws unless the window has exactly one Panel holding exactly
                        // one control.
                        Control shown = window.Controls.OfType<Panel>().Single().Controls.Cast<Control>().Single();
                        check(shown);
                        window.Tree.SelectedNode = null;
                        window.Show((TreeNode)null);
                    }
                });
            }
            finally
            {
                session.Close();
            }
        }

        internal static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
        {
            // Flattens the tree depth first, each node before its children.
            return nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));
        }

        internal static T Find<T>(Control root, string name = null) where T : Control
        {
            // Takes the first match in depth-first order, and the name filter applies only when a
            // name is given. First throws when nothing matches.
            return Descendants(root).OfType<T>().First(c => name == null || c.Name == name);
        }

        private static IEnumerable<Control> Descendants(Control root)
        {
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        private static List<CameraConfigDataViewModel> Rows(Control view)
        {
            return Find<DataGridView>(view).Rows.Cast<DataGridViewRow>().Select(r => (CameraConfigDataViewModel)r.DataBoundItem).ToList();
        }

        private static void Click(Control view, string button)
        {
            // DoEvents afterwards runs the work the click posted to the message loop.
            Find<Button>(view, button).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Runs the window's messages until the condition holds (awaited work continues there).
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            // Gives up after 20 seconds, checking every 20 ms. The final Assert checks the
            // condition again, so a timeout fails the test.
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (!done() && DateTime.UtcNow < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }
    }
}
