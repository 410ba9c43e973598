using System;
using System.ComponentModel;

namespace InsightViewer.Core.RemoteFocus
{
    /// <summary>
    /// The remote-focus panel's state: the zoom and focus motor speeds, and the motor commands the
    /// panel's buttons give.
    /// </summary>
    public class RemoteFocusToolbarViewModel : INotifyPropertyChanged
    {
        public const int MinSpeed = 1;
        public const int MaxSpeed = 7;

        private int _zoomSpeed = 4;
        private int _focusSpeed = 6;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called with the motor command: "ZoomIn", "ZoomOut", "FocusNear", "FocusFar",
        /// "AutoFocus" or "Stop".
        /// </summary>
        public Action<string> RemoteFocusChangedAction;

        public int ZoomSpeed
        {
            get { return _zoomSpeed; }
            set { SetSpeed(ref _zoomSpeed, value, nameof(ZoomSpeed)); }
        }

        public int FocusSpeed
        {
            get { return _focusSpeed; }
            set { SetSpeed(ref _focusSpeed, value, nameof(FocusSpeed)); }
        }

        public void ChangeRemoteFocus(string motor)
        {
            RemoteFocusChangedAction?.Invoke(motor);
        }

        private void SetSpeed(ref int field, int value, string name)
        {
            value = Math.Max(MinSpeed, Math.Min(MaxSpeed, value));
            if (field != value)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
