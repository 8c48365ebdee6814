/*
 * Builds a whole project into one .lid file. It checks that the folder holds exactly one .lokproj,
 * then runs each .loki file in that folder through Tokenizer, Scanner and Parser, in that order.
 * Each file's JSON result is stored under the file name without its extension. All results are
 * then written together as indented JSON to bin/output, named after the project name read from the
 * .lokproj.
 */
using Loki.Config;
using Loki.Debugging;
using Loki.Github;
using Loki.Helper;
using Loki.Tokens;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Loki
{
    public class Compiler
    {
        static Tokenizer tokenizer;
        static Parser parser;
        static Scanner scanner;
        

        public static void Compile(string sourceDir)
        {
            // A null or empty folder is reported and nothing is built.
            if (string.IsNullOrEmpty(sourceDir))
            {
                Logger.Report(sourceDir, "You must have a .lokproj file in your project directory, try running loki new in your directory's terminal.");
                return;
            }

            string fullSourceDir = Path.GetFullPath(sourceDir);

            Console.WriteLine("Compiling files in directory: " + fullSourceDir);

            // GetFiles searches only the top folder here and below, so .lokproj or .loki files in
            // subfolders are not seen.
            string[] lokprojFiles = Directory.GetFiles(fullSourceDir, "*.lokproj");

            if (lokprojFiles.Length == 0)
            {
                Logger.Report(fullSourceDir, "You must have a .lokproj file in your project directory, try running loki new in your directory's terminal.");
                return;
            }

            if (lokprojFiles.Length > 1)
            {
                Logger.Report(fullSourceDir, "You must have only one .lokproj in your project directory.");
                return;
            }

            string lokprojFile = lokprojFiles[0];

            string[] ignoreFiles = LokiProjectHelper.GetIgnoredFiles(lokprojFile);
            
            foreach (var file in ignoreFiles)
            {
                Console.WriteLine(file ?? "");    
            }

            Dictionary<string, JObject> outputLidFiles = new Dictionary<string, JObject>();

            var allLokiFiles = Directory.GetFiles(fullSourceDir, "*.loki");

            foreach (var file in allLokiFiles)
            {
                string fileName = Path.GetFileNameWithoutExtension(file);

                // GetFiles returns paths built from fullSourceDir, and Contains compares strings
                // exactly, so an ignore entry only matches when it is that same path text.
                if (ignoreFiles.Contains(file))
                {
                    Console.WriteLine("Ignoring " + file);
                    continue;
                }

                Console.WriteLine("Compiling " + file);

                // The static stages are replaced for each file, and each one feeds the next: the
                // file's text becomes tokens, the tokens become classes, and the classes become a
                // JSON string.
                tokenizer = new Tokenizer(file);
                tokenizer.Tokenize();

                scanner = new Scanner(file);
                scanner.Scan(tokenizer.tokens);

                parser = new Parser(scanner, file);
                string parsedFile = parser.GenerateLidContents();
                // Parsing the string back into a JObject makes each file nest as a JSON object in
                // the final output instead of as one quoted string.
                JObject lid = JObject.Parse(parsedFile);


                outputLidFiles[fileName] = lid;
            }

            string json = JsonConvert.SerializeObject(outputLidFiles, Formatting.Indented);
            string projectName = LokiProjectHelper.GetProjectName(lokprojFile);

            // For example, project name Demo in folder /p gives /p/bin/output/Demo.lid.
            string outputLidFile = fullSourceDir + "/bin/output/" + projectName + ".lid";
            FileHelper.WriteToFile(outputLidFile, json);

            Console.WriteLine("Finished compiling");
            Console.WriteLine(".lid file in \"" + outputLidFile + "\".");
        }
    }
}
