/*
 * Turns every run of one or more apostrophes into exactly two, so it's becomes it''s and a'''b
 * becomes a''b.
 */
using System;
using System.Text.RegularExpressions;

namespace RALRENOR.Backend.Utilities
{
    public class RegExpresses
    {
        public static string setQuotesNumberTo2(string input) 
        {
            string pattern = "'{1,}";
            string replacement = "''";
            string result = Regex.Replace(input, pattern, replacement);

            return result;
        }
    }
}
