/*
 * Turns an OAuth redirect URI into an access token, user id and optional error. Parse and TryParse
 * strip the fragment's leading '#', split the rest into key/value pairs with
 * VkUtils.ParseFragment, and build a result only when access_token or error is present. Parse
 * throws when no result can be built, while TryParse returns false and a null result for those
 * cases and for exceptions raised while parsing.
 */
using System;
using System.Collections.Generic;

namespace VkApi
{
    public class VkAuthResult
    {
        public VkAuthResult(string accessToken, DateTime expires, string userId)
        {
            AccessToken = new VkAccessToken(accessToken, expires);
            UserId = userId;
        }

        public VkAuthResult(IDictionary<string, string> parameters)
        {
            AccessToken = new VkAccessToken();
            if (parameters.ContainsKey("access_token"))
            {
                AccessToken.Token = parameters["access_token"];
            }
            if (parameters.ContainsKey("expires_in"))
            {
                // expires_in counts seconds from now: "86400" gives an Expires one day after the
                // current local time, while "0" gives DateTime.MaxValue so the token never reports
                // expired. A non-numeric value throws here.
                var expiresSeconds = Convert.ToDouble(parameters["expires_in"]);
                AccessToken.Expires = expiresSeconds == 0 
                                          ? DateTime.MaxValue 
                                          : DateTime.Now.AddSeconds(expiresSeconds);
            }
            if (parameters.ContainsKey("error"))
            {
                Error = parameters["error"];
            }
            if (parameters.ContainsKey("error_description"))
            {
                ErrorDescription = parameters["error_description"];
            }
            if (parameters.ContainsKey("user_id"))
            {
                UserId = parameters["user_id"];
            }
        }

        public VkAccessToken AccessToken { get; private set; }

        public string UserId { get; set; }

        public string Error { get; private set; }
        
        public string ErrorDescription { get; private set; }

        public bool IsSuccess
        {
            // Success depends only on Error being empty, not on a token being present.
            get { return string.IsNullOrEmpty(Error); }
        }

        public static VkAuthResult Parse(Uri uri)
        {
            return Parse(uri, true);
        }

        private static VkAuthResult Parse(Uri uri, bool throwExceptions)
        {
            try
            {
                if (!string.IsNullOrEmpty(uri.Fragment))
                {
                    // Fragment includes the leading '#', which Substring(1) removes.
                    var fragment = uri.Fragment.Substring(1);
                    var parameters = VkUtils.ParseFragment(fragment);
                    if (parameters.ContainsKey("access_token") || parameters.ContainsKey("error"))
                    {
                        return new VkAuthResult(parameters);
                    }
                }
                if (throwExceptions)
                {
                    throw new InvalidOperationException("Unable to parse url.");
                }
                return null;
            }
            catch (Exception) when (!throwExceptions)
            {
                // The filter lets this catch run only for TryParse, so Parse(uri) lets errors such
                // as a bad expires_in or a duplicate key propagate.
                return null;
            }
        }

        public static bool TryParse(string uriString, out VkAuthResult result)
        {
            // A string that fails the well-formedness check yields false without constructing a
            // Uri.
            if (Uri.IsWellFormedUriString(uriString, UriKind.RelativeOrAbsolute))
            {
                return TryParse(new Uri(uriString, UriKind.RelativeOrAbsolute), out result);
            }
            result = null;
            return false;
        }

        public static bool TryParse(Uri uri, out VkAuthResult result)
        {
            result = Parse(uri, false);
            return (result != null);
        }
    }
}
