// Stand-in for the JScript .NET runtime (Microsoft.JScript), which no package registry serves.
// It holds only the members that the two checks call, each doing what JScript does with them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript.Vsa
{
    public class VsaEngine
    {
        private readonly Stack<GlobalScope> scopes = new Stack<GlobalScope>();

        public static GlobalScope CreateEngineAndGetGlobalScope(bool fast, string[] assemblyNames)
        {
            // The fast flag and assembly names are ignored in this stub, unlike JScript .NET,
            // which loads the named assemblies into the new engine.
            return new GlobalScope(null, new VsaEngine());
        }

        public void PushScriptObject(GlobalScope scope) { scopes.Push(scope); }
        public GlobalScope PopScriptObject() { return scopes.Pop(); }
        public GlobalScope ScriptObjectStackTop() { return scopes.Peek(); }
        public RegExpConstructor GetOriginalRegExpConstructor() { return new RegExpConstructor(); }
    }
}

namespace Microsoft.JScript
{
    public interface IActivationObject
    {
        object GetDefaultThisObject();
    }

    public class GlobalScope : IActivationObject
    {
        public VsaEngine engine;

        public GlobalScope(GlobalScope parent, VsaEngine engine) { this.engine = engine; }
        public object GetDefaultThisObject() { return this; }
    }

    public class JScriptException : Exception
    {
        public JScriptException(string message) : base(message) { }
    }

    public static class Missing
    {
        public static readonly object Value = new object();
    }

