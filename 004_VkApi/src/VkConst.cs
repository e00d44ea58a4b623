/*
 * Holds the OAuth authorization and API method URL bases, the redirect URL, and two integer
 * limits, all internal.
 */
namespace VkApi
{
    static class VkConst
    {
        internal const string AuthorizationUrlBase = "https://oauth.vk.com/authorize?";
        internal const string MethodUrlBase = "https://api.vk.com/method/";
        internal const string RedirectUrl = "http://api.vk.com/blank.html/";

        internal const int MaxNews = 100;
        internal const int MaxAudio = 200;
    }
}
