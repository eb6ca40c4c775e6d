// Stand-in for the JScript .NET runtime (Microsoft.JScript), which Mono lacks: only the members
// that src/CertificateInstaller.cs calls, each doing that work here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript.Vsa
{
    public class VsaEngine
    {
        internal readonly List<Assembly> assemblies = new List<Assembly>();
        private readonly Stack<GlobalScope> scopes = new Stack<GlobalScope>();

        public static GlobalScope CreateEngineAndGetGlobalScope(bool fast, string[] assemblyNames)
        {
            VsaEngine engine = new VsaEngine();
            foreach (string name in assemblyNames)
            {
                engine.assemblies.Add(Assembly.Load(name));
            }
            return new GlobalScope(null, engine);
        }

        public void PushScriptObject(GlobalScope scope)
        {
            scopes.Push(scope);
        }

        public GlobalScope PopScriptObject()
        {
            return scopes.Pop();
        }
    }
}

namespace Microsoft.JScript
{
    public class GlobalScope
    {
        public VsaEngine engine;

        public GlobalScope(GlobalScope parent, VsaEngine engine)
        {
            this.engine = engine;
        }
    }

    public static class Import
    {
        public static void JScriptImport(string name, VsaEngine engine)
        {
            foreach (Assembly assembly in engine.assemblies)
            {
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.Namespace == name)
                    {
                        return;
                    }
                }
            }
            throw new TypeLoadException("Namespace not found: " + name);
        }
    }

    /// <summary>JScript's == (token 53) and != (token 54).</summary>
    public class Equality
    {
        private readonly int operatorTok;

        public Equality(int operatorTok)
        {
            this.operatorTok = operatorTok;
        }

        public bool EvaluateEquality(object v1, object v2)
        {
            bool numbers = v1 is IConvertible && v2 is IConvertible && !(v1 is string) && !(v2 is string);
            // Numbers compare by value, but any string goes to Equals, so "1" against 1 is unequal
            // here, unlike JScript's ==, which converts the string to a number and finds them
            // equal.
            bool equal = numbers ? System.Convert.ToDouble(v1) == System.Convert.ToDouble(v2) : Equals(v1, v2);
            return operatorTok == 54 ? !equal : equal;
        }
    }

    /// <summary>A member of obj looked up by name when used, ignoring case as COM dispatch does.</summary>
    public class LateBinding
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        private readonly string name;
        public object obj;

        public LateBinding(string name)
        {
            this.name = name;
        }

        public object GetNonMissingValue()
        {
            return obj.GetType().InvokeMember(name, Flags | BindingFlags.GetProperty, null, obj, null);
        }

        public object Call(object[] arguments, bool construct, bool brackets, VsaEngine engine)
        {
            // The construct, brackets and engine arguments are ignored, so a call meant as new
            // still invokes a method by name.
            return obj.GetType().InvokeMember(name, Flags | BindingFlags.InvokeMethod, null, obj, arguments);
        }
    }

    public static class GlobalObject
    {
        public static ActiveXObjectConstructor ActiveXObject
        {
            get { return new ActiveXObjectConstructor(); }
        }

        public static EnumeratorConstructor Enumerator
        {
            get { return new EnumeratorConstructor(); }
        }
    }

    /// <summary>new ActiveXObject(progId): the loaded class whose [ProgId] is progId.</summary>
    public class ActiveXObjectConstructor
    {
        public object CreateInstance(params object[] args)
        {
            string progId = Convert.ToString(args[0], true);
            // Only exported types of assemblies already loaded in this process are searched,
            // whereas the real ActiveXObject creates a registered COM object from its ProgID.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in assembly.GetExportedTypes())
                {
                    ProgIdAttribute attribute = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
                    if (attribute != null && attribute.Value == progId)
                    {
                        return Activator.CreateInstance(type);
                    }
                }
            }
            throw new TypeLoadException("Automation server can't create object: " + progId);
        }
    }

    public class EnumeratorConstructor
    {
        public EnumeratorObject CreateInstance(params object[] args)
        {
            return new EnumeratorObject((IEnumerable)args[0]);
        }
    }

    /// <summary>A JScript Enumerator: it starts on the collection's first item.</summary>
    public class EnumeratorObject
    {
        private readonly IEnumerator enumerator;
        private bool end;

        internal EnumeratorObject(IEnumerable collection)
        {
            enumerator = collection.GetEnumerator();
            moveNext();
        }

        public bool atEnd()
        {
            return end;
        }

        public object item()
        {
            return end ? null : enumerator.Current;
        }

        public void moveNext()
        {
            end = !enumerator.MoveNext();
        }
    }

    public static class Convert
    {
        public static object ToObject(object value, VsaEngine engine)
        {
            return value ?? throw new NullReferenceException("Object expected");
        }

        public static string ToString(object value, bool explicitOK)
        {
            return value == null ? "null" : value.ToString();
        }

        /// <summary>JScript truthiness: null, false, 0, NaN and "" are false.</summary>
        public static bool ToBoolean(object value, bool explicitConversion)
        {
            if (value is string)
            {
                return ((string)value).Length != 0;
            }
            if (value is IConvertible)
            {
                double number = System.Convert.ToDouble(value);
                return number != 0 && !double.IsNaN(number);
            }
            return value != null;
        }
    }

    public static class Plus
    {
        /// <summary>String concatenation: all that the program adds is strings.</summary>
        public static object DoOp(object v1, object v2)
        {
            // Always concatenates, unlike JScript's +, which adds when both operands are numbers:
            // 1 and 2 give "12" here rather than 3.
            return Convert.ToString(v1, true) + Convert.ToString(v2, true);
        }
    }

    public static class Try
    {
        /// <summary>The thrown value: the exception itself, unwrapped from reflection's wrapper.</summary>
        public static object JScriptExceptionValue(object e, VsaEngine engine)
        {
            while (e is TargetInvocationException && ((Exception)e).InnerException != null)
            {
                e = ((Exception)e).InnerException;
            }
            return e;
        }
    }
}
