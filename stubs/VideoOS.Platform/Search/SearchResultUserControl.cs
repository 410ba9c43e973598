// Stand-in for the host SDK (VideoOS.Platform): part of the Smart Client's search (WPF).
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Platform.Search
{
    /// <summary>
    /// The WPF control the host shows for one search result.
    /// </summary>
    public abstract class SearchResultUserControl : UserControl
    {
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(SearchResultUserControl), new PropertyMetadata(false));

        /// <summary>
        /// True while the control still waits for its data; the host shows a busy sign meanwhile.
        /// </summary>
        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        public abstract void Init(SearchResultData searchResultData);

        public abstract void Close();
    }
}
