/*
 * Provides string helpers, mostly extension methods: extracting substrings around delimiters,
 * making file names safe, finding every occurrence of a substring, stripping a prefix and regex
 * replacement. RegistryKeyExists uses RemoveLeadingString to drop a leading backslash from key
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PolicyExecutor
{
    public static class StringUtils
    {
        /// <summary>
        /// Uses the first a and the last b. For "x[a][b]y" with a="[" and b="]": posA=1, start=2,
        /// posB=6, giving "a][b". Returns empty when either is missing or when b's last match
        /// starts at or before the end of a's match.
        /// </summary>
        public static string SubstringBetween(this string value, string a, string b)
        {
            int posA = value.IndexOf(a);
            int posB = value.LastIndexOf(b);
            if (posA == -1)
            {
                return "";
            }
            if (posB == -1)
            {
                return "";
            }
            int adjustedPosA = posA + a.Length;
            if (adjustedPosA >= posB)
            {
                return "";
            }
            return value.Substring(adjustedPosA, posB - adjustedPosA);
        }

        /// <summary>
        /// Returns the text before the first match, or an empty string (not the whole string) when
        /// a is absent. For example, "a.b.c" with "." gives "a".
        /// </summary>
        public static string SubstringBefore(this string value, string a)
        {
            int posA = value.IndexOf(a);
            if (posA == -1)
            {
                return "";
            }
            return value.Substring(0, posA);
        }

        /// <summary>
        /// Uses the last match, so "a.b.c" with "." gives "c". Returns empty when a is absent or
        /// ends the string.
        /// </summary>
        public static string SubstringAfter(this string value, string a)
        {
            int posA = value.LastIndexOf(a);
            if (posA == -1)
            {
                return "";
            }
            int adjustedPosA = posA + a.Length;
            if (adjustedPosA >= value.Length)
            {
                return "";
            }
            return value.Substring(adjustedPosA);
        }
        /// <summary>
        /// Keeps the length and replaces each character found in Path.GetInvalidFileNameChars with
        /// '_'. That set depends on the platform.
        /// </summary>
        public static string ValidFileName(string strFileName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            char[] replaceChar = strFileName.ToCharArray();
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            char resultChar = '_';
            foreach (char currentChar in replaceChar)
            {
                resultChar = currentChar;
                foreach (char invChar in invalid)
                {
                    if (currentChar == invChar)
                    {
                        resultChar = '_';
                    }
                }
                sb.Append(resultChar);
            }
            return sb.ToString();
          
        }

        /// <summary>
        /// Returns an IEnumerable that iterates through all regions of the given string that equal needle
        /// </summary>
        public static IEnumerable<int> IndexOfAll(this string haystack, string needle)
        {
            int pos = 0;
            int offset = 0;

            // Matches do not overlap, and offset maps each position back to the original string:
            // "aaaa" with "aa" yields 0, then 2. An empty needle yields nothing instead of
            // looping.
            while (needle.Length > 0 && (pos = haystack.IndexOf(needle)) >= 0)
            {
                haystack = haystack.Substring(pos + needle.Length);
                offset += pos;
                yield return offset;
                offset += needle.Length;
            }
        }

        public static string RemoveLeadingString(this string str, string prefix)
        {
            // The equality test ignores case but StartsWith is case-sensitive. With prefix "abc",
            // the input "ABC" becomes empty while "ABCD" comes back unchanged.
            if (str.Equals(prefix, System.StringComparison.CurrentCultureIgnoreCase))
            {
                return "";
            }
            if (str.StartsWith(prefix))
            {
                return str.Substring(str.IndexOf(prefix) + prefix.Length);
            }
            return str;
        }

        /// <summary>
        /// Takes a Regex rather than a string pattern, so it does not collide with
        /// string.Replace(string, string).
        /// </summary>
        public static string Replace(this string str, Regex regEx, string Replacement)
        {
            return regEx.Replace(str, Replacement);
        }
    } //end Public class

}
