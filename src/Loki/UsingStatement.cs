using Loki.Helper;
using Loki.Tokens;

namespace Loki
{
    /// <summary>
    /// Holds the package file named by a "[using X]" token.
    /// </summary>
    public class UsingStatement
    {
        public string File { get; set; } = "";
        public UsingStatement()
        {

        }

        public UsingStatement(Token token)
        {
            Initialize(token);
        }

        public void Initialize(Token token)
        {
            // This removes every "using" in the text, not only the keyword, before the brackets
            // and spaces are trimmed.
            string statement = token.Literal.Replace("using", "").Trim(new char[] { '[', ']', ' ' });

            File = statement;
        }
    }
}
