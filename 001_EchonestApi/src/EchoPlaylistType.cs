/*
 * Selects which "type" value PlaylistStatic sends to the playlist service.
 */
namespace EchonestApi
{
    public enum EchoPlaylistType { ArtistRadio, SongRadio, ArtistDescription }
}
