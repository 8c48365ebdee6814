/*
 * Holds one numbered variant of a block as lines of tokens split at semicolons. Scanner builds it
 * from the tokens that follow a "#name:n" definition.
 */
using Loki.Tokens;

namespace Loki
{
    public class Variant
    {
        public int ID { get; set; }

        public List<TokenLine> Lines { get; set; } = new List<TokenLine>();


        public Variant()
        {
        }

        public Variant(List<Token> tokens)
        {
            Initialize(tokens);
        }

        public Variant(List<Token> tokens, int id)
        {
            Lines = new List<TokenLine>();
            Initialize(tokens);
            ID = id;
        }

        public void Initialize(List<Token> tokens)
        {
            if (tokens == null) return;

            // Each ';' ends the current line and is not kept. Tokens after the last ';' form a
            // final line only if there are any, so "a b ; c" gives [a b] and [c], while "a ;"
            // gives only [a].
            TokenLine newLine = new TokenLine();
            foreach (var token in tokens)
            {
                if (token.type == Token.Type.Semicolon)
                {
                    Lines.Add(newLine);
                    newLine = new TokenLine();
                }
                else
                {
                    newLine.AddToken(token);
                }


            }

            if (newLine.GetTokensCount() > 0) Lines.Add(newLine);

        }

        public override string ToString()
        {
            // Rebuilds readable text by joining literals with spaces and lines with "; ".
            return string.Join("; ", Lines.Select(line => string.Join(" ", line.Tokens.Select(token => token.Literal))));
        }

    }
}
