/*
 * Builds Last.fm request signatures: BuildSig adds the method name to the parameters, joins the
 * key-sorted pairs and the secret into one string, and Md5 hashes it to lowercase hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace LastFmApi
{
    public class LastFmUtils
    {
        public static string BuildSig(string secretKey, string method, IDictionary<string, string> parameters)
        {
            // This changes the caller's dictionary, and Add throws if a "method" key is already
            // present.
            parameters.Add("method", method);
            var orderedParams = parameters.OrderBy(x => x.Key);
            StringBuilder sb = new StringBuilder();
            foreach (var param in orderedParams)
            {
                sb.Append(param.Key);
                sb.Append(param.Value);
            }
            sb.Append(secretKey);
            return Md5(sb.ToString());
        }

        public static string Md5(string input)
        {
            var md5 = new MD5CryptoServiceProvider();
            byte[] data = Encoding.UTF8.GetBytes(input);
            data = md5.ComputeHash(data);
            var sb = new StringBuilder();
            foreach (var b in data)
                sb.Append(b.ToString("x2").ToLower());
            return sb.ToString();
        }
    }
}
