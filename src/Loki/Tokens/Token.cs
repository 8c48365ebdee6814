/// <summary>
/// Represents a token with a type and value.
/// 
/// <para>
/// This is created by the tokenizer from a Loki (.loki) file
/// </para>
/// </summary>

using System.Text.Encodings.Web;
using Loki.Config;
using Loki.Parsers;
using Newtonsoft.Json.Linq;

namespace Loki.Tokens
{
    /// <summary>
    /// A single word from a Loki source line together with its type and where it was found.
    /// </summary>
    public class Token
    {
        /// <summary> The type of the token. </summary>
        public Type type { get; set; }
        /// <summary> The value of the token as it is in the Loki source file </summary>
        public string Literal { get; set; }
        /// <summary> The line number of this token in the Loki source file </summary>
        public int LineNumber { get; set; }
        /// <summary> The number of the token in a spesific line in the Loki source file </summary>
        public int TokenNumber { get; set; }
        /// <summary> Stores various data depending on the token type </summary>
        public Dictionary<string, object> MetaData { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Token"/> class with the specified type and value.
        /// </summary>
        /// <param name="type">The type of the token.</param>
        /// <param name="literal">The value of the token.</param>
        public Token(string literal, Type type, int lineNumber, int tokenNumber)
        {
            this.Literal = literal;
            this.type = type;
            this.LineNumber = lineNumber;
            this.TokenNumber = tokenNumber;

            // Metadata is filled in the constructor, so the type must be known when the token is
            // created.
            ParseMetadata();
        }

        private void ParseMetadata()
        {
            IMetaDataParser parser;

            switch (type)
            {
                case Type.GlobalVariable:
                    parser = new GlobalVariableParser();
                    break;
                case Type.FunctionCall:
                    parser = new FunctionCallParser();
                    break;
                case Type.ClassCall:
                    parser = new ClassCallParser();
                    break;
                case Type.ReferenceCall:
                    parser = new ReferenceCallParser();
                    break;

                // Other token types get no parser, so their MetaData stays null and is written as
                // null in the JSON.
                default:
                    return;
            }

            MetaData = parser.Parse(Literal);
        }

        /// <summary>
        /// Represents the possible types of tokens. Helps the compiler decide how to deal with each case.
        /// </summary>
        public enum Type
        {
            Dialogue,
            LineComment,
            BlockComment,
            Class,
            FunctionDefinition,
            GlobalVariable,
            Delay,
            WholeWord,
            Semicolon,
            ClassCall,
            UsingCall,
            /// <summary>
            /// FunctionCall is never produced by the tokenizer's type check.
            /// </summary>
            FunctionCall,
            ReferenceCall,
        };

    }
}
