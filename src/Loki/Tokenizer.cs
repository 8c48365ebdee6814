/*
 * Turns one .loki file into a flat list of Tokens, handling each line in two passes. SplitFile
 * cuts the line into pieces and keeps bracketed calls, pipe-delimited text, parenthesised groups
 * and '#' definitions whole. GetTokenType then gives each piece a type using the static regexes.
 * The state field carries an open block comment from one piece, and one line, to the next, so
 * pieces must reach GetTokenType in reading order. Lines starting with "//" and every piece typed
 * BlockComment are left out of tokens, which Scanner reads next.
 */
using System.Text;
using System.Text.RegularExpressions;
using Loki.Debugging;
using Loki.Tokens;

namespace Loki
{
    /// <summary>
    /// Tokenizes a text file of simple sentences into a list of tokens.
    /// </summary>
    public class Tokenizer
    {
        /// <summary>
        /// The state variable to track the current tokenization state.
        /// </summary>
        State state = State.Scan;
        /// <summary>
        /// The file location of the script to be tokenized.
        /// </summary>
        string fileLocation;

        static Regex bracketEvent = new Regex(@"^\[.*\]$", RegexOptions.Compiled);
        static Regex lineComment = new Regex(@"^\/\/.*$", RegexOptions.Compiled);
        static Regex startBlockComment = new Regex(@"\/\*.*$", RegexOptions.Compiled);
        static Regex endBlockComment = new Regex(@"\*\/", RegexOptions.Compiled);
        static Regex classDefinition = new Regex(@"^#", RegexOptions.Compiled);
        /// <summary>
        /// Matches '$' followed by letters or digits anywhere in a piece, so "Hi$name" is a
        /// GlobalVariable.
        /// </summary>
        static Regex globalVariable = new Regex(@"\$([A-Za-z0-9]+)", RegexOptions.Compiled);
        /// <summary>
        /// Matches a piece holding one '|' followed later by another, such as "|two words|".
        /// </summary>
        static Regex wholeWordPattern = new Regex(@"\|(.|)+\|", RegexOptions.Compiled);
        /// <summary>
        /// Matches any underscore. SplitFile emits each underscore outside groups as its own piece,
        /// so "__" becomes two Delay tokens.
        /// </summary>
        static Regex delayPattern = new Regex(@"[_]+", RegexOptions.Compiled);
        static Regex punctuationPattern = new Regex(@"[.,;?!]", RegexOptions.Compiled);
        /// <summary>
        /// Matches a bracketed pair of dotted names followed by a colon and a number, such as
        /// "[Intro.Greeting:2]".
        /// </summary>
        static Regex classCall = new Regex(@"\[[a-zA-Z0-9]+\.[a-zA-Z0-9]+\:[0-9]+\]", RegexOptions.Compiled);
        /// <summary>
        /// Matches "[using Name]", where the name is letters only and follows one space.
        /// </summary>
        static Regex usingCall = new Regex(@"\[using [a-zA-Z]+\]", RegexOptions.Compiled);
        static Regex referenceCall = new Regex(@"\[\@[a-zA-Z1-9]+\.[a-zA-Z1-9]+\((.|)+\)\]", RegexOptions.Compiled);

        static Regex splitPattern = new Regex(@"\[[^\]]+\]", RegexOptions.Compiled);
        /// <summary>
        /// SplitFile tests single characters against this pattern to find digits that end a '#'
        /// definition.
        /// </summary>
        static Regex numPattern = new Regex(@"[0-9]+", RegexOptions.Compiled);
        public enum State
        {
            Scan,
            Comment
        }

