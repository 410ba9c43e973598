/*
 * Per-view-item toolbar button that opens the VCA display settings panel and decides when that
 * button is shown. Three message receivers drive it. Settings messages fill a checkbox-state map
 * that is handed to every generated panel. Two dewarp-type messages toggle Visible, which starts
 * false and becomes true only for the original dewarp type. Messages are matched against this view
 * item instance and window, with null target ids applying to all, and Close unregisters every
 * receiver.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using MELTALIX.Enhancer;
using MELTALIX.Enhancer.Fisheye;
using InsightViewer.Core;
using InsightViewer.Properties;
using VideoOS.Platform.Messaging;


namespace InsightViewer.Client
{
    class InsightViewerViewItemVCAToolbarPluginInstance : ViewItemToolbarPluginInstance
    {
        private List<object> _messageReceivers = new List<object>();
        private Item _viewItemInstance;
        private Item _window;
        /// <summary>
        /// The same dictionary object is passed to every generated panel, so later settings
        /// messages change the map those panels hold.
        /// </summary>
        private Dictionary<string, bool> _checkBoxesSettings = new Dictionary<string, bool>();

        public override void Init(Item viewItemInstance, Item window)
        {
            _viewItemInstance = viewItemInstance;
            _window = window;
            Icon = Resources.VCAToolBar;
            Visible = false;
            Title = "VCA display setting";
            Tooltip = "Custom VCA display setting";
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(SetVCADisplaySettingsReceiver, new MessageIdFilter(InsightViewerMessageId.SetVCADisplaySettings)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(DewarpTypeChangedReceiver, new MessageIdFilter(InsightViewerMessageId.SelectedDewarpTypeChanged)));
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(UpdateVCADewarpTypeReceiver, new MessageIdFilter(InsightViewerMessageId.UpdateVCADewarpType)));
        }

        public override ToolbarPluginWpfUserControl GenerateWpfUserControl()
        {
            return new InsightViewerVCAToolbarPluginWpfUserControl(_viewItemInstance, _window, _checkBoxesSettings);
        }

        public override void Close()
        {
            foreach (var item in _messageReceivers)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(item);
            }
            _messageReceivers.Clear();
        }

        /// <summary>
        /// Inserts a missing key or overwrites an existing one.
        /// </summary>
        private void UpdateCheckBoxesSettingsMap(string key, bool value)
        {
            if (_checkBoxesSettings.ContainsKey(key))
            {
                _checkBoxesSettings[key] = value;
                return;
            }

            _checkBoxesSettings.Add(key, value);
        }

        /// <summary>
        /// Keys found in the checkbox text map are copied as they are. ShowObjectSpeed and
        /// ShowObjectDuration both write the single ShowObjectDetailInfo entry, so if both arrive,
        /// the later one in enumeration order wins. Any other key is dropped.
        /// </summary>
        private void VCASettingsToCheckBoxesFilter(Dictionary<string, bool> settings)
        {
            foreach (KeyValuePair<string, bool> item in settings)
            {
                string key = item.Key;
                bool value = item.Value;

                if (InsightViewerCommon.CheckBoxesNameTextMap.ContainsKey(key))
                {
                    UpdateCheckBoxesSettingsMap(key, value);
                    continue;
                }

                if ("ShowObjectSpeed" == key || "ShowObjectDuration" == key)
                {
                    UpdateCheckBoxesSettingsMap("ShowObjectDetailInfo", value);
                    continue;
                }
            }
        }

        private object SetVCADisplaySettingsReceiver(Message message, FQID sender, FQID related)
        {
            if (message.Data is InsightViewerCommon.VCASettingsMessageData data)
            {
                // A null id in the message matches any instance or window; a non-null id needs a
                // non-null local item with an equal FQID.
                bool isMatchViewItemInstance = (data.ViewItemInstanceFQID == null) || ((_viewItemInstance != null) && data.ViewItemInstanceFQID.Equals(_viewItemInstance.FQID));
                bool isMatchWindow = (data.WindowFQID == null) || ((_window != null) && data.WindowFQID.Equals(_window.FQID));
                if (isMatchViewItemInstance && isMatchWindow)
                    VCASettingsToCheckBoxesFilter(data.Settings);
            }

            return null;
        }

        private object DewarpTypeChangedReceiver(Message message, FQID sender, FQID related)
        {
            // Matched twice: first the message's RelatedFQID against this instance's GUIDs, then
            // the payload's instance ObjectId.
            if(_viewItemInstance.FQID.EqualGuids(message.RelatedFQID))
            {
                if (message.Data is InsightViewerCommon.FisheyeToolbarInfo toolbarInfo)
                    if (toolbarInfo.ViewItemInstanceFQID.ObjectId == _viewItemInstance.FQID.ObjectId)
                    {
                        UpdateVCAPanelVisible(toolbarInfo.DewarpType);
                    }
                
            }

            return null;
        }

        private object UpdateVCADewarpTypeReceiver(Message message, FQID sender, FQID related)
        {
            if (message.Data is InsightViewerCommon.VCADewarpTypeMessageData data)
            {
                bool isMatchViewItemInstance = (data.ViewItemInstanceFQID == null) || ((_viewItemInstance != null) && data.ViewItemInstanceFQID.Equals(_viewItemInstance.FQID));
                // A null FQID is a broadcast and passes both tests without being dereferenced.
                if (isMatchViewItemInstance)
                    if (data.ViewItemInstanceFQID == null || data.ViewItemInstanceFQID.ObjectId == _viewItemInstance.FQID.ObjectId)
                    {
                        UpdateVCAPanelVisible(data.DewarpType);
                    }
            }

            return null;
        }

        private void UpdateVCAPanelVisible(string dewarpType)
        {
            // Shown only for the original type; any other value, null included, hides the button.
            if (dewarpType == DewarpTypeStr.DewarpTypeOriginal)
            {
                Visible = true;
                return;
            }

            Visible = false;
        }
    }
}
