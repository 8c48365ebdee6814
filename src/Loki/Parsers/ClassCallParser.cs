/*
 * Takes file, block and variant from the first bracketed call found anywhere in the literal; with
 * no match the dictionary comes back empty.
 */
using System.Text.RegularExpressions;

namespace Loki.Parsers
{
    /// <summary>
    /// "[Story.Intro:2]" gives file "Story", block "Intro" and variant 2.
    /// </summary>
    public class ClassCallParser : IMetaDataParser
    {
        /// <summary>
        /// Names allow only ASCII letters and digits, so "[My_Story.Intro:2]" does not match.
        /// </summary>
        static Regex pattern = new Regex(@"\[([a-zA-Z0-9]+)\.([a-zA-Z0-9]+)\:([0-9]+)\]", RegexOptions.Compiled);

        public Dictionary<string, object> Parse(string literal)
        {
            Dictionary<string, object> metaData = new Dictionary<string, object>();
            Match match = pattern.Match(literal);
            if (match.Success)
            {
                metaData["file"] = match.Groups[1].Value;
                metaData["block"] = match.Groups[2].Value;
                // The variant is stored as a boxed int; file and block are strings.
                metaData["variant"] = int.Parse(match.Groups[3].Value);
            }
            return metaData;
        }
    }
}
