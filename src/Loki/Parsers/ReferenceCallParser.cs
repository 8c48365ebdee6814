/*
 * Breaks a bracketed reference call into its class, function and parameters, leaving the
 * dictionary empty when the literal doesn't match.
 */
using System.Text.RegularExpressions;

namespace Loki.Parsers
{
    /// <summary>
    /// "[@Sound.Play(door, 2)]" gives class "Sound", function "Play" and parameters ["door", "2"].
    /// </summary>
    public class ReferenceCallParser : IMetaDataParser
    {
        static Regex pattern = new Regex(@"\[\@([a-zA-Z1-9]+)\.([a-zA-Z1-9]+)\((.*)\)\]", RegexOptions.Compiled);

        public Dictionary<string, object> Parse(string literal)
        {
            Dictionary<string, object> metaData = new Dictionary<string, object>();
            Match match = pattern.Match(literal);
            if (match.Success)
            {
                metaData["class"] = match.Groups[1].Value;
                metaData["function"] = match.Groups[2].Value;
                // Parameters split like a plain call's, so commas inside nested brackets stay
                // within one parameter; empty brackets give an empty list.
                metaData["parameters"] = FunctionCallParser.SplitParameters(match.Groups[3].Value);
            }
            return metaData;
        }
    }
}
