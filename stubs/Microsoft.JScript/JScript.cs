// Stand-in for the JScript .NET runtime (Microsoft.JScript): only the members that src/Handlers.cs and
// src/CarePackage/Helpers.cs call. Late binding is done by reflection.
using System;
using System.Reflection;

namespace Microsoft.JScript
{
    /// <summary>
    /// A class compiled from JScript .NET keeps the engine it runs in.
    /// </summary>
    public interface INeedEngine
    {
        Vsa.VsaEngine GetEngine();
        void SetEngine(Vsa.VsaEngine engine);
    }

    /// <summary>
    /// A scope of a running script; its default this object is the script's global object.
    /// </summary>
    public interface IActivationObject
    {
        object GetDefaultThisObject();
    }

    /// <summary>
    /// The global scope of an engine.
    /// </summary>
    public class GlobalScope : IActivationObject
    {
        private readonly object globalObject = new object();

        public object GetDefaultThisObject()
        {
            return globalObject;
        }
    }

    /// <summary>
    /// Binds a member by name on an object at run time: a Type binds its static members, any other
    /// object its instance members.
    /// </summary>
    public class LateBinding
    {
        public string name;
        public object obj;

        public LateBinding(string name)
        {
            this.name = name;
        }

        private BindingFlags Flags()
        {
            return BindingFlags.Public | BindingFlags.IgnoreCase | (obj is Type ? BindingFlags.Static : BindingFlags.Instance);
        }

        /// <summary>
        /// Calls the method of that name whose parameters fit the arguments and returns its result.
        /// </summary>
        public object Call(object[] arguments, bool construct, bool brackets, Vsa.VsaEngine engine)
        {
            Type type = obj as Type ?? obj.GetType();
            return type.InvokeMember(name, Flags() | BindingFlags.InvokeMethod, null, obj is Type ? null : obj, arguments);
        }

        /// <summary>
        /// Reads the property or field of that name.
        /// </summary>
        public object GetNonMissingValue()
        {
            Type type = obj as Type ?? obj.GetType();
            object target = obj is Type ? null : obj;
            PropertyInfo property = type.GetProperty(name, Flags());
            if (property != null)
            {
                return property.GetValue(target, null);
            }
            FieldInfo field = type.GetField(name, Flags());
            if (field != null)
            {
                return field.GetValue(target);
            }
            throw new MissingMemberException(type.FullName, name);
        }

        /// <summary>
        /// Calls a function value (a delegate) with the arguments; thisob is the script's this object,
        /// which a delegate already carries.
        /// </summary>
        public static object CallValue(object thisob, object val, object[] arguments, bool construct, bool brackets, Vsa.VsaEngine engine)
        {
            Delegate function = val as Delegate;
            if (function == null)
            {
                throw new ArgumentException("The value is not a function", "val");
            }
            return function.DynamicInvoke(arguments);
        }
    }

    /// <summary>
    /// The conversions of the JScript language.
    /// </summary>
    public static class Convert
    {
        /// <summary>
        /// The text of a value, "null" for none; explicitOK (an explicit String(x)) changes nothing
        /// for the values converted here.
        /// </summary>
        public static string ToString(object value, bool explicitOK)
        {
            return value == null ? "null" : value.ToString();
        }

        /// <summary>
        /// Objects and types are already the objects members are bound on.
        /// </summary>
        public static object ToObject(object value, Vsa.VsaEngine engine)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            return value;
        }
    }
}

namespace Microsoft.JScript.Vsa
{
    /// <summary>
    /// The script engine: holds the stack of scopes, of which only the global one is used here.
    /// </summary>
    public class VsaEngine
    {
        private readonly GlobalScope globalScope = new GlobalScope();

        public static VsaEngine CreateEngine()
        {
            return new VsaEngine();
        }

        public object ScriptObjectStackTop()
        {
            return globalScope;
        }
    }
}
