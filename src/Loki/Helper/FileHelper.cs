namespace Loki.Helper
{
    public static class FileHelper
    {
        /// <summary>
        /// Writes the text to the file, creating its folders first, e.g. bin/output/ of a project.
        /// </summary>
        public static void WriteToFile(string path, string contents)
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, contents);
        }
    }
}
