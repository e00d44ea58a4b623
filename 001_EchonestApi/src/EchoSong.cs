/*
 * Carries one playlist song's id, title, artist name and artist id from a reply.
 */
namespace EchonestApi
{
    public class EchoSong
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string ArtistName { get; set; }
        public string ArtistId { get; set; }
    }
}
