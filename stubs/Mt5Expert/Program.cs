// Stand-in for the MQL5 expert that the MetaTrader 5 terminal runs with the bridge loaded. It loads
// the built bridge assembly, finds its exports by their DllExport names and calls them from a script
// file, one call a line, as the expert calls them:
//   mono Mt5Expert.exe <path to Mt5Bridge.dll> <script>
// Run it with TZDIR pointing at stubs/zoneinfo (the bridge looks up "Eastern Standard Time").
// Script lines:
//   <Export> [argument ...]           calls the export and prints what it hands back
//   $name = <Export> [argument ...]   the same, keeping the returned value as $name
//   wait <seconds>                    pauses
// Arguments are separated by spaces; "quoted text" is one argument. Arrays are comma lists
// (1.1,1.2); a struct array lists each element's fields in order, separated by commas, and the
// elements by semicolons. Out and ref parameters take no argument: their values are printed and
// kept by parameter name ($transId, $ticket, ...). Lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Mt5Expert
{
    static class Program
    {
        static readonly Dictionary<string, string> Variables = new Dictionary<string, string>();

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Mt5Expert.exe <path to Mt5Bridge.dll> <script>");
                return 1;
            }

            var exports = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => new { Method = m, Attribute = m.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().Name == "DllExportAttribute") })
                .Where(e => e.Attribute != null)
                .ToDictionary(e => (string)e.Attribute.GetType().GetProperty("ExportName").GetValue(e.Attribute), e => e.Method);

            foreach (var line in File.ReadLines(args[1]))
            {
                var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                if (words.Count == 0 || words[0].StartsWith("#"))
                    continue;
                try
                {
                    if (words[0] == "wait")
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                        continue;
                    }

                    string target = null;
                    if (words.Count > 2 && words[1] == "=")
                    {
                        target = words[0];
                        words.RemoveRange(0, 2);
                    }

                    if (!exports.TryGetValue(words[0], out var method))
                    {
                        Console.WriteLine($"no export named {words[0]}");
                        continue;
                    }

                    Call(method, words[0], words.Skip(1).Select(w => w.StartsWith("$") ? Variables[w] : w).ToList(), target);
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"{line}: {(exception as TargetInvocationException)?.InnerException ?? exception}");
                }
            }

            return 0;
        }

        static void Call(MethodInfo method, string name, List<string> words, string target)
        {
            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            var next = 0;
            for (var i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (type == typeof(StringBuilder))
                    values[i] = new StringBuilder(256);
                else if (type.IsByRef)
                    values[i] = Activator.CreateInstance(type.GetElementType());
                else if (next < words.Count)
                    values[i] = Convert(words[next++], type);
                else
                    throw new ArgumentException($"{name} takes {parameters.Count(p => p.ParameterType != typeof(StringBuilder) && !p.ParameterType.IsByRef)} arguments");
            }

            var result = method.Invoke(null, values);

            var handed = new List<string>();
            if (method.ReturnType != typeof(void))
            {
                handed.Add($"returned {result}");
                if (target != null)
                    Variables[target] = System.Convert.ToString(result, CultureInfo.InvariantCulture);
            }
            for (var i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType != typeof(StringBuilder) && !parameters[i].ParameterType.IsByRef)
                    continue;
                var text = System.Convert.ToString(values[i], CultureInfo.InvariantCulture);
                Variables["$" + parameters[i].Name] = text;
                handed.Add($"{parameters[i].Name}={text}");
            }
            Console.WriteLine(string.Join(" ", new[] { name }.Concat(words)) + (handed.Count > 0 ? ": " + string.Join(" ", handed) : ""));
        }

        static object Convert(string word, Type type)
        {
            if (type == typeof(string))
                return word;
            if (type == typeof(bool))
                return bool.Parse(word);
            if (type.IsArray)
            {
                var elementType = type.GetElementType();
                var items = word.Length == 0 ? new string[0] : word.Split(elementType.IsPrimitive ? ',' : ';');
                var array = Array.CreateInstance(elementType, items.Length);
                for (var i = 0; i < items.Length; i++)
                    array.SetValue(Convert(items[i], elementType), i);
                return array;
            }
            if (!type.IsPrimitive)
            {
                // A struct: its fields in declaration order, separated by commas.
                var value = Activator.CreateInstance(type);
                var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.MetadataToken).ToArray();
                var parts = word.Split(',');
                for (var i = 0; i < fields.Length && i < parts.Length; i++)
                    fields[i].SetValue(value, Convert(parts[i], fields[i].FieldType));
                return value;
            }
            return System.Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
        }
    }
}
