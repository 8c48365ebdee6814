using System;
using System.IO;
using System.Linq;

// The watcher's start: watches the folder named first on the command line and, on each change, runs the
// JScript compiler there with the rest of the command line (see Handlers).
public class b {
  public static Object dir;
  public static Object args;

  // Turns the pass-through arguments into the compiler's command line; arguments with spaces are quoted.
  public static Func<string[], string> passthroughArgs = delegate(string[] arguments) {
    return String.Join(" ", arguments.Select(a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a));
  };

  public static int Main(string[] arguments) {
    if (arguments.Length == 0 || !Directory.Exists(arguments[0])) {
      Console.Write("Usage: b DIR [compiler arguments...]\n  Watches DIR and runs jsc.exe there with the compiler arguments on each change.\n");
      return 1;
    }
    dir = Path.GetFullPath(arguments[0]);
    args = arguments.Skip(1).ToArray();

    FileSystemWatcher watcher = new FileSystemWatcher((string)dir);
    watcher.Changed += new FileSystemEventHandler(Handlers.onChange);
    watcher.Created += new FileSystemEventHandler(Handlers.onChange);
    watcher.Deleted += new FileSystemEventHandler(Handlers.onChange);
    watcher.Renamed += new RenamedEventHandler(Handlers.onRename);
    watcher.Error += new ErrorEventHandler(Handlers.onError);
    watcher.EnableRaisingEvents = true;

    CarePackage.Helpers.Pause(typeof(Console));
    watcher.Dispose();
    return 0;
  }
}
