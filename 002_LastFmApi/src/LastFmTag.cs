namespace LastFmApi
{
    /// <summary>
    /// Тег Last.fm
    /// </summary>
    public class LastFmTag
    {
        public string Name { get; set; }

        /// <summary>
        /// Count is kept as the text the service sends.
        /// </summary>
        public string Count { get; set; }

        public string Url { get; set; }
    }
}
