/*
 * Groups one file's tokens into Class objects. Scan first moves each "[using ...]" token into
 * usingStatements and drops its semicolon. It then cuts the remaining tokens into blocks at the
 * first definition of each name, cuts each block again at every definition into variants, and
 * files each variant under the Class with that name. Parser reads the results from classes and
 * usingStatements. Scan does not clear classes, and Compiler makes a new Scanner for each file.
 */
using Loki.Debugging;
using Loki.Tokens;

namespace Loki
{
    public class Scanner
    {
        public string? file { get; set; }
        public List<Class> classes { get; set; } = new List<Class>();
        public List<Token> usingStatements { get; set; } = new List<Token>();


        public Scanner()
        {
            this.classes = new List<Class>();
        }

        public Scanner(string fileName)
        {
            this.classes = new List<Class>();
            this.file = fileName;
        }

        public void Scan(List<Token> tokens)
        {
            //extract Using Statements
            var extractionResult = ExtractUsingStatements(tokens);
            usingStatements = extractionResult.Item1;
            var filteredTokens = extractionResult.Item2;

            // Only the first definition of each name starts a block; later "#name:n" lines with
            // the same name are added to that block as further variants.
            List<int> blockIndecies = GetUniqueDefinitionIndecies(filteredTokens);
            // SplitList starts at the first index, so tokens before the first definition fall into
            // no block. For example, "#A:1 x ; #B:1 y ; #A:2 z ;" gives the blocks [#A:1 x ;] and
            // [#B:1 y ; #A:2 z ;].
            var blocks = SplitList(filteredTokens, blockIndecies);

            foreach (var block in blocks)
            {
                // One Class is made per block and is added to classes even if no variant is filed
                // under it; Parser then reports that it has no name.
                Class newClass = new Class();

                List<int> variantIndecies = GetVariationIndecies(block);
                var variants = SplitList(block, variantIndecies);
                foreach (var variant in variants)
                {
                    // The definition token is taken off so that the Variant holds only the body
                    // tokens.
                    Token definition = variant[0];
                    variant.RemoveAt(0);

                    int colonIndex = definition.Literal.LastIndexOf(':');
                    // LastIndexOf lets a name contain colons, so "#A:b:3" gives name "A:b" and
                    // number 3. A definition with no colon, such as "#Intro", is skipped here
                    // without a report.
                    if (colonIndex > 0)
                    {
                        string name = definition.Literal.Substring(1, colonIndex - 1);
                        // A definition whose text after the last colon is not a whole number is
                        // reported and its variant dropped.
                        if (!int.TryParse(definition.Literal.Substring(colonIndex + 1), out int number))
                        {
                            Logger.Report(definition.LineNumber, definition.TokenNumber, file, "Block definition must end in a whole number, e.g. #Intro:1");
                            continue;
                        }

                        // A later variant of a block defined before this one goes back to that block.
                        Class owner = classes.Find(c => c.name == name) ?? newClass;
                        // In the example above, "#A:2" in the second block finds class A from the
                        // first block. So A gets variants 1 and 2, and the second block's new
                        // class gets only B.
                        owner.name = name;

                        Variant newVariant = new Variant(variant, number);
                        owner.Variants.Add(newVariant);
                    }
                }
                classes.Add(newClass);
            }
        }


        /// <summary>
        /// Returns the using tokens and all other tokens, each in their original order. Each
        /// UsingCall must be followed directly by a ';' token, which is dropped. Any other next
        /// token is reported and the lists built so far are returned, so tokens after that point
        /// are not scanned.
        /// </summary>
        private (List<Token>, List<Token>) ExtractUsingStatements(List<Token> tokens)
        {
            (List<Token> usingStatements, List<Token> filteredTokens) result = (new List<Token>(), new List<Token>());

            bool hasUsingStatment = false;
            foreach (var t in tokens)
            {
                if (hasUsingStatment)
                {
                    if (t.type == Token.Type.Semicolon)
                    {
                        hasUsingStatment = false;
                        continue;
                    }
                    else
                    {
                        Logger.Report(t.LineNumber, t.TokenNumber, file, "Using statement must have a semi colon at the end.");
                        return result;
                    }
                }

                if (t.type == Token.Type.UsingCall)
                {
                    hasUsingStatment = true;
                    result.usingStatements.Add(t);
                }
                else
                {
                    result.filteredTokens.Add(t);
                }
            }
            return result;
        }

        /// <summary>
        /// Indexes every definition token in the block, whether or not it has a colon. A block with
        /// none is reported with -1 for both line and token.
        /// </summary>
        private List<int> GetVariationIndecies(List<Token> tokens)
        {
            List<int> indecies = new List<int>();
            //Select # Block
            bool hasDefinition = false;
            for (int e = 0; e < tokens.Count; e++)
            {
                if (tokens[e].type == Token.Type.Class || tokens[e].type == Token.Type.FunctionDefinition)
                {
                    indecies.Add(e);
                    hasDefinition = true;
                }
            }

            if (!hasDefinition)
            {
                Logger.Report(-1, -1, file, "missing [Block definition], make sure you have one");
            }

            return indecies;
        }
        private List<int> GetUniqueDefinitionIndecies(List<Token> tokens)
        {
            List<int> indecies = new List<int>();
            bool hasDefinition = false;

            HashSet<string> uniqueDefinitions = new HashSet<string>();

            for (int e = 0; e < tokens.Count; e++)
            {
                string literal = tokens[e].Literal;
                // A piece not starting with '#' gets index 1 and an empty name; only '#' pieces
                // are typed as definitions by Tokenizer. A '#' piece with no ':' gets -1 and does
                // not start a block.
                int colonIndex = literal.StartsWith('#') ? literal.LastIndexOf(':') : 1;
                if (colonIndex > 0)
                {
                    string name = literal.Substring(1, colonIndex - 1);
                    if (tokens[e].type == Token.Type.Class || tokens[e].type == Token.Type.FunctionDefinition)
                    {
                        // Only the first index of each name is kept, so "#A:1" and "#A:2" both
                        // count as name "A" and only the first starts a block.
                        if (!uniqueDefinitions.Contains(name))
                        {
                            indecies.Add(e);
                            hasDefinition = true;
                            uniqueDefinitions.Add(name);
                        }
                    }
                }
            }

            if (!hasDefinition)
            {
                Logger.Report(-1, -1, file, "missing [Block definition], make sure you have one");
            }

            return indecies;
        }


        /// <summary>
        /// Each sublist runs from one index up to, but not including, the next index, or to the end
        /// of the list. For example, indices [0, 3] over 5 items give items 0–2 and 3–4. The
        /// indices must be ascending and in range, and with no indices the result is empty.
        /// </summary>
        private List<List<T>> SplitList<T>(List<T> originalList, List<int> indices)
        {
            List<List<T>> result = new List<List<T>>();

            for (int i = 0; i < indices.Count; i++)
            {
                List<T> sublist = new List<T>();

                int startIndex = indices[i];
                int endIndex = (i + 1 < indices.Count) ? indices[i + 1] : originalList.Count;

                sublist.Add(originalList[startIndex]); // Include the element at startIndex

                for (int j = startIndex + 1; j < endIndex; j++)
                {
                    sublist.Add(originalList[j]);
                }

                result.Add(sublist);
            }
            return result;
        }

    }
}
