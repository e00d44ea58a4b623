/*
 * Describes an audio album by owner, id and title, notifying bound listeners through
 * PropertyChanged only when Title actually changes; the ids raise no events.
 */
using System.ComponentModel;

namespace VkApi
{
    public class VkAudioAlbum : INotifyPropertyChanged
    {
        /// <summary>
        /// User or group id
        /// </summary>
        public string OwnerId { get; set; }
        public string AlbumId { get; set; }

        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                // Equal titles return early, so no event fires.
                if (title == value) return;
                title = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Title"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
