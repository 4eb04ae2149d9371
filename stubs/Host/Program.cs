// The start: a console host that plays the loader's, the game's and the player's part over the
// stand-ins. As the loader it loads the mod named by [assembly: MelonInfo], hands it its logger
// and a real Harmony instance, reads and writes MelonPreferences, and calls OnInitializeMelon once,
// then OnUpdate, one coroutine step and OnGUI every frame. As the game it builds the world of a
// save on `load`, and as the player it reads one command a line from standard input (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;

namespace Host
{
    public static partial class Program
    {
        /// <summary>Seconds of game time per frame.</summary>
        public const float FrameTime = 1f / 30f;

        static MelonMod s_mod;
        static readonly Dictionary<string, Action<string[]>> s_commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
        static bool s_quit;

        public static int Main(string[] args)
        {
            if (Start(args) == null) return 1;
            string line;
            while (!s_quit && (line = Console.In.ReadLine()) != null) Exec(line);
            MelonPreferences.Save();
            return 0;
        }

        /// <summary>The loader's start, as Main makes it: the mod loaded and initialised, the main menu up; null when the mod can't be loaded.</summary>
        public static MelonMod Start(params string[] args)
        {
            string userData = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
            var options = new List<string>(args);
            for (int i = 0; i < options.Count; i++)
                if (options[i] == "--userdata" && i + 1 < options.Count) userData = Path.GetFullPath(options[i + 1]);
            Directory.CreateDirectory(userData);
            MelonEnvironment.UserDataDirectory = userData;
            MelonPreferences.Load(Path.Combine(userData, "MelonPreferences.cfg"));
            Options(options);

            s_mod = LoadMod(Path.Combine(AppContext.BaseDirectory, "BrandIt.dll"));
            if (s_mod == null) return null;
            s_mod.OnInitializeMelon();
            Register();
            Menu();
            return s_mod;
        }

        /// <summary>Runs one command line, as read from standard input.</summary>
        public static void Exec(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            Console.WriteLine("> " + line);
            string[] words = Split(line);
            if (!s_commands.TryGetValue(words[0], out var run)) { Console.WriteLine("Unknown command: " + words[0]); return; }
            try { run(words.Skip(1).ToArray()); }
            catch (Exception e) { Console.WriteLine("Command failed: " + e.Message); }
        }

        /// <summary>Words split on spaces; a "quoted part" stays one word.</summary>
        static string[] Split(string line)
        {
            var words = new List<string>();
            for (int i = 0; i < line.Length;)
            {
                if (line[i] == ' ') { i++; continue; }
                int end;
                if (line[i] == '"') { end = line.IndexOf('"', i + 1); if (end < 0) end = line.Length; words.Add(line.Substring(i + 1, end - i - 1)); i = end + 1; }
                else { end = line.IndexOf(' ', i); if (end < 0) end = line.Length; words.Add(line.Substring(i, end - i)); i = end; }
            }
            return words.ToArray();
        }

        /// <summary>The loader's part: the mod type named by MelonInfo, with its logger and Harmony instance.</summary>
        static MelonMod LoadMod(string path)
        {
            Assembly asm = Assembly.LoadFrom(path);
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) { Console.WriteLine("No MelonInfo in " + path); return null; }
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new Harmony(info.Author + "." + info.Name);
            MelonLogger.DefaultName = info.Name;
            Console.WriteLine("Loaded " + info.Name + " " + info.Version + " by " + info.Author);
            return mod;
        }

        static void On(string name, Action<string[]> run) => s_commands[name] = run;
    }
}
