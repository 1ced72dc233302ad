// Stand-ins for the Windows machine that a check watches: WMI ("winmgmts"), the registry
// ("WScript.Shell") and files ("Scripting.FileSystemObject"). WMI and the registry read the
// machine from the JSON host file that WINDOWS_HOST_FILE names; files are this machine's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stubs.Windows
{
    internal static class Host
    {
        public static JsonElement Read(string section)
        {
            JsonElement root = JsonDocument.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("WINDOWS_HOST_FILE"))).RootElement;
            return root.TryGetProperty(section, out JsonElement found) ? found : default;
        }

        public static object Value(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.Number ? element.GetDouble() : element.ToString();
        }
    }

    [ProgId("winmgmts")]
    public class WmiService
    {
        private static readonly Regex Select = new Regex(@"^SELECT \* FROM (\w+)(?: WHERE (.*))?$", RegexOptions.IgnoreCase);
        private static readonly Regex Condition = new Regex(@"(\w+)\s*(<=|>=|=|<|>)\s*(""[^""]*""|'[^']*'|[^\s""']+)");

        // The rows of the queried class, in file order, that meet every condition of the WHERE
        // clause: a quoted value compares as text, ignoring case as WQL does, a bare one as a number.
        public List<Dictionary<string, object>> ExecQuery(string query)
        {
            Match select = Select.Match(query.Trim());
            if (!select.Success)
                throw new COMException("Invalid query: " + query);
            JsonElement rows = Host.Read(select.Groups[1].Value);
            IEnumerable<Dictionary<string, object>> found = rows.ValueKind != JsonValueKind.Array ? Enumerable.Empty<Dictionary<string, object>>()
                : rows.EnumerateArray().Select(row => row.EnumerateObject().ToDictionary(field => field.Name, field => Host.Value(field.Value), StringComparer.OrdinalIgnoreCase));
            foreach (Match condition in Condition.Matches(select.Groups[2].Value))
            {
                string property = condition.Groups[1].Value, op = condition.Groups[2].Value, literal = condition.Groups[3].Value;
                bool quoted = literal[0] == '"' || literal[0] == '\'';
                found = found.Where(row =>
                {
                    if (!row.TryGetValue(property, out object value))
                        return false;
                    int order = quoted ? string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), literal.Substring(1, literal.Length - 2), StringComparison.OrdinalIgnoreCase)
                        : Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(double.Parse(literal, CultureInfo.InvariantCulture));
                    return op.Contains('<') && order < 0 || op.Contains('>') && order > 0 || op.Contains('=') && order == 0;
                });
            }
            return found.ToList();
        }
    }

    [ProgId("WScript.Shell")]
    public class Shell
    {
        public object RegRead(string key)
        {
            JsonElement registry = Host.Read("Registry");
            foreach (JsonProperty value in registry.ValueKind == JsonValueKind.Object ? registry.EnumerateObject().ToList() : new List<JsonProperty>())
            {
                if (value.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                    return Host.Value(value.Value);
            }
            throw new COMException("Unable to open registry key \"" + key + "\" for reading.");
        }
    }

    [ProgId("Scripting.FileSystemObject")]
    public class FileSystemObject
    {
        public TextFile GetFile(string path)
        {
            path = path.Replace('\\', '/');
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found", path);
            return new TextFile(path);
        }
    }

    public class TextFile
    {
        private readonly string path;

        internal TextFile(string path) { this.path = path; }

        // Mode 1 reads; the format (0 ASCII, -1 Unicode) is left to the reader's detection.
        public TextStream OpenAsTextStream(int mode, int format) { return new TextStream(path); }
    }

    // ReadLine and Close are the reader's own.
    public class TextStream : StreamReader
    {
        internal TextStream(string path) : base(path) { }

        public bool AtEndOfStream => EndOfStream;
    }
}
