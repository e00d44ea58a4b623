using System;
using System.Linq;
using System.Windows.Input;
using VkApi;

namespace Meridian.Views
{
    /// <summary>
    /// Finds tracks of the list that is playing by artist or title and plays the chosen one.
    /// </summary>
    public partial class PopupLocalSearchWindow
    {
        public PopupLocalSearchWindow()
        {
            InitializeComponent();
            // An empty query lists the whole playing list.
            Filter(string.Empty);
            Loaded += (s, e) => SearchBox.Focus();
        }

        private void Filter(string query)
        {
            var list = App.ViewModel.GetPlayingList();
            if (list == null)
            {
                ResultsList.ItemsSource = null;
                return;
            }
            ResultsList.ItemsSource = list.Where(a => Matches(a.Artist, query) || Matches(a.Title, query)).ToList();
        }

        private static bool Matches(string text, string query)
        {
            return text != null && text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void SearchBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Filter(SearchBox.Text.Trim());
        }

        private void Play()
        {
            if (ResultsList.SelectedIndex == -1) return;
            // The track belongs to the playing list, so PlayingSource stays as it is and the next
            // track follows it there.
            App.ViewModel.PlayAudio((VkAudio)ResultsList.SelectedItem);
            Close();
        }

        private void ResultsListMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Play();
        }

        private void ResultsListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) Play();
        }
    }
}
