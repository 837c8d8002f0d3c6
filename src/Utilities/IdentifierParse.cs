/*
 * Pulls fields out of space-separated instrument identifiers. An expiry token is recognised by
 * Utils.IsDateStringValid: a three-letter month, a two-digit day, an apostrophe and a two-digit
 * year. The ticker is the text before that token, the strike is the second-to-last token, and put
 * or call is the last token. Cash identifiers are split on '.' instead. RoundToTwoDigits is a
 * separate numeric helper.
 */
using RALRENOR.Backend.Models;
using System.Globalization;

namespace RALRENOR.Backend.Utilities
{
    public class IdentifierParse
    {
        public static string getTickerFromIdentifier(string Identifier, string SecType)
        {
            string ticker = "";
            if (SecType.ToLower() == "cash")
            {
                // For a cash identifier such as "EUR.USD", this gives "EUR".
                ticker = Identifier.Split('.')[0];
            }
            else
            {
                // Tokens are joined back with single spaces up to the first expiry token, so "AB
                // CD JAN17'25 150 CALL" yields "AB CD"; with no expiry token, every token is kept.
                string[] splittedIdentifier = Identifier.Split(' ');
                ticker = splittedIdentifier[0];
                for(int i=1; i<splittedIdentifier.Count();i++)
                {
                    if (Utils.IsDateStringValid(splittedIdentifier[i]))
                    {
                        break;
                    }
                    ticker += (" " + splittedIdentifier[i]);
                }
                

            }
            return ticker;
        }

        public static double? getStrikeFromIdentifier(string Identifier)
        {
            // Needs more than three tokens: in "AB JAN17'25 150 CALL" the strike is 150, and a
            // non-numeric second-to-last token gives null.
            if(Identifier.Split(' ').Length > 3)
            {
                try
                {
                    return Convert.ToDouble(Identifier.Split(' ')[Identifier.Split(' ').Length - 2], CultureInfo.InvariantCulture);
                }
                catch(Exception) 
                {
                    return null;
                }
            }
            else
            {
                return null;
                
            }
            
        }
        public static DateOnly? getExpirationDateFromIdentifier(string Identifier)
        {
            DateOnly? expirationDate = null;
            string[] splittedIdentifier = Identifier.Split(' ');
            for (int i = 0; i < splittedIdentifier.Count(); i++)
            {
                
                if (Utils.IsDateStringValid(splittedIdentifier[i]))
                {
                    String format = "MMMdd+yy";
                    // ParseExact yields midnight, so adding 14 hours stays on the same calendar
                    // day before the time is dropped.
                    expirationDate = DateOnly.FromDateTime(
                        DateTime.ParseExact(
                        splittedIdentifier[i].Replace("\'","+"),
                        format,
                        System.Globalization.CultureInfo.InvariantCulture).AddHours(14));
                    break;
                }
                
            }
            return expirationDate;
        }
        public static Char? getPutCallFromIdentifier(string Identifier)
        {
            // A single-token identifier gives null, while a last token other than put or call (in
            // any case) gives a space.
            if (Identifier.Split(' ').Length > 1)
            {
                string putCallString = Identifier.Split(' ')[Identifier.Split(' ').Length - 1];
                if (putCallString.ToLower() == "put")
                {
                    return 'p';
                }
                else if(putCallString.ToLower() == "call")
                {
                    return 'c';
                }
                else
                {
                    return ' ';
                }
            }
            else
            {
                return null;
                
            }

        }
        public static double RoundToTwoDigits(double number)
        {
            // Values already at two decimals are returned unchanged; others round with midpoints
            // away from zero, so -1.125 becomes -1.13 where default rounding gives -1.12.
            if (Math.Round(number,2)!=number)
            {
                number = Math.Round(number, 2, MidpointRounding.AwayFromZero);
            }
            return number;

        }

    }
}
