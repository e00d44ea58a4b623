/*
 * Pairs an access token string with the local time it stops being valid; HasExpired compares that
 * time with DateTime.Now.
 */
using System;

namespace VkApi
{
    public class VkAccessToken
    {
        public string Token { get; internal set; }

        public DateTime Expires { get; internal set; }

        public bool HasExpired
        {
            // A token from the empty constructor has Expires of DateTime.MinValue, so it reports
            // expired.
            get { return DateTime.Now.CompareTo(Expires) >= 0; }
        }

        public VkAccessToken()
        {
        }

        public VkAccessToken(string accessToken, DateTime expirationDate)
        {
            Token = accessToken;
            Expires = expirationDate;
        }
    }
}
