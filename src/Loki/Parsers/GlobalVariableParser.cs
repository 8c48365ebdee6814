/*
 * Reads a variable name from a token literal; the dictionary stays empty when no "$name" is found.
 */
using System.Text.RegularExpressions;

namespace Loki.Parsers
{
    /// <summary>
    /// "$gold" gives name "gold".
    /// </summary>
    public class GlobalVariableParser : IMetaDataParser
    {
        static Regex pattern = new Regex(@"\$([A-Za-z0-9]+)", RegexOptions.Compiled);

        public Dictionary<string, object> Parse(string literal)
        {
            Dictionary<string, object> metaData = new Dictionary<string, object>();
            // Unanchored: the first "$" plus letters or digits anywhere wins, so "x $hp2!" gives
            // "hp2".
            Match match = pattern.Match(literal);
            if (match.Success)
            {
                metaData["name"] = match.Groups[1].Value;
            }
            return metaData;
        }
    }
}
