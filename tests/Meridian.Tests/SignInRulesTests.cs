/*
 * Checks two helpers that need no server: VK redirect parsing, where a fragment with neither token
 * nor error gives no result, and Last.fm request signing.
 */
using System;
using System.Collections.Generic;
using LastFmApi;
using VkApi;
using Xunit;

namespace Meridian.Tests
{
    public class SignInRulesTests
    {
        [Fact]
        public void FragmentWithNeitherTokenNorErrorIsNoResultAndPiecesSplitAtTheFirstEquals()
        {
            VkAuthResult result;
            // TryParse answers false with a null result, while Parse of the same address throws
            // instead.
            Assert.False(VkAuthResult.TryParse("http://oauth.vk.com/authorize?client_id=1#display=popup", out result));
            Assert.Null(result);
            Assert.Throws<InvalidOperationException>(() => VkAuthResult.Parse(new Uri("http://oauth.vk.com/authorize?client_id=1#display=popup")));

            // Empty pieces and pieces without "=" are skipped.
            var parameters = VkUtils.ParseFragment("a=b=c&&flag&d=");
            // Of the four pieces only "a=b=c" and "d=" count; splitting at the first "=" keeps
            // "b=c" whole and leaves "d" empty.
            Assert.Equal(2, parameters.Count);
            Assert.Equal("b=c", parameters["a"]);
            Assert.Equal("", parameters["d"]);
        }

        [Fact]
        public void BuildSigHashesTheOrderedPairsWithMethodAndSecret()
        {
            // The pairs go in token first, yet the expected hash string starts with api_key, so
            // keys are sorted, with method placed among them.
            var parameters = new Dictionary<string, string> { { "token", "t1" }, { "api_key", "k1" } };

            // md5("api_keyk1methodauth.getSessiontokent1s3cret"), worked out by hand.
            Assert.Equal("558578e6f27d41d17cb109b94de9bf1c", LastFmUtils.BuildSig("s3cret", "auth.getSession", parameters));
        }
    }
}
