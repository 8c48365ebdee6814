namespace Loki.Tokens
{
    /// <summary>
    /// The tokens of one line of a variant, up to its semicolon.
    /// </summary>
    public class TokenLine
    {
        public List<Token> Tokens { get; set; } = new List<Token>();

        public void AddToken(Token token)
        {
            Tokens.Add(token);
        }

        public int GetTokensCount()
        {
            return Tokens.Count;
        }
    }
}
