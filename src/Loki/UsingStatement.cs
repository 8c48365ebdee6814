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
            // Only the "[using " keyword is removed, then the closing bracket and spaces are trimmed.
            File = token.Literal.Replace("[using ", "").Trim(new char[] { '[', ']', ' ' });
        }
    }
}
