using LastFmApi;

namespace Meridian.Helpers;

/// <summary>
/// Keeps the Last.fm API key and secret private to this class.
/// </summary>
public class LastFmHelper
{
    private const string ApiKey = "YOUR_LASTFM_API_KEY";
    private const string ApiSecret = "YOUR_LASTFM_API_SECRET";

    /// <summary>
    /// The Last.fm client built with the private key and secret.
    /// </summary>
    public LastFm LastFm { get; private set; }

    public LastFmHelper()
    {
        LastFm = new LastFm(ApiKey, ApiSecret);
    }
}
