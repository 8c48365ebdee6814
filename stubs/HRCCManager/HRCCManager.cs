// Stand-in for the IDE's C language service (IXBEREX.HRCCManager): only the members that the LD editor's
// view model calls. It finds the functions and file-scope variables of real C files with a small scanner.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace IXBEREX.HRCCManager
{
    /// <summary>
    /// The project open in the IDE and its C files.
    /// </summary>
    public class HRCCLanguageService
    {
        /// <summary> Path of the project file the IDE has open; the host sets it when it opens one. </summary>
        public static string OpenProject;

        /// <summary>
        /// The C files of the open project by project name: its Compile items ending in .c, as full paths.
        /// </summary>
        public Dictionary<string, List<string>> ProjectFiles()
        {
            Dictionary<string, List<string>> files = new Dictionary<string, List<string>>();
            if (OpenProject == null || !File.Exists(OpenProject)) return files;
            string folder = Path.GetDirectoryName(Path.GetFullPath(OpenProject));
            files[Path.GetFileNameWithoutExtension(OpenProject)] = XDocument.Load(OpenProject).Descendants()
                .Where(e => e.Name.LocalName == "Compile" && e.Attribute("Include") != null)
                .Select(e => e.Attribute("Include").Value.Replace('\\', Path.DirectorySeparatorChar))
                .Where(f => Path.GetExtension(f).ToLower() == ".c")
                .Select(f => Path.GetFullPath(Path.Combine(folder, f)))
                .ToList();
            return files;
        }
    }

    /// <summary>
    /// A function found in a C file.
    /// </summary>
    public class MethodInfo
    {
        public string Name;
        public int Line;
    }

    public class HRCCParser
    {
        /// <summary> Functions defined in each parsed file, by file and then by name. </summary>
        public Dictionary<string, Dictionary<string, List<MethodInfo>>> methods = new Dictionary<string, Dictionary<string, List<MethodInfo>>>();

        public void ParseMethod(string file)
        {
            Dictionary<string, List<MethodInfo>> found = new Dictionary<string, List<MethodInfo>>();
            foreach (ParserBase.Declaration d in ParserBase.Scan(file).Where(d => d.IsFunction))
            {
                if (!found.ContainsKey(d.Name)) found[d.Name] = new List<MethodInfo>();
                found[d.Name].Add(new MethodInfo { Name = d.Name, Line = d.Line });
            }
            methods[file] = found;
        }

        /// <summary> The text of a symbol name id. </summary>
        public static string GetStr(int sid)
        {
            return ParserBase.Names[sid];
        }
    }

    public class ParserBase
    {
        public struct SymInfo
        {
            public int NameSID;
        }

        internal class Declaration
        {
            public string Name;
            public int Line;
            public bool IsFunction;
        }

        internal static readonly List<string> Names = new List<string>();

        /// <summary>
        /// Counts the file-scope variables declared before (row, col); scope 1 is file scope, the only
        /// one this stand-in knows. Returns 0 on success.
        /// </summary>
        public static int GetVarCount(string file, int row, int col, ref int count, int scope)
        {
            if (scope != 1 || !File.Exists(file)) return -1;
            count = Variables(file, row).Count();
            return 0;
        }

        /// <summary>
        /// Fills vars with the first count of those variables. Returns 0 on success.
        /// </summary>
        public static int GetVarList(string file, int row, int col, SymInfo[] vars, int count, int scope)
        {
            if (scope != 1 || !File.Exists(file)) return -1;
            int i = 0;
            foreach (Declaration d in Variables(file, row).Take(Math.Min(count, vars.Length)))
            {
                lock (Names)
                {
                    if (!Names.Contains(d.Name)) Names.Add(d.Name);
                    vars[i++].NameSID = Names.IndexOf(d.Name);
                }
            }
            return 0;
        }

        private static IEnumerable<Declaration> Variables(string file, int row)
        {
            return Scan(file).Where(d => !d.IsFunction && d.Line < row);
        }

        static readonly Regex identifier = new Regex(@"[A-Za-z_]\w*");
        static readonly HashSet<string> keywords = new HashSet<string> { "typedef", "struct", "union", "enum", "extern" };

        /// <summary>
        /// Splits the text, without comments, strings and preprocessor lines, into its file-scope
        /// statements: one ending in "{" after a parameter list defines a function, one ending in ";"
        /// without a parameter list declares variables.
        /// </summary>
        internal static List<Declaration> Scan(string file)
        {
            string text = Regex.Replace(File.ReadAllText(file), @"/\*.*?\*/|//[^\n]*|""(\\.|[^""\\])*""|'(\\.|[^'\\])*'|^\s*#[^\n]*",
                m => new string('\n', m.Value.Count(c => c == '\n')), RegexOptions.Singleline | RegexOptions.Multiline);
            List<Declaration> found = new List<Declaration>();
            StringBuilder statement = new StringBuilder();
            int depth = 0, line = 1, start = 1;
            foreach (char c in text)
            {
                if (c == '\n') line++;
                if (depth == 0)
                {
                    if (statement.ToString().Trim() == "") start = line;
                    if (c == '{')
                    {
                        string head = statement.ToString();
                        Match name = Regex.Match(head, @"([A-Za-z_]\w*)\s*\([^()]*\)\s*$");
                        if (name.Success && !head.TrimStart().StartsWith("typedef"))
                            found.Add(new Declaration { Name = name.Groups[1].Value, Line = start, IsFunction = true });
                        depth++;
                        continue;
                    }
                    if (c == ';')
                    {
                        AddVariables(statement.ToString(), start, found);
                        statement.Clear();
                        continue;
                    }
                    statement.Append(c);
                }
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0)
                {
                    // A struct or enum body is part of a declaration; a function body ends the statement.
                    if (found.Count > 0 && found[found.Count - 1].IsFunction && found[found.Count - 1].Line == start) statement.Clear();
                    else statement.Append("{}");
                }
            }
            return found;
        }

        private static void AddVariables(string statement, int line, List<Declaration> found)
        {
            string s = Regex.Replace(statement, @"=[^,]*", "").Trim();
            if (s == "" || s.Contains("(") || s.StartsWith("typedef") || s.StartsWith("extern")) return;
            s = Regex.Replace(s, @"^(struct|union|enum)\s+\w*\s*\{\}", "$1 x");
            string[] declarators = s.Split(',');
            for (int i = 0; i < declarators.Length; i++)
            {
                string d = Regex.Replace(declarators[i], @"\[[^\]]*\]", "");
                MatchCollection ids = identifier.Matches(d);
                // The first declarator carries the type; a lone type such as "struct s" declares nothing.
                if (ids.Count == 0 || (i == 0 && ids.Count < 2) || keywords.Contains(ids[ids.Count - 1].Value)) continue;
                found.Add(new Declaration { Name = ids[ids.Count - 1].Value, Line = line, IsFunction = false });
            }
        }
    }
}
