/*
 * Handlers for file system events. Each change is logged, then triggers a jsc.exe run whose
 * standard output is echoed to the console. Renames and errors are only logged. The handlers are
 * static and share no instance state; the engine field serves only INeedEngine.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.JScript;

[Serializable()]
public class Handlers : INeedEngine {
    [NonSerialized()]
    private Microsoft.JScript.Vsa.VsaEngine engine;

  public static void onChange(Object source, FileSystemEventArgs e) {
    Console.Write(e.Name + " " + Microsoft.JScript.Convert.ToString(e.ChangeType , false) + " \n");
    Process process = new Process();
    try {
    process.StartInfo.UseShellExecute = false;
    process.StartInfo.WorkingDirectory = Microsoft.JScript.Convert.ToString(b.dir, true);
    process.StartInfo.FileName = "jsc.exe";
    // The arguments come from calling b.passthroughArgs late-bound, with b.args as its single
    // argument, and converting the result to a string.
    process.StartInfo.Arguments = Microsoft.JScript.Convert.ToString(LateBinding.CallValue(((Microsoft.JScript.IActivationObject)Microsoft.JScript.Vsa.VsaEngine.CreateEngine().ScriptObjectStackTop()).GetDefaultThisObject(),
b.passthroughArgs, new object[]{b.args}, false, false, Microsoft.JScript.Vsa.VsaEngine.CreateEngine()), true);
    process.StartInfo.RedirectStandardOutput = true;
    process.Start();
    // Reading all output before WaitForExit keeps the child from blocking on a full stdout pipe.
    Console.Write(process.StandardOutput.ReadToEnd());
    process.WaitForExit();
    }
    finally {
      process.Dispose();
    }
    }

  public static void onRename(Object source, RenamedEventArgs e) {
    Console.Write(e.OldName + " " + Microsoft.JScript.Convert.ToString(e.ChangeType , false) + " To " + e.Name + " \n");
}

  public static void onError(Object source, ErrorEventArgs e) {
    Console.Write(Microsoft.JScript.Convert.ToString(e, true) + " \n");
}

private void init() {}
public Handlers() {
init();
}
Microsoft.JScript.Vsa.VsaEngine Microsoft.JScript.INeedEngine.GetEngine() {
if (engine == null) {engine = Microsoft.JScript.Vsa.VsaEngine.CreateEngine();}
return engine;
}
void Microsoft.JScript.INeedEngine.SetEngine(Microsoft.JScript.Vsa.VsaEngine value) {
engine = value;
}
}
