/*
 * Serves as the command-line entry point. It builds a System.CommandLine tree of new, build,
 * uninstall, ignore and import subcommands, attaches a handler to each, then runs the one chosen
 * by args and returns its exit code. The handlers use the working directory read once at start-up.
 * build passes a project folder to Compiler.Compile. ignore and import record a file in the first
 * .lokproj found, through LokiProjectHelper. new writes a .lokproj from a template. Running with
 * no subcommand reports an error and prints the help text.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Text.RegularExpressions;
using Loki.Config;
using Loki.Debugging;
using Loki.Github;
using Loki.Helper;

public class Program
{
    public static int Main(string[] args)
    {
        // Read once here; the handlers use this value when no --path is given.
        string currentDirectory = Directory.GetCurrentDirectory();
        GithubHelper.Initialize("Galtavio", "Loki-Compiler", "https://github.com/Galtavio/Loki-Compiler");

        Command newCommand = new Command("new", "Creates a new project");
        newCommand.Add(new Argument<string>("project name", "Name of the project"));

        Command buildCommand = new Command("build", "Builds the project");
        buildCommand.Add(new Option<string>(new string[] { "-p", "--path" }, "Path to the project"));

        Command uninstallCommand = new Command("uninstall", "Uninstalls Loki");

        Command ignoreCommand = new Command("ignore", "Flags a file to be ignored by the compiler");
        ignoreCommand.Add(new Argument<string>("file path", "Path to .loki file"));
        ignoreCommand.Add(new Option<string>(new string[] { "-p", "--path" }, "Path to the the loki project"));

        Command importCommand = new Command("import", "Imports a .lid file as a package");
        importCommand.Add(new Argument<string>("package path", "Path to .lid file"));
        importCommand.Add(new Option<string>(new string[] { "-p", "--path" }, "Path to the the loki project"));

        RootCommand rootCommand = new RootCommand("");
        rootCommand.Add(newCommand);
        rootCommand.Add(buildCommand);
        rootCommand.Add(uninstallCommand);
        rootCommand.Add(ignoreCommand);
        rootCommand.Add(importCommand);

        newCommand.Handler = CommandHandler.Create<string>((string projectName) =>
        {
            Console.WriteLine("Creating new project...");
            // The template's "[ProjectName]" placeholder, and the file name written below, both
            // come from args[1], which is the word after "new" in "new Demo".
            string projectContents = Regex.Replace(Loki.Templates.Templates.lokProjTemplate, "\\[ProjectName\\]", args[1]);
            FileHelper.WriteToFile(currentDirectory + "/" + args[1] + ".lokproj", projectContents);
        });

        buildCommand.Handler = CommandHandler.Create<string>((string path) =>
        {
            Console.WriteLine("Building loki project...");
            // Uses the --path option when one is given, otherwise the directory the tool was
            // started in.
            if (!string.IsNullOrEmpty(path) || !string.IsNullOrWhiteSpace(path))
            {
                Loki.Compiler.Compile(path);
                return;
            }
            Loki.Compiler.Compile(currentDirectory);
        });

        uninstallCommand.Handler = CommandHandler.Create(() =>
        {
            // These are fixed absolute paths, and each Delete is recursive. If the first Delete
            // throws, the second is not tried and the error message is reported.
            string binDirectory = "/usr/local/bin/loki";
            string installDirectory = "/usr/local/loki";
            try
            {
                Directory.Delete(binDirectory, true);
                Directory.Delete(installDirectory, true);
                Console.WriteLine("Directory deleted successfully.");
            }
            catch (Exception e)
            {
                Logger.Report("An error occurred: " + e.Message);
            }
        });

        ignoreCommand.Handler = CommandHandler.Create<string, string>((string file, string path) =>
        {
            Console.WriteLine("Ignoring " + file);
            // Uses the --path folder when given, otherwise the working directory, and updates the
            // first .lokproj found there. A wrong extension or missing file is reported, but the
            // file is still added to the ignore list.
            if (!string.IsNullOrEmpty(path) || !string.IsNullOrWhiteSpace(path))
            {
                string[] projectFiles = Directory.GetFiles(path, "*.lokproj");
                if (projectFiles.Length != 0)
                {
                    if (Path.GetExtension(file) != ".loki")
                    {
                        Logger.Report("The file at " + file + " does not seem to be a loki file.");
                    }
                    if (!File.Exists(file))
                    {
                        Logger.Report(file + " not found in " + path);
                    }
                    LokiProjectHelper.AddIgnoreFile(projectFiles[0], file);
                    return;
                }
                Logger.Report("No Project files at " + path);
                return;
            }

            string[] currentProjectFiles = Directory.GetFiles(currentDirectory, "*.lokproj");
            if (currentProjectFiles.Length != 0)
            {
                if (Path.GetExtension(file) != ".loki")
                {
                    Logger.Report("The file at " + file + " does not seem to be a loki file.");
                }
                if (!File.Exists(file))
                {
                    Logger.Report(file + " not found in " + currentDirectory);
                }
                LokiProjectHelper.AddIgnoreFile(currentProjectFiles[0], file);
                return;
            }
            Logger.Report("No Project files at current working directory");
        });

        importCommand.Handler = CommandHandler.Create<string, string>((string package, string path) =>
        {
            Console.WriteLine("importing " + package);
            // Only a null or empty path falls back to the working directory; the package path is
            // recorded without any checks.
            if (!string.IsNullOrEmpty(path))
            {
                string[] projectFiles = Directory.GetFiles(path, "*.lokproj");
                if (projectFiles.Length == 0)
                {
                    Logger.Report("No .lokproj files at " + path);
                    return;
                }
                LokiProjectHelper.AddImportFile(projectFiles[0], package);
                return;
            }

            string[] currentProjectFiles = Directory.GetFiles(currentDirectory, "*.lokproj");
            if (currentProjectFiles.Length == 0)
            {
                Logger.Report("No .lokproj files at " + currentDirectory);
                return;
            }
            LokiProjectHelper.AddImportFile(currentProjectFiles[0], package);
        });

        rootCommand.Handler = CommandHandler.Create(() =>
        {
            Logger.Report("Invalid Arguments! See below:");
            // Invoking the root command with -h makes System.CommandLine print the usage text.
            rootCommand.Invoke("-h");
        });

        // .Result blocks until the asynchronous invocation finishes, so Main can return the
        // handler's exit code.
        return rootCommand.InvokeAsync(args).Result;
    }
}
