/*
 * Holds the display state of one search result control and raises PropertyChanged for each bound
 * property. The three thumbnail setters and SetThumbnailDisplay all go through
 * OnThumbnailsChanged, which re-announces the derived SingleThumbnail and the two thumbnail
 * visibilities. SupportReid also re-announces ReidButtonVisibility. The re-identification command
 * forwards to OnReidSearchButtonClick with this view model as sender. LoadBase64 turns base64 JPEG
 * text into frozen images that can be assigned to the image properties.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MELTALIX.Search.WPF.Models;

namespace MELTALIX.Search.WPF.ViewModels
{
    /// <summary>
    /// What one Deep Search result control shows: the camera snapshot, the object's thumbnails, the
    /// start time and the re-identification button.
    /// </summary>
    public class MilestoneSearchResultViewModel : INotifyPropertyChanged
    {
        private ImageSource _cameraThumbnail;
        private ImageSource _thumbnail;
        private ImageSource _bodyThumbnail;
        private ImageSource _faceThumbnail;
        private string _wktTrace;
        private string _startTime;
        private bool _supportReid;
        /// <summary>
        /// Starts true, so the body and face pair shows as soon as a body thumbnail is set, until
        /// SetThumbnailDisplay(false) is called.
        /// </summary>
        private bool _isThumbnailPairShown = true;

        public MilestoneSearchResultViewModel()
        {
            // The lambda captures this, so handlers receive the view model as sender; nothing
            // happens when no handler is attached.
            ReidSearchButtonCommand = new ReidCommand(() => OnReidSearchButtonClick?.Invoke(this, EventArgs.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by the re-identification button.
        /// </summary>
        public event EventHandler OnReidSearchButtonClick;

        public ICommand ReidSearchButtonCommand { get; }

        /// <summary>
        /// The person a re-identification search looks for.
        /// </summary>
        public ReidSearchCriteriaModel ReidSearchCriteria { get; } = new ReidSearchCriteriaModel();

        public string WKTTrace
        {
            get { return _wktTrace; }
            set { Set(ref _wktTrace, value); }
        }

        public string StartTime
        {
            get { return _startTime; }
            set { Set(ref _startTime, value); }
        }

        public bool SupportReid
        {
            get { return _supportReid; }
            set
            {
                Set(ref _supportReid, value);
                // Set only announces SupportReid, and ReidButtonVisibility is computed from
                // _supportReid, so without this line a bound button would keep its old visibility.
                OnPropertyChanged(nameof(ReidButtonVisibility));
            }
        }

        public ImageSource CameraThumbnail
        {
            get { return _cameraThumbnail; }
            set { Set(ref _cameraThumbnail, value); }
        }

        /// <summary>
        /// The object thumbnail of a result that is not a person.
        /// </summary>
        public ImageSource Thumbnail
        {
            get { return _thumbnail; }
            set
            {
                Set(ref _thumbnail, value);
                // SingleThumbnail and both visibilities read the thumbnail fields directly, so
                // each thumbnail setter must re-announce them after storing the value.
                OnThumbnailsChanged();
            }
        }

        public ImageSource BodyThumbnail
        {
            get { return _bodyThumbnail; }
            set
            {
                Set(ref _bodyThumbnail, value);
                OnThumbnailsChanged();
            }
        }

        public ImageSource FaceThumbnail
        {
            get { return _faceThumbnail; }
            set
            {
                Set(ref _faceThumbnail, value);
                OnThumbnailsChanged();
            }
        }

        /// <summary>
        /// The one thumbnail shown when the body and face pair is not: the object, or else the body.
        /// </summary>
        public ImageSource SingleThumbnail
        {
            // For a person result with a body but no object thumbnail, _thumbnail is null and the
            // body is shown; an object thumbnail, when set, takes precedence.
            get { return _thumbnail ?? _bodyThumbnail; }
        }

        public Visibility PairThumbnailVisibility
        {
            // The face thumbnail plays no part here: a face with a null body gives Collapsed, so
            // the single view shows instead.
            get { return _isThumbnailPairShown && _bodyThumbnail != null ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility SingleThumbnailVisibility
        {
            // Defined as the opposite of the pair visibility, so exactly one of the two views is
            // visible at any time.
            get { return PairThumbnailVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility ReidButtonVisibility
        {
            get { return _supportReid ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Shows a person's body and face side by side (true) or the body alone (false), as for
        /// the results of a re-identification search.
        /// </summary>
        public void SetThumbnailDisplay(bool showBodyAndFace)
        {
            _isThumbnailPairShown = showBodyAndFace;
            OnThumbnailsChanged();
        }

        /// <summary>
        /// A frozen image from a base64 JPEG, or null when there is none.
        /// </summary>
        public static ImageSource LoadBase64(string base64Jpeg)
        {
            if (string.IsNullOrEmpty(base64Jpeg))
            {
                return null;
            }
            try
            {
                var image = new BitmapImage();
                using (var stream = new MemoryStream(Convert.FromBase64String(base64Jpeg)))
                {
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, which is why the stream can
                    // be disposed before the image is used.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                // Freezing makes the image usable from threads other than the one that created it.
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                // Invalid base64 text or bytes that do not decode as an image produce null instead
                // of throwing to the caller.
                return null;
            }
        }

        private void OnThumbnailsChanged()
        {
            OnPropertyChanged(nameof(SingleThumbnail));
            OnPropertyChanged(nameof(PairThumbnailVisibility));
            OnPropertyChanged(nameof(SingleThumbnailVisibility));
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The field is assigned and the event raised every time, even when the new value
            // equals the old one.
            field = value;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private class ReidCommand : ICommand
        {
            private readonly Action _execute;

            public ReidCommand(Action execute)
            {
                _execute = execute;
            }

            /// <summary>
            /// CanExecute always returns true, so the result never changes and handlers are neither
            /// stored nor raised.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                _execute();
            }
        }
    }
}
