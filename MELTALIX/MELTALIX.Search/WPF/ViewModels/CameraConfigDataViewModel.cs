using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MELTALIX.MIP.Message.VCA;

namespace MELTALIX.Search.WPF.ViewModels
{
    /// <summary>
    /// One row of the camera configuration grid: a MELTALIX camera, its features and its Deep Search switch.
    /// </summary>
    public class CameraConfigDataViewModel : INotifyPropertyChanged
    {
        private bool _isActive;

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Features { get; set; }

        /// <summary>
        /// The switch can be turned on only when the camera's features support Deep Search.
        /// </summary>
        public bool IsActiveSwitchEnabled
        {
            get { return VCAPackage.IsDeepSearchFeatureSupported(Features); }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged();
                }
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
