// Stand-in for MelonLoader, the mod loader: the MelonMod base class with its logger and Harmony
// instance, the assembly attributes a mod declares, preferences kept in UserData/MelonPreferences.cfg,
// coroutines stepped once a frame, and the UserData folder. The console host plays the loader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type melonType, string name, string version, string author) { SystemType = melonType; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonOptionalDependenciesAttribute : Attribute
    {
        public MelonOptionalDependenciesAttribute(params string[] assemblyNames) { AssemblyNames = assemblyNames; }
        public string[] AssemblyNames { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public MelonInfoAttribute Info { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        /// <summary>Where every line goes; the host may point it elsewhere.</summary>
        public static TextWriter Out = Console.Out;
        internal static string DefaultName = "MelonLoader";

        internal static void Write(string name, string kind, string text)
        {
            // MelonLoader adds a timestamp, colours warnings and errors and also writes its log
            // file, but this prints one plain line to Out with a text prefix for the kind.
            lock (Out) Out.WriteLine("[" + name + "] " + (kind == null ? "" : kind + ": ") + text);
        }

        public static void Msg(string text) => Write(DefaultName, null, text);
        public static void Warning(string text) => Write(DefaultName, "WARNING", text);
        public static void Error(string text) => Write(DefaultName, "ERROR", text);

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Write(_name, null, text);
            public void Warning(string text) => Write(_name, "WARNING", text);
            public void Error(string text) => Write(_name, "ERROR", text);
        }
    }

    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> s_categories = new List<MelonPreferences_Category>();
        /// <summary>Values read from the file, by category and entry, as written there.</summary>
        static readonly Dictionary<string, Dictionary<string, string>> s_stored = new Dictionary<string, Dictionary<string, string>>();
        static string s_path;

        /// <summary>Reads the preferences file; the loader calls this once at start.</summary>
        internal static void Load(string path)
        {
            // MelonLoader keeps this file in TOML, but this reader knows only "[category]"
            // headers, "key = value" lines and "#" comments, keeps each value as raw text, and
            // understands no arrays, inline tables or escapes.
            s_path = path;
            s_stored.Clear();
            s_categories.Clear();
            if (!File.Exists(path)) return;
            Dictionary<string, string> cat = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string id = line.Substring(1, line.Length - 2).Trim();
                    if (!s_stored.TryGetValue(id, out cat)) s_stored[id] = cat = new Dictionary<string, string>();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (cat != null && eq > 0) cat[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        internal static bool TryStored(string category, string entry, out string raw)
        {
            raw = null;
            return s_stored.TryGetValue(category, out var cat) && cat.TryGetValue(entry, out raw);
        }

        public static MelonPreferences_Category GetCategory(string identifier) => s_categories.FirstOrDefault(c => c.Identifier == identifier);

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category cat = GetCategory(identifier);
            if (cat == null) s_categories.Add(cat = new MelonPreferences_Category(identifier, displayName));
            return cat;
        }

        /// <summary>Writes every category's entries to the file, keeping stored ones not created this run.</summary>
        public static void Save()
        {
            if (s_path == null) return;
            foreach (MelonPreferences_Category c in s_categories)
            {
                if (!s_stored.TryGetValue(c.Identifier, out var cat)) s_stored[c.Identifier] = cat = new Dictionary<string, string>();
                foreach (MelonPreferences_Entry e in c.Entries) cat[e.Identifier] = e.Raw;
            }
            var lines = new List<string>();
            foreach (var cat in s_stored)
            {
                lines.Add("[" + cat.Key + "]");
                foreach (var e in cat.Value) lines.Add(e.Key + " = " + e.Value);
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(s_path));
            File.WriteAllLines(s_path, lines);
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }
        public string Identifier { get; }
        public string DisplayName { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            MelonPreferences_Entry<T> entry = GetEntry<T>(identifier);
            if (entry != null) return entry;
            entry = new MelonPreferences_Entry<T>(identifier, default_value, display_name, description);
            if (MelonPreferences.TryStored(Identifier, identifier, out string raw)) entry.Parse(raw);
            Entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) => Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier);
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string Raw { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value, string displayName, string description)
        {
            Identifier = identifier; DefaultValue = Value = value; DisplayName = displayName; Description = description;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }

        /// <summary>A stored value of the wrong form leaves the default in place.</summary>
        internal void Parse(string raw)
        {
            try
            {
                if (typeof(T) == typeof(string)) Value = (T)(object)raw.Trim('"');
                else if (typeof(T).IsEnum) Value = (T)Enum.Parse(typeof(T), raw.Trim('"'), true);
                else Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Strings are quoted without escaping, unlike the TOML writer MelonLoader uses, so a value
        /// that ends in a quote mark loses it when read back through Parse.
        /// </summary>
        internal override string Raw => Value is string s ? "\"" + s + "\"" : Value is bool b ? (b ? "true" : "false")
            : Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : "\"" + Value + "\"";
    }

    public static class MelonCoroutines
    {
        static readonly List<Stack<IEnumerator>> s_running = new List<Stack<IEnumerator>>();

        public static object Start(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            s_running.Add(stack);
            return routine;
        }

        public static void Stop(object routine) => s_running.RemoveAll(s => s.Contains(routine as IEnumerator));

        /// <summary>One step of each running routine; a yielded IEnumerator runs nested first.</summary>
        internal static void Step()
        {
            foreach (Stack<IEnumerator> stack in s_running.ToArray())
            {
                try
                {
                    while (stack.Count > 0)
                    {
                        IEnumerator top = stack.Peek();
                        if (!top.MoveNext()) { stack.Pop(); continue; }
                        if (top.Current is IEnumerator inner) { stack.Push(inner); continue; }
                        // Any other yielded value, Unity's WaitForSeconds included, pauses only
                        // until the next Step, whereas MelonLoader waits out a WaitForSeconds for
                        // its full time.
                        break;
                    }
                }
                catch (Exception e) { MelonLogger.Error("Coroutine: " + e); stack.Clear(); }
                if (stack.Count == 0) s_running.Remove(stack);
            }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// MelonLoader puts UserData in the game's root folder; here it follows the process's
        /// current directory at start-up.
        /// </summary>
        public static string UserDataDirectory { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
