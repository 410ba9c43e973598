/*
 * Builds the VCA display option checkboxes for one view item's toolbar and reports each user
 * change as a message. The settings dictionary handed in by the caller is held by reference, so
 * every change recorded here also shows up in the caller's dictionary. On Loaded the panel is
 * rebuilt from CheckBoxesNameTextMap, and then the "Enable" gate is applied. A click first records
 * the new value, then redraws every checkbox's checked and enabled state, then posts only the
 * changed keys together with the view item and window FQIDs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.UI;
using VideoOS.Platform.UI.Controls;

using Newtonsoft.Json;
using InsightViewer.Core;
using static InsightViewer.Core.InsightViewerCommon;

namespace InsightViewer.Client
{
    public partial class InsightViewerVCAToolbarPluginWpfUserControl : ToolbarPluginWpfUserControl
    {
        private Item _viewItemInstance;
        private Item _window;
        /// <summary>
        /// Replaced by the constructor's argument; keyed by checkbox Name, and a missing key reads
        /// as unchecked.
        /// </summary>
        private Dictionary<string, bool> _checkBoxesSettings = new Dictionary<string, bool>();

        public InsightViewerVCAToolbarPluginWpfUserControl(Item viewItemInstance, Item window, Dictionary<string, bool> checkBoxesSettings)
            : base()
        {
            _viewItemInstance = viewItemInstance;
            _window = window;
            _checkBoxesSettings = checkBoxesSettings;
            InitializeComponent();
            // Checkboxes are built on Loaded; each load replaces the panel's set with a new one.
            this.Loaded += UpdateVCAStackPanel;
        }

        /// <summary>
        /// Update VCACheckBox StackPanel children by checkBox settings.
        /// </summary>
        public void UpdateVCAStackPanel(object sender, RoutedEventArgs e)
        {
            VCACheckBoxStackPanel.Children.Clear();
            // Each map key becomes a checkbox Name and matching settings key, and each map value
            // becomes its label.
            foreach (var pair in CheckBoxesNameTextMap)
            {
                AddCheckBox(pair.Key, pair.Value);
            }
            // Runs after every checkbox exists, so the "Enable" gate can reach all the others.
            UpdateCheckBoxes();
            VCACheckBoxStackPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Update VCACheckBox State
        /// </summary>
        private void UpdateCheckBoxes()
        {
            // The Enable box only mirrors its stored value; the others are forced off when Enable
            // is stored as false. For example, {Enable:false, ShowObjectDetailInfo:true} leaves
            // the detail box unchecked and disabled while its stored true is kept.
            foreach (VideoOSCheckBoxSmall checkbox in this.VCACheckBoxStackPanel.Children)
            {
                if (checkbox.Name == "Enable")
                {
                    if (_checkBoxesSettings.TryGetValue(checkbox.Name, out bool state))
                        checkbox.IsChecked = state;
                }
                else
                {
                    // A box with no stored value keeps the unchecked state AddCheckBox gave it and
                    // stays enabled.
                    if (_checkBoxesSettings.TryGetValue(checkbox.Name, out bool state))
                    {
                        if (_checkBoxesSettings.ContainsKey("Enable") && _checkBoxesSettings["Enable"] == false)
                        {
                            checkbox.IsEnabled = false;
                            checkbox.IsChecked = false;
                        }
                        else
                        {
                            checkbox.IsChecked = state;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add CheckBox to VCACheckBox StackPanel
        /// </summary>
        private void AddCheckBox(string name, string showTxt)
        {
            var checkbox = new VideoOSCheckBoxSmall
            {
                Margin = new Thickness(0, 2, 0, 2),
                Content = showTxt,
                Name = name,
                IsChecked = _checkBoxesSettings.ContainsKey(name) && _checkBoxesSettings[name],
                FontFamily = new FontFamily("Microsoft JhengHei UI"),
            };
            checkbox.Click += VCASettingCheckedChanged;

            this.VCACheckBoxStackPanel.Children.Add(checkbox);
        }

        /// <summary>
        /// Update VCACheckBox State and Send Setting Meesage to InsightViewerViewItem
        /// </summary>
        private void VCASettingCheckedChanged(object sender, System.EventArgs e)
        {
            var checkbox = (VideoOSCheckBoxSmall)sender;
            // The new value must be stored before the redraw below, which reads every box back
            // from the stored settings.
            Dictionary<string, bool> vcaSettingChanges = CheckBoxToVCASettingFilter(checkbox);

            // Turning Enable off only clears the other boxes on screen; their stored values stay,
            // so turning Enable back on restores the earlier choices.
            if (checkbox.Name == "Enable" && checkbox.IsChecked == false)
            {
                foreach (VideoOSCheckBoxSmall c in this.VCACheckBoxStackPanel.Children)
                {
                    if (c.Name != "Enable")
                    {
                        c.IsChecked = false;
                        c.IsEnabled = false;
                    }
                }
            }
            else
            {
                foreach (VideoOSCheckBoxSmall c in this.VCACheckBoxStackPanel.Children)
                {
                    // The redraw is driven by the stored settings, so the clicked box shows
                    // exactly what was just recorded.
                    c.IsChecked = _checkBoxesSettings.ContainsKey(c.Name) && _checkBoxesSettings[c.Name];
                    c.IsEnabled = true;
                }
            }

            // Data holds only this click's change and not the full settings; receivers use the two
            // FQIDs to tell whether the change is for them.
            Message VCADisplaySettingsChangedMessage = new Message(InsightViewerMessageId.VCADisplaySettingsChanged)
            {
                Data = new VCASettingsMessageData
                {
                    Settings = vcaSettingChanges,
                    ViewItemInstanceFQID = _viewItemInstance.FQID,
                    WindowFQID = _window.FQID
                },
            };

            EnvironmentManager.Instance.PostMessage(VCADisplaySettingsChangedMessage);
        }

        /// <summary>
        /// Update CheckBoxSettings and change key name format (CheckBoxName to VCASettingName) and update value if need
        /// </summary>
        private Dictionary<string, bool> CheckBoxToVCASettingFilter(VideoOSCheckBoxSmall checkbox)
        {
            // A null IsChecked is stored as false.
            _checkBoxesSettings[checkbox.Name] = checkbox.IsChecked.GetValueOrDefault();
            // One UI box stands for two settings. Checking ShowObjectDetailInfo posts
            // {ShowObjectSpeed:true, ShowObjectDuration:true}, while the stored key stays
            // ShowObjectDetailInfo.
            if (checkbox.Name == "ShowObjectDetailInfo")
            {
                return new Dictionary<string, bool>
                {
                    { "ShowObjectSpeed", _checkBoxesSettings[checkbox.Name] },
                    { "ShowObjectDuration", _checkBoxesSettings[checkbox.Name] },
                };
            }
            return new Dictionary<string, bool> { { checkbox.Name, _checkBoxesSettings[checkbox.Name] } };
        }
    }
}
