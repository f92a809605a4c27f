using System;
using System.Collections.Generic;
using System.Text;

namespace dradaria.agent.framework.util
{
    //This class contains routines to support the conversion between arrays of
    //strings and strings, in such a way that NULL values are preserved.
    //
    //This module supports passing arrays of string variables over the agent ulsp transport.
    //
    //Strings need to be quoted and any special characters need to
    //be escaped in a round trip conversion of arrays of strings to a single string
    //and back, e.g.:
    //Before =   A,      B   ,'   c'   ,"d",e,\F\,NULL
    //After String conversion =   "A","      B   ","'   c'   ","\"d\"","e","\\F\\",NULL
    //After String to Array conversion =   A,      B,'   c'   ,"d",e,\F\,NULL
    //
    //(White space is allowed between the elements).
    //The strings are seperated by commas.
    //NULL values must be preserved, including strings with length of zero.
    //E.g.
    //Before = NULL, "" ,"     ",
    //After String conversion =  NULL,"","     ",NULL
    //After String to Array conversion =  NULL,"","     ",NULL
    //
    
    /// <summary>Provides utility functions to deal with the encoding of string arrays.</summary>
    public static class StringUtilities
    {
        //constant
        /// <summary>Represents the string delimiter.    </summary>
        private const char STRING_DELIMITER = '"';
        /// <summary>Represents the escape character.    </summary>
        private const char ESCAPE_CHARACTER = '\\';
        /// <summary>Represents the array delimiter.    </summary>
        private const char ARRAY_DELIMITER = ',';
        /// <summary>
        /// Each entry for escaping has two characters: a backslash followed by the escaped
        /// character.
        /// </summary>
        private const string STRING_DELIMITER_ESCAPED = "\\\"";
        private const string ESCAPE_CHARACTER_ESCAPED = "\\\\";

        /// <summary>        Convert a string into an array of strings by separating out out string at the placed
        ///     delimited by ARRAY_DELIMITER.
        /// </summary>
        /// <param name="input">string to be converted..    </param>
        /// <returns>The converted string array with null preserved.    </returns>
        public static string[] SplitString(string input)
        {
            // Null or empty input gives null, not an empty array; MergeStrings on an empty array
            // gives "", so an empty array comes back from a round trip as null.
            string[] stringArray = null;
            if (!String.IsNullOrEmpty(input))
            {
                List<string> stringList = new List<string>();
                bool parsingString = false;
                StringBuilder strBuilder = null;

                for (int i = 0; i < input.Length; i++)
                {
                    char c = input[i];

                    // Characters outside quotes other than commas and quotes are ignored, which is
                    // why whitespace and the word NULL between entries have no effect.
                    if (parsingString)
                    {
                        switch (c)
                        {
                            case STRING_DELIMITER:
                                // A closing quote ends the value but does not store it; the value
                                // is stored at the next comma or at the end of the input.
                                parsingString = false;
                                break;
                            case ESCAPE_CHARACTER:
                                // A backslash as the very last character is dropped.
                                if (i + 1 < input.Length)
                                {
                                    char x = input[i + 1];
                                    char appendChar;
                                    switch (x)
                                    {
                                        case STRING_DELIMITER:
                                            appendChar = STRING_DELIMITER;
                                            i++;
                                            break;
                                        case ESCAPE_CHARACTER:
                                            appendChar = ESCAPE_CHARACTER;
                                            i++;
                                            break;
                                        default:
                                            // A backslash before any other character is kept as a
                                            // literal backslash, and the following character is
                                            // read normally on the next pass.
                                            appendChar = c;
                                            break;
                                    }
                                    // Add escaped character
                                    if (strBuilder == null)
                                    {
                                        strBuilder = new StringBuilder();
                                    }
                                    strBuilder.Append(appendChar);
                                }
                                break;
                            default:
                                // Normal characters
                                if (strBuilder == null)
                                {
                                    strBuilder = new StringBuilder();
                                }
                                strBuilder.Append(c);
                                break;
                        }
                    }
                    else
                    {
                        switch (c)
                        {
                            case ARRAY_DELIMITER:
                                // If the strBuilder is unassigned, this is NULL
                                if (strBuilder == null)
                                {
                                    // A comma with no quoted value before it gives a null entry.
                                    // For example, ,"a" splits into null and "a".
                                    stringList.Add(null);
                                }
                                else
                                {
                                    // Non-Null value
                                    stringList.Add(strBuilder.ToString());
                                    strBuilder = null;
                                }
                                break;
                            case STRING_DELIMITER:
                                parsingString = true;
                                // A new builder makes "" become an empty string rather than null.
                                // A second quoted value before the next comma replaces the first
                                // one.
                                strBuilder = new StringBuilder();
                                break;
                            default:
                                break;
                        }
                    }
                }

                // The final value
                if (strBuilder == null)
                {
                    // The last entry is always added, so "a", becomes "a" followed by null, and N
                    // commas always give N+1 entries.
                    stringList.Add(null);
                }
                else
                {
                    stringList.Add(strBuilder.ToString());
                }

                stringArray = stringList.ToArray();
            }

            return stringArray;
        }

        /// <summary>        Convert a string array into a string using "," delimiter where
        ///     -  Null string is not quoted
        ///     -  Empty string will be quoted
        /// </summary>
        /// <param name="input">input string array.    </param>
        /// <returns>The result string formatted as criteria.    </returns>
        public static string MergeStrings(params string[] input)
        {
            StringBuilder strBuilder = new StringBuilder();
            if (input != null)
            {
                for (int i = 0; i < input.Length; i++)
                {
                    // Formate value only for non-NULL value
                    string strVal = input[i];

                    // Add a comma for connection
                    if (i != 0)
                    {
                        // Null entries add only the separator and no quotes, which is how
                        // SplitString tells null apart from "".
                        strBuilder.Append(ARRAY_DELIMITER);
                    }

                    // Only format 
                    if (strVal != null)
                    {
                        // Perform Escape
                        strVal = strVal.Replace(ESCAPE_CHARACTER.ToString(), ESCAPE_CHARACTER_ESCAPED);
                        // Backslashes must be escaped before quotes; otherwise the backslash added
                        // in front of each quote would be doubled. For example, a"b becomes
                        // "a\"b".
                        strVal = strVal.Replace(STRING_DELIMITER.ToString(), STRING_DELIMITER_ESCAPED);
                        
                        // Add Escape sequence
                        strBuilder.Append(STRING_DELIMITER);
                        strBuilder.Append(strVal);
                        strBuilder.Append(STRING_DELIMITER);
                    }
                }
            }
            return strBuilder.ToString();
        }


        /// <summary>
        /// This method returns the input value in a string montaged of '*' characters. The number
        /// of star characters is the same length as the input string.
        /// If the input string is null, null is returned without performing the montage
        /// </summary>
        /// <param name="s">the string to be montaged</param>
        /// <returns>the montaged string</returns>
        public static string ReplaceWithStars(string s)
        {
            if (s == null)
            {
                // Null stays null, and "" becomes "", so a blank value can still be told apart
                // from a missing one.
                return s;
            }

            StringBuilder strBuilder = new StringBuilder();
            strBuilder.Append('*', s.Length);
            return strBuilder.ToString();
        }
    }
}
