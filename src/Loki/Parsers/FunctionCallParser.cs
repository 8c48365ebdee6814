using System.Text.RegularExpressions;

namespace Loki.Parsers
{
    /// <summary>
    /// "name(a, b)" gives name "name" and parameters ["a", "b"].
    /// </summary>
    public class FunctionCallParser : IMetaDataParser
    {
        static Regex pattern = new Regex(@"^([^(]+)\((.*)\)$", RegexOptions.Compiled);

        public Dictionary<string, object> Parse(string literal)
        {
            Dictionary<string, object> metaData = new Dictionary<string, object>();
            Match match = pattern.Match(literal.Trim());
            if (match.Success)
            {
                metaData["name"] = match.Groups[1].Value.Trim();
                metaData["parameters"] = SplitParameters(match.Groups[2].Value);
            }
            return metaData;
        }

        /// <summary>
        /// Splits on the commas outside nested brackets, e.g. "a, f(b, c)" gives "a" and "f(b, c)";
        /// an empty list gives no parameters.
        /// </summary>
        public static List<string> SplitParameters(string parameters)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrWhiteSpace(parameters)) return result;

            int depth = 0;
            int start = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                char c = parameters[i];
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0)
                {
                    result.Add(parameters.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            result.Add(parameters.Substring(start).Trim());
            return result;
        }
    }
}
