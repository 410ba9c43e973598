/*
 * A single configuration item of this plugin's kind is managed for the administration tree, and
 * its camera configuration string is edited through a detail user control. Init picks the first
 * stored item as CurrentItem, or builds a new one when none exist. GenerateDetailUserControl
 * creates the control, and FillUserControl then pushes the stored string into it. Each user edit
 * raises ConfigurationChangedByUser, which writes the control's string back into CurrentItem and
 * saves it. ReleaseUserControl unhooks and disposes the control, so a later
 * GenerateDetailUserControl starts from a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Admin;

namespace DeepSearchClient.Admin
{
    public class DeepSearchConfigItemManager : ItemManager
    {
        /// <summary>
        /// Name given to the configuration item when Init has to create it.
        /// </summary>
        public static readonly string ItemName = "DeepSearchConfigItem";

        // Reference to the user control
        private DeepSearchConfigUserControl _userControl;

        public DeepSearchConfigItemManager()
        {
        }

        public override void Init()
        {
            // GetItems returns only items stored under this plugin's id and kind, so an empty list
            // means no configuration has been saved yet.
            var configurationItems = GetItems();

            if (configurationItems.Count == 0)
            {
                var fqID = new FQID(EnvironmentManager.Instance.MasterSite.ServerId);

                // A new Guid gives the created item its own identity on the master site's server.
                fqID.ObjectId = Guid.NewGuid();
                fqID.Kind = DeepSearchClientPluginDefinition.DeepSearchClientPluginKind;

                CurrentItem = new Item(fqID, ItemName);

                // The new item is saved only in the Administration environment; anywhere else it
                // exists only in memory as CurrentItem.
                if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.Administration)
                {
                    Configuration.Instance.SaveItemConfiguration(DeepSearchClientPluginDefinition.DeepSearchClientPluginId, CurrentItem);
                }
            }
            else
            {
                // When several items are stored, only the first is edited and the rest are left as
                // they are.
                CurrentItem = configurationItems[0];
            }

            base.Init();
        }

        /// <summary>
        /// Called when the user control of the plugin should be generated
        /// </summary>
        /// <see cref="UserControl"/>
        public override UserControl GenerateDetailUserControl()
        {
            // Every call builds a new control and subscribes to its change event, so
            // ReleaseUserControl must run to unsubscribe and dispose the previous control.
            _userControl = new DeepSearchConfigUserControl();
            _userControl.Init();
            _userControl.ConfigurationChangedByUser += UserControl_ConfigurationChangedByUser;
            return _userControl;
        }

        /// <summary>
        /// Fill out the user control
        /// </summary>
        /// <param name="item">The item to fill the UserControl with, can be null if nothing in tree is selected.</param>
        public override void FillUserControl(Item item)
        {
            // The item argument is not read; the control is always filled from CurrentItem.
            // _userControl must already exist from GenerateDetailUserControl. When the property is
            // missing, the control keeps whatever its own Init gave it.
            if (CurrentItem != null && CurrentItem.Properties.ContainsKey(DeepSearchClientPluginDefinition.DeepSearchCameraConfigs))
            {
                string cameraConfigs = CurrentItem.Properties[DeepSearchClientPluginDefinition.DeepSearchCameraConfigs];
                EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.DeepSearchCameraConfigs, "FillUserControl: " + cameraConfigs);
                _userControl.SetCameraConfigs(cameraConfigs);
            }
        }

        /// <see cref="UserControl"/>
        /// <see cref="ItemManager.GenerateDetailUserControl"/>
        public override void ReleaseUserControl()
        {
            if (_userControl != null)
            {
                _userControl.Close();
                // Unsubscribing before Dispose stops the released control from triggering further
                // saves.
                _userControl.ConfigurationChangedByUser -= UserControl_ConfigurationChangedByUser;
                _userControl.Dispose();
                _userControl = null;
            }
            GC.Collect();
        }

        public override List<Item> GetItems()
        {
            return Configuration.Instance.GetItemConfigurations(DeepSearchClientPluginDefinition.DeepSearchClientPluginId, null, DeepSearchClientPluginDefinition.DeepSearchClientPluginKind);
        }

        /// <summary>
        /// Each user change copies the control's camera configuration string into CurrentItem and
        /// saves it at once, in any environment. Nothing happens while CurrentItem is null.
        /// </summary>
        private void UserControl_ConfigurationChangedByUser(object sender, EventArgs e)
        {
            if (CurrentItem != null)
            {
                string cameraConfigs = _userControl.GetCameraConfigs();
                CurrentItem.Properties[DeepSearchClientPluginDefinition.DeepSearchCameraConfigs] = cameraConfigs;
                EnvironmentManager.Instance.Log(false, DeepSearchClientPluginDefinition.DeepSearchCameraConfigs, "SaveItem: " + cameraConfigs);
                Configuration.Instance.SaveItemConfiguration(DeepSearchClientPluginDefinition.DeepSearchClientPluginId, CurrentItem);
            }
        }
    }
}
