using System;
using LastFmApi;
using VkApi;
using Xunit;

namespace Meridian.Tests
{
    public class SignInRulesTests
    {
        [Fact]
        public void ParseReadsTokenExpiryAndUserFromTheFragment()
        {
            var result = VkAuthResult.Parse(new Uri("http://oauth.vk.com/blank.html#access_token=abc&expires_in=3600&user_id=42"));

            Assert.True(result.IsSuccess);
            Assert.Equal("abc", result.AccessToken.Token);
            Assert.Equal("42", result.UserId);
            Assert.InRange(result.AccessToken.Expires, DateTime.Now.AddSeconds(3500), DateTime.Now.AddSeconds(3700));
        }

        [Fact]
        public void ErrorFragmentGivesAFailedResult()
        {
            VkAuthResult result;
            Assert.True(VkAuthResult.TryParse("http://oauth.vk.com/blank.html#error=access_denied&error_description=denied", out result));

            Assert.False(result.IsSuccess);
            Assert.Equal("access_denied", result.Error);
            Assert.Equal("denied", result.ErrorDescription);
        }

        [Fact]
        public void AddressWithNeitherTokenNorErrorIsNoResult()
        {
            VkAuthResult result;
            Assert.False(VkAuthResult.TryParse("http://oauth.vk.com/authorize?client_id=1#display=popup", out result));
            Assert.Null(result);
            Assert.Null(VkAuthResult.Parse(new Uri("http://oauth.vk.com/blank.html#display=popup")));
        }

        [Fact]
        public void ParseFragmentSplitsAtTheFirstEqualsAndSkipsEmptyPieces()
        {
            var parameters = VkUtils.ParseFragment("a=b=c&&flag&d=");

            Assert.Equal(2, parameters.Count);
            Assert.Equal("b=c", parameters["a"]);
            Assert.Equal("", parameters["d"]);
        }

        [Fact]
        public void BuildSigHashesOrderedPairsWithTheSecret()
        {
            var parameters = new System.Collections.Generic.Dictionary<string, string> { { "token", "t1" }, { "api_key", "k1" } };

            var sig = LastFmUtils.BuildSig("s3cret", "auth.getSession", parameters);

            // md5("api_keyk1methodauth.getSessiontokent1s3cret"), worked out by hand.
            Assert.Equal("558578e6f27d41d17cb109b94de9bf1c", sig);
            Assert.Equal("auth.getSession", parameters["method"]);
        }
    }
}
