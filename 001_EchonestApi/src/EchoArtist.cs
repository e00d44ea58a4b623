/*
 * Carries an artist's name and identifier as read from an artist search reply.
 */
namespace EchonestApi
{
    public class EchoArtist
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