    public class RegExpConstructor
    {
        public RegExpObject Construct(string pattern, bool ignoreCase, bool global, bool multiline)
        {
            // The global and multiline flags are ignored in this stub, unlike JScript, which sets
            // them on the RegExp object.
            return new RegExpObject(new Regex(pattern, RegexOptions.ECMAScript | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None)));
        }
    }

    public class RegExpObject
    {
        internal readonly Regex regex;

        internal RegExpObject(Regex regex) { this.regex = regex; }
    }

    // A string as an object: the String methods that the checks call.
    public class StringObject
    {
        private readonly string value;

        internal StringObject(string value) { this.value = value; }

        public object match(RegExpObject regExp)
        {
            Match found = regExp.regex.Match(value);
            return found.Success ? found.Groups.Cast<Group>().Select(group => group.Value).ToArray() : null;
        }

        public string substr(double start, double length)
        {
            int from = (int)Math.Min(Math.Max(start < 0 ? value.Length + start : start, 0), value.Length);
            return value.Substring(from, (int)Math.Min(Math.Max(length, 0), value.Length - from));
        }
    }

    public class EnumeratorObject
    {
        private readonly List<object> items;
        private int index;

        internal EnumeratorObject(IEnumerable collection) { items = collection.Cast<object>().ToList(); }

        public bool atEnd() { return index >= items.Count; }
        public void moveNext() { index++; }
        public object item() { return atEnd() ? null : items[index]; }
    }

    public class DateObject
    {
        internal DateTime local;

        internal DateObject(DateTime local) { this.local = local; }

        public double getDate() { return local.Day; }
        public double getMonth() { return local.Month - 1; }
        public double getYear() { return local.Year >= 1900 && local.Year <= 1999 ? local.Year - 1900 : local.Year; }
        public double getHours() { return local.Hour; }
        public double getMinutes() { return local.Minute; }

        public double setDate(double day)
        {
            local = new DateTime(local.Year, local.Month, 1, 0, 0, 0, DateTimeKind.Local).Add(local.TimeOfDay).AddDays(day - 1);
            return Convert.ToNumber(this);
        }
    }

    public class Constructor<T>
    {
        private readonly Func<object[], T> create;

        internal Constructor(Func<object[], T> create) { this.create = create; }
        public T CreateInstance(params object[] args) { return create(args); }
    }

    public static class GlobalObject
    {
        public static readonly Constructor<EnumeratorObject> Enumerator = new Constructor<EnumeratorObject>(args => new EnumeratorObject((IEnumerable)args[0]));

        // No arguments is now; else year (0 to 99 meaning 1900 to 1999), month from 0, day, hours
        // and minutes in local time, values out of range rolling over into the next unit.
        public static readonly Constructor<DateObject> Date = new Constructor<DateObject>(args => new DateObject(args.Length == 0 ? DateTime.Now
            : new DateTime((int)Convert.ToNumber(args[0]) + (Convert.ToNumber(args[0]) < 100 ? 1900 : 0), 1, 1, 0, 0, 0, DateTimeKind.Local).AddMonths((int)Convert.ToNumber(args[1]))
                .AddDays(Convert.ToNumber(args[2]) - 1).AddHours(Convert.ToNumber(args[3])).AddMinutes(Convert.ToNumber(args[4]))));

        public static readonly Constructor<object> ActiveXObject = new Constructor<object>(args => Create((string)args[0]));

        public static object GetObject(string moniker, object className)
        {
            // Only the text before the first colon picks the class in this stub; the impersonation
            // level and namespace path are ignored, unlike a real moniker, which binds to that WMI
            // namespace.
            return Create(moniker.Split(':')[0]);
        }

        // COM's registry of classes: the class of this assembly whose ProgId names the object.
        private static object Create(string progId)
        {
            Type type = typeof(GlobalObject).Assembly.GetTypes().FirstOrDefault(candidate =>
                string.Equals(candidate.GetCustomAttribute<ProgIdAttribute>()?.Value, progId, StringComparison.OrdinalIgnoreCase));
            if (type == null)
                throw new JScriptException("Automation server can't create object: " + progId);
            return Activator.CreateInstance(type);
        }
    }

    // Late binding as COM does it: members found by name ignoring case, arguments converted to
    // the parameter types.
    public class LateBinding
    {
        private readonly string name;
        public object obj;

        public LateBinding(string name) { this.name = name; }

        public object Call(object[] arguments, bool construct, bool brackets, VsaEngine engine)
        {
            MethodInfo method = obj.GetType().GetMethods().FirstOrDefault(candidate =>
                candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && candidate.GetParameters().Length == arguments.Length);
            if (method == null)
                throw new JScriptException("Object doesn't support this property or method: " + name);
            object[] converted = method.GetParameters().Select((parameter, i) => parameter.ParameterType == typeof(string) ? Convert.ToString(arguments[i], true)
                : parameter.ParameterType.IsPrimitive ? System.Convert.ChangeType(Convert.ToNumber(arguments[i]), parameter.ParameterType) : arguments[i]).ToArray();
            return method.Invoke(obj, BindingFlags.DoNotWrapExceptions, null, converted, null);
        }

        public object GetNonMissingValue()
        {
            if (obj is IDictionary<string, object> fields && fields.TryGetValue(name, out object value))
                return value;
            PropertyInfo property = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                throw new JScriptException("Object doesn't support this property or method: " + name);
            return property.GetValue(obj);
        }

        public static object CallValue(object thisObject, object value, object[] arguments, bool construct, bool brackets, VsaEngine engine)
        {
            IList list = (IList)value;
            int index = (int)Convert.ToNumber(arguments[0]);
            return index >= 0 && index < list.Count ? list[index] : null;
        }
    }

    public static class Convert
    {
        public static object ToObject(object value, VsaEngine engine)
        {
            if (value == null)
                throw new JScriptException("'undefined' is null or not an object");
            return value is string text ? new StringObject(text) : value;
        }

        public static bool ToBoolean(object value, bool explicitConversion)
        {
            if (value is string text)
                return text.Length > 0;
            double number = ToNumber(value);
            return value != null && (!value.GetType().IsPrimitive || number != 0 && !double.IsNaN(number));
        }

        public static double ToNumber(object value)
        {
            if (value is string text)
                return text.Trim().Length == 0 ? 0 : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : double.NaN;
            if (value is DateObject date)
                return (date.local.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
            return value != null && value.GetType().IsPrimitive ? System.Convert.ToDouble(value) : double.NaN;
        }

        public static string ToString(object value, bool explicitConversion)
        {
            if (value == null)
                return "undefined";
            if (value is bool flag)
                return flag ? "true" : "false";
            if (value is Exception error)
                return "Error: " + error.Message;
            return value.GetType().IsPrimitive ? ToNumber(value).ToString(CultureInfo.InvariantCulture) : value.ToString();
        }
    }

    public enum JSToken { Equal, NotEqual, Minus, GreaterThan }

    // JScript's == (JSToken.Equal) or != (JSToken.NotEqual).
    public class Equality
    {
        private readonly bool notEqual;

        public Equality(int operatorToken) { notEqual = operatorToken == (int)JSToken.NotEqual; }

        public bool EvaluateEquality(object left, object right) { return JScriptEquals(left, right) != notEqual; }

        public static bool JScriptEquals(object left, object right)
        {
            if (left == null || right == null || left is string && right is string)
                return Equals(left, right);
            return left.GetType().IsPrimitive || right.GetType().IsPrimitive ? Convert.ToNumber(left) == Convert.ToNumber(right) : Equals(left, right);
        }
    }

    // Above 0 when left > right as numbers, below 0 when less, 0 when equal, NaN when unordered.
    public class Relational
    {
        public Relational(int operatorToken) { }

        public double EvaluateRelational(object left, object right)
        {
            double x = Convert.ToNumber(left), y = Convert.ToNumber(right);
            return x == y ? 0 : x - y;
        }
    }

    // The checks subtract only (JSToken.Minus).
    public class NumericBinary
    {
        public NumericBinary(int operatorToken) { }

        public object EvaluateNumericBinary(object left, object right) { return Convert.ToNumber(left) - Convert.ToNumber(right); }
    }

    public class Plus
    {
        public object EvaluatePlus(object left, object right) { return DoOp(left, right); }

        public static object DoOp(object left, object right)
        {
            if (left is string || right is string)
                return Convert.ToString(left, true) + Convert.ToString(right, true);
            return Convert.ToNumber(left) + Convert.ToNumber(right);
        }
    }

    public static class ScriptStream
    {
        public static void WriteLine(string text) { Console.WriteLine(text); }
    }

    public static class Try
    {
        public static object JScriptExceptionValue(Exception exception, VsaEngine engine) { return exception; }
    }

    public static class Import
    {
        /// <summary>
        /// The body is empty in this stub, unlike JScript .NET, where importing makes the
        /// namespace's types visible to the script.
        /// </summary>
        public static void JScriptImport(string name, VsaEngine engine) { }
    }
}
