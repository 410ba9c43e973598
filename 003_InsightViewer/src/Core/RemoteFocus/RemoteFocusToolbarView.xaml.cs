/*
 * Turns presses on the panel's buttons into motor commands for the view model in DataContext, each
 * command being the pressed element's Tag. A motor runs from button-down until button-up sends
 * "Stop"; with no view model in DataContext, presses do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace InsightViewer.Core.RemoteFocus
{
    /// <summary>
    /// The remote-focus panel: a motor runs while its button is held, at the speed of its slider.
    /// </summary>
    public partial class RemoteFocusToolbarView : UserControl
    {
        public RemoteFocusToolbarView()
        {
            InitializeComponent();
        }

        private RemoteFocusToolbarViewModel ViewModel
        {
            get { return DataContext as RemoteFocusToolbarViewModel; }
        }

        private void MotorButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The Tag must be a string or null; a Tag of any other type makes this cast throw.
            ViewModel?.ChangeRemoteFocus((string)((FrameworkElement)sender).Tag);
        }

        private void MotorButtonUp(object sender, MouseButtonEventArgs e)
        {
            ViewModel?.ChangeRemoteFocus("Stop");
        }

        private void AutoFocusClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.ChangeRemoteFocus((string)((FrameworkElement)sender).Tag);
        }
    }
}
