namespace Loki.Debugging
{
    /// <summary>
    /// Writes the compiler's reports to the console, each on one line starting with its kind.
    /// </summary>
    public static class Logger
    {
        public enum LogType
        {
            Error,
        }

        public static void Report(string message)
        {
            Log(message, LogType.Error);
        }

        public static void Report(string file, string message)
        {
            Log(file + ": " + message, LogType.Error);
        }

        /// <summary>
        /// A line or token number below 1 means the place is not known, so only the file is given.
        /// </summary>
        public static void Report(int line, int token, string file, string message)
        {
            if (line < 1 || token < 1)
            {
                Report(file, message);
                return;
            }
            Log(file + " (line " + line + ", token " + token + "): " + message, LogType.Error);
        }

        public static void Log(string message, LogType type)
        {
            Console.WriteLine("[" + type + "] " + message);
        }
    }
}
