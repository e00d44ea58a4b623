namespace Meridian
{
    /// <summary>
    /// A radio station of the player service.
    /// </summary>
    public class MeridianRadio
    {
        public string Name { get; set; }

        public string LogoUrl { get; set; }

        public string StreamUrl { get; set; }

        public string TracklistUrl { get; set; }
    }
}