        /// <summary>
        /// Gets or sets the list of tokens.
        /// </summary>
        public List<Token> tokens { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Tokenizer"/> class.
        /// </summary>
        /// <param name="fileLocation">The file location of the script to be tokenized.</param>
        public Tokenizer(string fileLocation)
        {
            tokens = new List<Token>();
            this.fileLocation = fileLocation;
        }

        /// <summary>
        /// Tokenizes the script from the specified file and adds the tokens to the token list.
        /// </summary>
        public void Tokenize()
        {
            try
            {
                // A wrong extension is only logged, and reading still goes ahead.
                if (Path.GetExtension(fileLocation) != ".loki")
                {
                    Logger.Log($"The file at {fileLocation} does not seem to be a loki file", Logger.LogType.Error);
                }


                string[] lines = File.ReadAllLines(fileLocation);
                // tokenLine counts every physical line from 1, including skipped comment lines, so
                // LineNumber matches the line in the file.
                int tokenLine = 0;
                int tokenNum = 0;
                foreach (var line in lines)
                {
                    tokenLine++;
                    tokenNum = 0;
                    string[] words = SplitFile(line).ToArray();

                    // Only lines whose very first characters are "//" are dropped; a "//" after
                    // leading spaces does not match.
                    if (!(lineComment.IsMatch(line)))
                    {
                        foreach (string word in words)
                        {
                            // Numbering restarts at 1 on each line and also counts BlockComment
                            // pieces, so the kept tokens may have gaps in their numbers.
                            tokenNum++;

                            Token token = new Token(word, GetTokenType(word), tokenLine, tokenNum);


                            if (token.type != Token.Type.BlockComment)
                            {
                                tokens.Add(token);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception, such as a missing file, is logged, and tokens added before it
                // stay in the list.
                Logger.Log($"There was a problem opening the file at {fileLocation} : {e.ToString()}", Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Splits one line on whitespace that lies outside any group. It emits ';', '.', ',', '?',
        /// '!' and each '_' as separate pieces. The flags record which group is open, and
        /// parenStack counts '(' depth. For example, "Hi, [A.B:1] |two words|;" gives the pieces
        /// "Hi", ",", "[A.B:1]", "|two words|" and ";". The flags are local, so an unclosed group
        /// does not carry into the next line.
        /// </summary>
        private List<string> SplitFile(string text)
        {
            List<string> tokens = new List<string>();
            bool inSquareBrackets = false;
            bool inWholeWordBrackets = false;
            bool inPipeBrackets = false;
            bool inRoundBrackets = false;
            int parenStack = 0;
            StringBuilder currentToken = new StringBuilder();


            for (int i = 0; i < text.Length; i++)
            {
                char currentChar = text[i];

                // inRoundBrackets is also set while a '#' definition is being read.
                if (currentChar == '(' && !inRoundBrackets && !inSquareBrackets)
                {
                    // A '(' outside square brackets opens a group in which spaces and punctuation
                    // no longer split, so "say(a, b)" stays one piece.
                    inRoundBrackets = true;
                    currentToken.Append(currentChar);
                    parenStack++;
                }
                else if (currentChar == '(' & inRoundBrackets)
                {
                    currentToken.Append(currentChar);
                    parenStack++;
                }
                else if (currentChar == ')' & inRoundBrackets)
                {
                    // The group closes only when parenStack returns to 0, so "f(g(x))" is one
                    // piece.
                    parenStack--;
                    currentToken.Append(currentChar);
                    if (parenStack == 0)
                    {
                        inRoundBrackets = false;
                    }
                }
                else if (currentChar == ',' & inRoundBrackets && parenStack > 1)
                {
                    currentToken.Append(currentChar);
                }

                else if (currentChar == '[')
                {
                    // Square brackets are not counted: the first ']' ends the group whatever came
                    // before it. Spaces inside are kept, so "[using Intro]" is one piece.
                    inSquareBrackets = true;
                    currentToken.Append(currentChar);
                }
                else if (currentChar == ']')
                {
                    inSquareBrackets = false;
                    currentToken.Append(currentChar);
                }
                else if (currentChar == '|' && !inPipeBrackets)
                {
                    // The first '|' opens a pipe group and the next one closes it, with the spaces
                    // between them kept.
                    inPipeBrackets = true;
                    inWholeWordBrackets = true;
                    currentToken.Append(currentChar);
                }
                else if (currentChar == '|' & inPipeBrackets)
                {
                    inPipeBrackets = false;
                    inWholeWordBrackets = false;
                    currentToken.Append(currentChar);
                }
                else if (currentChar == '#' && !inSquareBrackets && !inWholeWordBrackets && !inRoundBrackets)
                {
                    // Text before the '#' is flushed as its own piece. Definition mode then reuses
                    // inRoundBrackets, so spaces do not split until it ends.
                    if (!string.IsNullOrEmpty(currentToken.ToString()))
                    {
                        tokens.Add(currentToken.ToString());
                        currentToken.Clear();

                    }
                    inRoundBrackets = true;
                    currentToken.Append(currentChar);

                }
                else if (((currentChar == ')' | currentChar == ':') || numPattern.IsMatch(currentChar.ToString())) && inRoundBrackets && parenStack == 0)
                {
                    // Definition mode ends at the first ')', ':' or digit while no '(' is open,
                    // and normal splitting resumes. So "#Intro:1 Hello" gives "#Intro:1" and
                    // "Hello".
                    currentToken.Append(currentChar);
                    inRoundBrackets = false;
                }
                else if (currentChar == ';' && !inSquareBrackets && !inWholeWordBrackets && !inRoundBrackets)
                {
                    // A ';' outside any group always becomes its own piece; Scanner and Variant
                    // use these as separators.
                    if (!string.IsNullOrEmpty(currentToken.ToString()))
                    {
                        tokens.Add(currentToken.ToString());
                        currentToken.Clear();
                    }
                    tokens.Add(";");
                }
                else if (punctuationPattern.IsMatch(currentChar.ToString()) && !inSquareBrackets && !inWholeWordBrackets && !inRoundBrackets && parenStack == 0)
                {
                    // This branch is reached only for '.', ',', '?' and '!', because ';' is
                    // handled above.
                    if (!string.IsNullOrEmpty(currentToken.ToString()))
                    {
                        tokens.Add(currentToken.ToString());
                        currentToken.Clear();
                    }
                    tokens.Add(currentChar.ToString());
                }
                else if (delayPattern.IsMatch(currentChar.ToString()) && !inSquareBrackets && !inWholeWordBrackets && !inRoundBrackets && parenStack == 0)
                {
                    // Each underscore is emitted alone, so "a_b" gives "a", "_" and "b".
                    if (!string.IsNullOrEmpty(currentToken.ToString()))
                    {
                        tokens.Add(currentToken.ToString());
                        currentToken.Clear();
                    }
                    tokens.Add(currentChar.ToString());
                }
                else if (char.IsWhiteSpace(currentChar) && !inSquareBrackets && !inWholeWordBrackets && !inRoundBrackets && parenStack == 0)
                {
                    if (!string.IsNullOrEmpty(currentToken.ToString()))
                    {
                        tokens.Add(currentToken.ToString());
                        currentToken.Clear();
                    }
                }
                else if (!(currentChar == ';'))
                {
                    // Any other character joins the current piece; a ';' that gets this far lies
                    // inside a group and is dropped.
                    currentToken.Append(currentChar);
                }

            }

            // Whatever is left at the end of the line is flushed, so a group left open runs to the
            // end of the line.
            if (!string.IsNullOrEmpty(currentToken.ToString()))
            {
                tokens.Add(currentToken.ToString());
            }


            return tokens;
        }



        /// <summary>
        /// The order of the checks matters: calls, comments, pipes and definitions are matched
        /// before the looser variable and delay patterns.
        /// </summary>
        private Token.Type GetTokenType(string token)
        {
            Token.Type type = Token.Type.Dialogue;


            if (state == State.Comment)
            {
                type = Token.Type.BlockComment;

                if (endBlockComment.IsMatch(token))
                {
                    type = Token.Type.BlockComment;
                    state = State.Scan;
                }
            }
            else
            {
                if (classCall.IsMatch(token))
                {
                    type = Token.Type.ClassCall;
                }
                else if (usingCall.IsMatch(token))
                {
                    type = Token.Type.UsingCall;
                }
                else if (referenceCall.IsMatch(token))
                {
                    type = Token.Type.ReferenceCall;
                }
                else if (startBlockComment.IsMatch(token))
                {
                    type = Token.Type.BlockComment;
                    state = endBlockComment.IsMatch(token, token.IndexOf("/*") + 2) ? State.Scan : State.Comment;
                }
                else if (wholeWordPattern.IsMatch(token))
                {
                    type = Token.Type.WholeWord;
                }
                else if (token == ";")
                {
                    type = Token.Type.Semicolon;
                }
                else if (classDefinition.IsMatch(token))
                {
                    type = Token.Type.Class;

                    // A '#' piece containing any parenthesis becomes FunctionDefinition and is
                    // reported. It is still returned, so Scanner treats it as a definition.
                    if (token.Contains('(') || token.Contains(')'))
                    {
                        type = Token.Type.FunctionDefinition;
                        Logger.Report(fileLocation, "For the time being, Functions are not suported, they are planned for future versions.\nFor now, use a reference call: [@<staticClassName>.<staticFunctionName>(<parameters>)]");
                    }
                }
                else if (globalVariable.IsMatch(token))
                {
                    type = Token.Type.GlobalVariable;
                }
                else if (delayPattern.IsMatch(token))
                {
                    type = Token.Type.Delay;
                }
                else
                {
                    // A piece that matches none of the patterns is dialogue text.
                    type = Token.Type.Dialogue;
                }
            }
            return type;
        }
    }
}
