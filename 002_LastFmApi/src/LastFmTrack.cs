/*
 * Holds one Last.fm track, with its artist and album as nested objects, a duration and four image
 * sizes. TrackQueries reads Artist.Name and Title to look the track up on VK.
 */
namespace LastFmApi
{
    /// <summary>
    /// Трек Last.fm
    /// </summary>
    public class LastFmTrack
    {
        public string Title { get; set; }

        public LastFmArtist Artist { get; set; }

        public LastFmAlbum Album { get; set; }

        /// <summary>
        /// Длительность
        /// </summary>
        public int Duration { get; set; }

        public string ImageSmall { get; set; }

        public string ImageMedium { get; set; }

        public string ImageLarge { get; set; }

        public string ImageExtraLarge { get; set; }
    }
}
