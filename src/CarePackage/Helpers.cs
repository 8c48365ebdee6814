/*
 * Console helpers for compiled JScript code. Echo hands back its argument array unchanged. Pause
 * writes a prompt through a late-bound Write call on the passed-in console object, waits through
 * ReadKey, reads that result's Key and passes it to Echo, which discards it. The engine field
 * serves INeedEngine: it is created lazily and kept out of serialization.
 */
using System;
using Microsoft.JScript;

namespace CarePackage {
  [Serializable()]
public class Helpers : INeedEngine {
    [NonSerialized()]
    private Microsoft.JScript.Vsa.VsaEngine engine;

  public static Object[] Echo(params Object[] args) {
		Object[] result = args;
		return result;
	}

  public static void Pause(Object Console) {

    // Members are resolved by name at run time, so Console can be any object exposing Write,
    // ReadKey and Key; each call below builds a fresh engine.
    LateBinding write = new LateBinding("Write");
    LateBinding readKey = new LateBinding("ReadKey");
    LateBinding key = new LateBinding("Key");

    write.obj = Microsoft.JScript.Convert.ToObject(Console, Microsoft.JScript.Vsa.VsaEngine.CreateEngine());
    write.Call(new object[] { "Press any key to exit . . ." }, false, false, Microsoft.JScript.Vsa.VsaEngine.CreateEngine());

    object[] keyArgs = new object[1];

    readKey.obj = Microsoft.JScript.Convert.ToObject(Console, Microsoft.JScript.Vsa.VsaEngine.CreateEngine());
    key.obj = Microsoft.JScript.Convert.ToObject(readKey.Call(new object[0], false, false, Microsoft.JScript.Vsa.VsaEngine.CreateEngine()), Microsoft.JScript.Vsa.VsaEngine.CreateEngine());
    keyArgs[0] = key.GetNonMissingValue();

    Echo(keyArgs);
  }

  private void init() {}
  public Helpers() {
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
}
