/*
 * Holds one audio track's ids, text fields, duration, stream URL and playback flag, and raises
 * PropertyChanged for the fields a bound view can change. Setters for Artist, Title and Album skip
 * unchanged values and report both their own name and FullTitle, since FullTitle is computed from
 * all three and has no setter of its own. IsPlaying reports only itself, and the remaining
 * properties raise no notifications.
 */
using System;
using System.ComponentModel;

namespace VkApi
{
    public class VkAudio : INotifyPropertyChanged
    {
        public string Aid { get; set; }

        public string OwnerId { get; set; }

        private string artist;
        public string Artist
        {
            get { return artist; }
            set
            {
                // Returning on an equal value keeps repeated assignments from raising events.
                if (artist == value) return;
                artist = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Artist"));
                // FullTitle includes Artist, so its change is reported as well.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FullTitle"));
            }
        }

        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value) return;
                title = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Title"));
                // Reported after Title so listeners reading FullTitle see the new title.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FullTitle"));
            }
        }

        public string FullTitle
        {
            get
            {
                // Title comes before Artist: Title "Song", Artist "Band" and no album give "Song -
                // Band"; with Album "LP" it gives "Song - Band (LP)".
                if (string.IsNullOrEmpty(Album))
                    return Title + " - " + Artist;
                return Title + " - " + Artist + " (" + Album + ")";
            }
        }

        public TimeSpan Duration { get; set; }

        public string Url { get; set; }

        public string LyricsId { get; set; }
        public bool HasLyrics
        {
            // True for any non-empty LyricsId; null or "" means no lyrics.
            get { return !string.IsNullOrEmpty(LyricsId); }
        }

        public bool IsAddedByUser { get; set; }

        /// <summary>
        /// Авторизованный пользователь, который загрузил или выбрал этот аудиозазапись.
        /// </summary>
        public VkProfile Player { get; set; }

        private string album;
        public string Album
        {
            get { return album; }
            set
            {
                if (album == value) return;
                album = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Album"));
                // Album appears in FullTitle only when non-empty, but this event is raised on
                // every actual change.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FullTitle"));
            }
        }

        private bool isPlaying;
        public bool IsPlaying
        {
            get { return isPlaying; }
            set
            {
                if (isPlaying == value) return;
                isPlaying = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsPlaying"));
            }
        }

        public VkAudio()
        {
            IsAddedByUser = false;
        }

		public event PropertyChangedEventHandler PropertyChanged;
    }
}
