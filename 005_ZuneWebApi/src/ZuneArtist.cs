/*
 * Holds the catalog base address used by every request and the plain artist record that the
 * parsing methods fill in.
 */
namespace ZuneWebApi
{
    public class ZuneConst
    {
        public const string MethodUrlBase = "http://catalog.zune.net/v3.2/en-US/";
    }

    public class ZuneArtist
    {
        public string Name { get; set; }

        public string Id { get; set; }

        public string BackgroundImageId { get; set; }

        public string DeviceBackgroundImageId { get; set; }
    }
}
