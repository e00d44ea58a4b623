/*
 * Holds one Last.fm artist: its name, Mbid, listener count and image URLs in five sizes, all as
 * settable properties.
 */
namespace LastFmApi
{
    /// <summary>
    /// Исполнитель Last.fm
    /// </summary>
    public class LastFmArtist
    {
        /// <summary>
        /// Supplies the artist half of the "artist - title" query that TrackQueries builds.
        /// </summary>
        public string Name { get; set; }

        public string Mbid { get; set; }

        public int Listeners { get; set; }

        public string ImageSmall { get; set; }

        public string ImageMedium { get; set; }

        public string ImageLarge { get; set; }

        public string ImageExtraLarge { get; set; }

        public string ImageMega { get; set; }
    }
}
