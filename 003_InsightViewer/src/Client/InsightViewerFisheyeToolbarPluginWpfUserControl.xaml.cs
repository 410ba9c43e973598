/*
 * Toolbar panel of dewarp-type checkboxes for a fisheye view item, kept so that exactly one box is
 * checked. When the control loads, it hides the dual-panorama box for wall mounts and checks the
 * box whose tooltip text matches the current dewarp type. When the user checks a box, the other
 * boxes are cleared and that box's tooltip text goes to the view item's toolbar plugin instance.
 * An uncheck is undone at once. The tooltip string therefore serves as the dewarp type name in
 * both directions.
 */
using InsightViewer.Core;
using static InsightViewer.Core.InsightViewerCommon;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using VideoOS.Platform.Client;
using VideoOS.Platform.UI.Controls;

namespace InsightViewer.Client
{
    /// <summary>
    /// Interaction logic for InsightViewerFisheyeToolbarPluginWpfUserControl.xaml
    /// </summary>
    public partial class InsightViewerFisheyeToolbarPluginWpfUserControl : ToolbarPluginWpfUserControl
    {
        private InsightViewerViewItemFisheyeToolbarPluginInstance _viewItemToolbarPluginInstance;
        private FisheyeToolbarInfo _fisheyeToolbarInfo;

        public InsightViewerFisheyeToolbarPluginWpfUserControl(ViewItemToolbarPluginInstance viewItemToolbarPluginInstance, FisheyeToolbarInfo fisheyeToolbarInfo)
        {
            // The cast needs the concrete instance type, because only that type offers
            // NotifyDewarpTypeChanged; any other subtype makes the cast throw.
            this._viewItemToolbarPluginInstance = (InsightViewerViewItemFisheyeToolbarPluginInstance)viewItemToolbarPluginInstance;
            this._fisheyeToolbarInfo = fisheyeToolbarInfo;

            InitializeComponent();

            // Initial check states are applied on Loaded, when the visual tree that
            // FindVisualChildren walks is in place.
            Loaded += UpdateCheckBox;
        }

        private void UpdateCheckBox(object sender, RoutedEventArgs e)
        {
            // Without toolbar info, visibility and check states keep their XAML values.
            if (_fisheyeToolbarInfo == null)
            {
                return;
            }

            // Dual panorama only support celing mount cameras
            if (_fisheyeToolbarInfo.MountType == "Wall")
            {
                DualPanoramaCheckBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                DualPanoramaCheckBox.Visibility = Visibility.Visible;
            }

            // A null DewarpType leaves every check state as it is. Otherwise every box found,
            // including dual panorama, is checked only if its tooltip text equals the type
            // exactly.
            if (_fisheyeToolbarInfo.DewarpType != null)
            {
                foreach (VideoOSCheckBoxSmall checkbox in FindVisualChildren<VideoOSCheckBoxSmall>(this))
                {
                    checkbox.IsChecked = checkbox.ToolTip.ToString() == _fisheyeToolbarInfo.DewarpType;
                }
            }
        }

        private void DewarpTypeCheckBoxChanged(object sender, RoutedEventArgs e)
        {
            VideoOSCheckBoxSmall checkbox = (VideoOSCheckBoxSmall)sender;
            if (checkbox.IsChecked == true)
            {
                // Clearing the other boxes here is what keeps the selection exclusive.
                foreach (VideoOSCheckBoxSmall otherButton in FindVisualChildren<VideoOSCheckBoxSmall>(this))
                {
                    if (otherButton != checkbox)
                    {
                        otherButton.IsChecked = false;
                    }
                }

                // The tooltip text is the dewarp type name passed on, the same string that
                // UpdateCheckBox compares against.
                string dewarpType = checkbox.ToolTip.ToString();
                _viewItemToolbarPluginInstance.NotifyDewarpTypeChanged(dewarpType);
            }
            else
            {
                // Reject to uncheck current checkbox directly
                checkbox.IsChecked = true;
            }
        }

        /// <summary>
        /// Lazily walks the visual tree depth first, yielding matches in pre-order. The root itself
        /// is not tested, and a null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
    }
}
