/*
 * Converts between query-style strings and dictionaries: ParseFragment reads key=value pairs from
 * a redirect fragment, and ToUrlParamString writes a dictionary back as key=value pairs joined by
 * '&'.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VkApi
{
    public class VkUtils
    {
        public static IDictionary<string, string> ParseFragment(string fragment)
        {
            var parameters = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(fragment))
            {
                return parameters;
            }
            // Empty pieces are dropped, so "a=1&&b=2" yields two components.
            var fragmentComponents = fragment.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            if (fragmentComponents.Length == 0)
            {
                return parameters;
            }
            foreach (var component in fragmentComponents)
            {
                // Pieces without '=' are skipped; the key ends at the first '=', so "b=x=y" gives
                // key "b" and value "x=y".
                if (component.Contains("="))
                {
                    var index = component.IndexOf('=');
                    var key = component.Substring(0, index);
                    var value = component.Substring(index + 1, component.Length - index - 1);
                    // Add throws ArgumentException when a key repeats in the fragment.
                    parameters.Add(key, value);
                }
            }
            return parameters;
        }

        public static string ToUrlParamString(IDictionary<string, string> parameters)
        {
            var sb = new StringBuilder();
            var first = true;
            foreach (var parameter in parameters)
            {
                // '&' goes before every pair but the first, so {a:1, b:2} becomes "a=1&b=2"; keys
                // and values are appended as given.
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append('&');
                }
                sb.Append(parameter.Key);
                sb.Append('=');
                sb.Append(parameter.Value);
            }
            return sb.ToString();
        }
    }
}
