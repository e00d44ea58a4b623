/*
 * Two text cleaners: one deletes clock times, the other deletes angle-bracket tags.
 */
using System.Text.RegularExpressions;

namespace Meridian.Helpers
{
    public static class StringHelper
    {
        #region Public Methods (2)

        public static string RemoveTimeStamp(string input)
        {
            // Matches 00:00 to 23:59 with each bracket optional on its own, so "(03:45) Song"
            // becomes " Song" and the surrounding spaces stay.
            var rgx = new Regex(@"[(]?(([0-1][0-9])|([2][0-3])):([0-5][0-9])[)]?");
            return rgx.Replace(input, "");
        }

        public static string StripTags(string input)
        {
            // Empty input gives null, not an empty string. Text between '<' and '>' is dropped
            // along with both brackets, so "a<b>c</b>" gives "ac", and an unclosed '<' drops the
            // rest of the input.
            if (string.IsNullOrEmpty(input)) return null;
            var array = new char[input.Length];
            var arrayIndex = 0;
            var inside = false;

            for (var i = 0; i < input.Length; i++)
            {
                var let = input[i];
                if (let == '<')
                {
                    inside = true;
                    continue;
                }
                if (let == '>')
                {
                    inside = false;
                    continue;
                }
                if (!inside)
                {
                    array[arrayIndex] = let;
                    arrayIndex++;
                }
            }
            return new string(array, 0, arrayIndex);
        }

        #endregion Public Methods
    }
}
