/*
 * Exercises the loki command line and its Tokenizer, Scanner, parsers and Parser. Each case gets a
 * new temporary folder as the current directory: the constructor sets it, and Dispose restores the
 * old directory and deletes the folder. Run calls Program.Main with Console.Out redirected and
 * returns the printed text. Build runs "build" and parses bin/output/Demo.lid. Parallel runs are
 * disabled because the current directory and Console.Out belong to the whole process.
 */
using Loki;
using Loki.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Loki.Tests
{
    /// <summary>
    /// Runs the loki command line in a fresh temporary working directory and keeps what it prints.
    /// </summary>
    public class LokiTests : IDisposable
    {
        /// <summary>
        /// Created in the field initializer, and xUnit constructs one instance per test, so every
        /// case starts in an empty folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("loki").FullName;
        readonly string oldDir = Directory.GetCurrentDirectory();

        /// <summary>
        /// Commands run without -p are expected to act on this folder, since Build reads their
        /// output back from under dir.
        /// </summary>
        public LokiTests() => Directory.SetCurrentDirectory(dir);

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(dir, true);
        }

        static string Run(params string[] args)
        {
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // finally restores the console even if Main throws, so a failing case cannot swallow
            // the output of later ones.
            try { Program.Main(args); }
            finally { Console.SetOut(oldOut); }
            return output.ToString();
        }

        /// <summary>
        /// Declares one using statement and class Greeting with variants 1 and 2. Variant 1's first
        /// line holds every token kind checked below, and "Bye;" forms its second line.
        /// </summary>
        const string Script =
            "[using Intro];\n" +
            "#Greeting:1\n" +
            "Hello $player __ |New York| [Story.Intro:2] [@Sound.Play(door, 2)];\n" +
            "Bye;\n" +
            "#Greeting:2\n" +
            "Hi [@Sound.Play(door)];\n";

        JObject Build(params string[] args)
        {
            Run(new[] { "build" }.Concat(args).ToArray());
            return JObject.Parse(File.ReadAllText(Path.Combine(dir, "bin/output/Demo.lid")));
        }

        [Fact]
        public void NewWritesTheProjectFileNamedAfterTheProject()
        {
            Run("new", "Demo");
            Assert.Equal("Demo", (string?)JObject.Parse(File.ReadAllText(Path.Combine(dir, "Demo.lokproj")))["name"]);
        }

        [Fact]
        public void BuildWritesEveryTokenWithItsMetaData()
        {
            Run("new", "Demo");
            File.WriteAllText(Path.Combine(dir, "Story.loki"), Script);
            JObject lid = Build();

            Assert.Equal("Intro", (string?)lid["Story"]!["using"]![0]!["file"]);
            JToken first = lid["Story"]!["classes"]!["Greeting"]!["variants"]!["1"]!["lines"]![0]!["tokens"]!;
            Assert.Equal(new[] { "Dialogue", "GlobalVariable", "Delay", "Delay", "WholeWord", "ClassCall", "ReferenceCall" },
                first.Select(t => (string)t["type"]!).ToArray());
            Assert.Equal("player", (string?)first[1]!["meta-data"]!["name"]);
            Assert.Equal(3, (int)first[1]!["line-number"]!);
            Assert.Equal(2, (int)first[1]!["token-number"]!);
            Assert.Equal(2, (int)first[5]!["meta-data"]!["variant"]!);
            Assert.Equal(new[] { "door", "2" }, first[6]!["meta-data"]!["parameters"]!.Select(p => (string)p!).ToArray());
            Assert.Equal("Bye", (string?)lid["Story"]!["classes"]!["Greeting"]!["variants"]!["1"]!["lines"]![1]!["tokens"]![0]!["literal"]);
            Assert.NotNull(lid["Story"]!["classes"]!["Greeting"]!["variants"]!["2"]);
        }

        [Fact]
        public void BuildWithPathOnAFolderWithoutProjectReportsIt()
        {
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            // "-p" followed by a value and "--path=" are both accepted. A folder without a
            // .lokproj must give the same message either way.
            Assert.Contains("You must have a .lokproj file", Run("build", "-p", Path.Combine(dir, "empty")));
            Assert.Contains("You must have a .lokproj file", Run("build", "--path=" + Path.Combine(dir, "empty")));
        }

        [Fact]
        public void IgnoredFileIsRecordedOnceAndSkippedByBuild()
        {
            Run("new", "Demo");
            File.WriteAllText(Path.Combine(dir, "Story.loki"), Script);
            File.WriteAllText(Path.Combine(dir, "Other.loki"), "#Other:1\nText;\n");
            // Ignoring the same file twice, once relative and once with -p, must leave a single
            // entry stored as a full path under dir.
            Run("ignore", "Story.loki");
            Run("ignore", "Story.loki", "-p", dir);

            JObject project = JObject.Parse(File.ReadAllText(Path.Combine(dir, "Demo.lokproj")));
            Assert.Equal(new[] { Path.Combine(dir, "Story.loki") }, project["ignore"]!.Select(p => (string)p!).ToArray());
            JObject lid = Build();
            Assert.Null(lid["Story"]);
            Assert.NotNull(lid["Other"]);
        }

        [Fact]
        public void ImportRecordsThePackage()
        {
            Run("new", "Demo");
            // import records x.lid as a full path in the project even though the file does not
            // exist. A -p folder without a .lokproj prints a message instead of recording
            // anything.
            Run("import", "x.lid", "-p", dir);
            JObject project = JObject.Parse(File.ReadAllText(Path.Combine(dir, "Demo.lokproj")));
            Assert.Equal(Path.Combine(dir, "x.lid"), (string?)project["import"]![0]);
            Assert.Contains("No .lokproj files", Run("import", "x.lid", "-p", Path.Combine(dir, "..")));
        }

        [Fact]
        public void UninstallReportsWhyItCouldNotDelete()
        {
            // Skipped when /usr/local/bin/loki exists as a directory. Otherwise uninstall must
            // print that an error occurred.
            if (Directory.Exists("/usr/local/bin/loki")) return;
            Assert.Contains("An error occurred", Run("uninstall"));
        }

        [Fact]
        public void NoArgumentsReportsAndPrintsHelp()
        {
            string output = Run();
            Assert.Contains("Invalid Arguments!", output);
            Assert.Contains("Usage:", output);
        }

        /// <summary>
        /// Tokenizer reads from a file path, so the text is written to t.loki in the current
        /// directory first.
        /// </summary>
        static List<Token> Tokenize(string text)
        {
            string file = Path.Combine(Directory.GetCurrentDirectory(), "t.loki");
            File.WriteAllText(file, text);
            Tokenizer tokenizer = new Tokenizer(file);
            tokenizer.Tokenize();
            return tokenizer.tokens;
        }

        [Fact]
        public void TokenizerKeepsCallsWholeAndDropsComments()
        {
            List<Token> tokens = Tokenize("// skipped\nSay /* gone */ it, [@A.B(x, y)] $v;\nWait /*x*/ (2 s) now;\n");
            Assert.Equal(new[] { "Say", "it", ",", "[@A.B(x, y)]", "$v", ";", "Wait", "(2 s)", "now", ";" }, tokens.Select(t => t.Literal).ToArray());
            Assert.Equal(Token.Type.Semicolon, tokens[5].type);
            Assert.Equal(2, tokens[0].LineNumber);
        }

        [Fact]
        public void ParsersTakeLiteralsApart()
        {
            // Each parser turns one literal into a dictionary. The class call's variant comes back
            // as the int 12. The function call splits only on top-level commas, keeping "f(b, c)"
            // whole.
            Assert.Equal("gold", new Parsers.GlobalVariableParser().Parse("$gold")["name"]);
            Dictionary<string, object> classCall = new Parsers.ClassCallParser().Parse("[Story.Intro:12]");
            Assert.Equal(new object[] { "Story", "Intro", 12 }, new[] { classCall["file"], classCall["block"], classCall["variant"] });
            Dictionary<string, object> reference = new Parsers.ReferenceCallParser().Parse("[@Sound.Play()]");
            Assert.Equal("Sound", reference["class"]);
            Assert.Empty((List<string>)reference["parameters"]);
            Dictionary<string, object> call = new Parsers.FunctionCallParser().Parse("give(a, f(b, c))");
            Assert.Equal("give", call["name"]);
            Assert.Equal(new[] { "a", "f(b, c)" }, (List<string>)call["parameters"]);
        }

        [Fact]
        public void UsingWithoutSemicolonIsReportedAndStopsTheScan()
        {
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Scanner reports through Console.Out, so output is captured. The using statement must
            // be kept, but the scan stops, leaving no classes.
            Scanner scanner = new Scanner("t.loki");
            try { scanner.Scan(Tokenize("[using Intro] #A:1\nText;\n")); }
            finally { Console.SetOut(oldOut); }

            Assert.Contains("Using statement must have a semi colon", output.ToString());
            Assert.Single(scanner.usingStatements);
            Assert.Empty(scanner.classes);
        }

        [Fact]
        public void VariantsSplitIntoLinesOnSemicolons()
        {
            Scanner scanner = new Scanner("t.loki");
            // "one;;two" gives lines with 1, 0 and 1 tokens: an empty line between semicolons is
            // kept, and the last line counts without a semicolon. #A:3 after #B joins class A, so
            // variants are grouped by class name and classes stay in first-seen order.
            scanner.Scan(Tokenize("#A:1\none;;two\n#A:2\nthree;\n#B:1\nx;\n#A:3\nfour;\n"));

            Class a = scanner.classes[0];
            Assert.Equal("A", a.name);
            Assert.Equal(new[] { 1, 2, 3 }, a.Variants.Select(v => v.ID).ToArray());
            Assert.Equal(new[] { 1, 0, 1 }, a.Variants[0].Lines.Select(l => l.GetTokensCount()).ToArray());
            Assert.Equal("B", scanner.classes[1].name);
            Assert.Single(scanner.classes[1].Variants);
        }

        [Fact]
        public void DefinitionWithoutWholeNumberIsReported()
        {
            Run("new", "Demo");
            // "#A: 1" with a space must be reported with its file, line and token position. Only
            // variant 2 reaches the .lid.
            File.WriteAllText(Path.Combine(dir, "Story.loki"), "#A: 1\nText;\n#A:2\nMore;\n");
            Assert.Contains("Story.loki (line 1, token 1): Block definition must end in a whole number", Run("build"));
            Assert.Equal(new[] { "2" }, ((JObject)Build()["Story"]!["classes"]!["A"]!["variants"]!).Properties().Select(p => p.Name));
        }

        [Fact]
        public void UnnamedBlockIsReportedAndLeftOut()
        {
            Scanner scanner = new Scanner("t.loki");
            // A class with no name is placed in the scanner directly. GenerateLidContents must
            // print a message and leave "classes" empty in the JSON.
            scanner.classes.Add(new Class { Variants = { new Variant(Tokenize("text;\n"), 1) } });
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            string json;
            try { json = new Parser(scanner, "t.loki").GenerateLidContents(); }
            finally { Console.SetOut(oldOut); }

            Assert.Contains("Class has no name", output.ToString());
            Assert.Empty(JObject.Parse(json)["classes"]!);
        }
    }
}
