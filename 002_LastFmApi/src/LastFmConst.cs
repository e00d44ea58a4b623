/*
 * Holds URL prefixes for Last.fm authorization links and web-service method calls.
 */
namespace LastFmApi
{
    internal static class LastFmConst
    {
        internal const string AuthorizationUrlBase = "http://www.last.fm/api/auth/?";
        internal const string MethodUrlBase = "http://ws.audioscrobbler.com/2.0/?method=";
    }
}
