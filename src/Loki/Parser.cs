/*
 * Turns one file's Scanner results into a JSON string. GenerateLidContents copies each using
 * token's file name and each named class into private shapes, whose JsonProperty names fix the
 * output keys, and serializes them with Newtonsoft. The result looks like
 * {"using":[{"file":...}],"classes":{name:{"variants":{id:{"lines":[{"tokens":[...]}]}}}}}, with
 * one entry per variant number. Compiler then parses the string back into a JObject.
 */
using Loki.Debugging;
using Loki.Tokens;
using Newtonsoft.Json;


namespace Loki
{
    public class Parser
    {
        /// <summary>
        /// The constructor replaces this with its argument; the initializer only gives a non-null
        /// default.
        /// </summary>
        private Scanner scanner = new Scanner();
        private string fileName;

        public Parser(Scanner scanner, string fileName)
        {
            this.scanner = scanner;
            this.fileName = fileName;
        }

        public string GenerateLidContents()
        {
            var fileObject = new FileInfo
            {
                Using = new List<UsingInfo>(),
                Classes = new Dictionary<string, ClassInfo>()
            };

            if (scanner.usingStatements != null)
            {
                foreach (var usingInfo in scanner.usingStatements)
                {
                    var entry = new UsingInfo();
                    
                    // UsingStatement removes "[using " and trims brackets and spaces, so "[using
                    // Intro]" yields file "Intro".
                    UsingStatement usingStatement = new UsingStatement(usingInfo);

                    entry.File = usingStatement.File;

                    fileObject.Using.Add(entry);
                }
            }


            foreach (var myClass in scanner.classes)
            {
                var classInfo = new ClassInfo();
                classInfo.Variants = new Dictionary<int, VariantInfo>();

                foreach (var variant in myClass.Variants)
                {
                    var variantInfo = new VariantInfo();
                    variantInfo.Lines = new List<LineInfo>();

                    foreach (var line in variant.Lines)
                    {
                        var lineInfo = new LineInfo
                        {
                            Tokens = new List<TokenInfo>()
                        };

                        foreach (var token in line.Tokens)
                        {
                            var tokenInfo = new TokenInfo();
                            // If copying a field throws, the error is reported and the partly
                            // filled entry is still added to the line.
                            try
                            {
                                // The enum name is written as text, such as "Dialogue". MetaData
                                // is filled only for the types that Token.ParseMetadata handles
                                // and stays null for the rest.
                                tokenInfo.Type = token.type.ToString();
                                tokenInfo.Literal = token.Literal;
                                tokenInfo.LineNumber = token.LineNumber;
                                tokenInfo.TokenNumber = token.TokenNumber;
                                tokenInfo.MetaData = token.MetaData;
                            }
                            catch (Exception e)
                            {
                                Logger.Report(fileName, "Error Parsing " + token.Literal);
                            }
                            

                            lineInfo.Tokens.Add(tokenInfo);
                        }
                        variantInfo.Lines.Add(lineInfo);
                    }

                    // A second variant with the same number is reported and left out.
                    if (!classInfo.Variants.TryAdd(variant.ID, variantInfo))
                    {
                        Logger.Report(fileName, "Block " + myClass.name + " has more than one variant " + variant.ID);
                    }
                }

                // This check runs after the variants are built, so an unnamed class's work is
                // dropped. Scanner leaves a Class unnamed when no variant was filed under it.
                if (myClass.name == null)
                {
                    Logger.Report(fileName, "Class has no name");
                    continue;
                }

                // Scanner gives each name to at most one Class, so each key is added once.
                fileObject.Classes.Add(myClass.name ?? "", classInfo);
            }

            string json = JsonConvert.SerializeObject(fileObject, Formatting.Indented);

            return json;

        }

        /// <summary>
        /// These classes exist only to be serialized; their JsonProperty names become the keys of
        /// the .lid output, such as "line-number".
        /// </summary>
        private class FileInfo
        {
            [JsonProperty("using")]
            public List<UsingInfo> Using { get; set; }

            [JsonProperty("classes")]
            public Dictionary<string, ClassInfo> Classes { get; set; }
        }


        private class UsingInfo
        {
            [JsonProperty("file")]
            public string File { get; set; }
        }

        private class ClassInfo
        {
            /// <summary>
            /// Newtonsoft writes integer dictionary keys as JSON property names, so variant 1
            /// appears as "1".
            /// </summary>
            [JsonProperty("variants")]
            public Dictionary<int, VariantInfo> Variants { get; set; } = new Dictionary<int, VariantInfo>();
        }

        private class VariantInfo
        {
            [JsonProperty("lines")]
            public List<LineInfo> Lines { get; set; }
        }

        private class LineInfo
        {
            [JsonProperty("tokens")]
            public List<TokenInfo> Tokens { get; set; }
        }

        private class TokenInfo
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("literal")]
            public string Literal { get; set; }

            [JsonProperty("line-number")]
            public int LineNumber { get; set; }

            [JsonProperty("token-number")]
            public int TokenNumber { get; set; }

            [JsonProperty("meta-data")]
            public Dictionary<string, object> MetaData { get; set; }
        }
    }
}
