/*
 * Each update reads the whole .lokproj JSON, changes one list and writes the file back indented,
 * so no state is kept between calls. A missing file makes the read throw before anything is
 * written.
 */
using Loki.Config;
using Newtonsoft.Json;

namespace Loki.Helper
{
    /// <summary>
    /// Reads and updates a .lokproj file.
    /// </summary>
    public static class LokiProjectHelper
    {
        public static string GetProjectName(string lokprojFile)
        {
            return Read(lokprojFile).Name;
        }

        /// <summary>
        /// Returns full paths, the form Directory.GetFiles gives, so the build can compare them.
        /// </summary>
        public static string[] GetIgnoredFiles(string lokprojFile)
        {
            return Read(lokprojFile).Ignore.ToArray();
        }

        public static void AddIgnoreFile(string lokprojFile, string file)
        {
            LokiProject project = Read(lokprojFile);
            // GetFullPath resolves a relative name against the current directory. AddOnce compares
            // strings exactly and case-sensitively, so adding the same file twice from one folder
            // stores it once.
            AddOnce(project.Ignore, Path.GetFullPath(file));
            Write(lokprojFile, project);
        }

        public static void AddImportFile(string lokprojFile, string package)
        {
            LokiProject project = Read(lokprojFile);
            AddOnce(project.Import, Path.GetFullPath(package));
            Write(lokprojFile, project);
        }

        private static void AddOnce(List<string> list, string entry)
        {
            if (!list.Contains(entry))
            {
                list.Add(entry);
            }
        }

        private static LokiProject Read(string lokprojFile)
        {
            // A file holding the JSON literal null yields a default project with empty lists
            // rather than null.
            return JsonConvert.DeserializeObject<LokiProject>(File.ReadAllText(lokprojFile)) ?? new LokiProject();
        }

        private static void Write(string lokprojFile, LokiProject project)
        {
            // WriteToFile creates any missing folders before writing.
            FileHelper.WriteToFile(lokprojFile, JsonConvert.SerializeObject(project, Formatting.Indented));
        }
    }
}
