/*
 * Holds one Last.fm album: its identifiers, artist, release date, track list and image URLs in
 * five sizes. Every member is a settable property with no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace LastFmApi
{
    /// <summary>
    /// Альбом Last.fm
    /// </summary>
    public class LastFmAlbum
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Artist { get; set; }

        public string Mbid { get; set; }

        public string Url { get; set; }

        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// TrackQueries in MainViewModel turns each track into an "artist - title" query for VK,
        /// and it treats a null list as having no tracks.
        /// </summary>
        public List<LastFmTrack> Tracks { get; set; }

        public string ImageSmall { get; set; }

        public string ImageMedium { get; set; }

        public string ImageLarge { get; set; }

        public string ImageExtraLarge { get; set; }

        public string ImageMega { get; set; }
    }
}
