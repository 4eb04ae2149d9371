/*
 * Holds the shared state and helpers that add-ons reach through one static class. Init registers
 * OnLoaded, OnSaving and OnLeaving with the game's lifecycle events. OnLoaded fills the per-save
 * store and sets DataReady. OnSaving writes the store back, but only on the host and only after a
 * load in this session that could read the file. OnLeaving empties the store and resets the
 * helpers that Frame drives each frame. Calls for Fortify go through PrivonorLink only when
 * Linked, and each is wrapped so an exception is swallowed. Shelters and tree clearings fall back
 * on RainCover and TreeCut when Fortify is absent; the other calls just do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using S1API.Lifecycle;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace ElleFen
{
    /// <summary>
    /// The part shared by add-ons for Fortify Your Base. Everything here goes through
    /// <see cref="PrivonorLink"/> and falls back on its own when Fortify isn't there.
    /// </summary>
    public static partial class FortifyApi
    {
        /// <summary>
        /// Fallback use key. Init replaces it with the parsed preference, read once there, and
        /// UseKey prefers Fortify's key over it when linked.
        /// </summary>
        public static KeyCode _use = KeyCode.E;
        public static MelonLogger.Instance _log;
        public static string _folder;
        public static MelonPreferences_Entry<bool> _devKeys;
        /// <summary>
        /// Frame in which InGame last worked out _inGame. -1 makes sure the first read always
        /// computes it.
        /// </summary>
        public static int _inGameFrame = -1;
        /// <summary>
        /// Replaced with a new dictionary on every load and leave, so a reference kept by a caller
        /// goes stale; go through GetData and SetData instead.
        /// </summary>
        public static Dictionary<string, string> _data = new Dictionary<string, string>();
        /// <summary>
        /// Same once-per-frame cache as _inGameFrame, used by LoadingScreenUp together with
        /// _loadUp.
        /// </summary>
        public static int _loadFrame = -1;
        public static bool _loadUp;
        public static Harmony _harmony;
        /// <summary>
        /// _loaded is set by OnLoaded and cleared by OnLeaving. It gates InGame and DrawPass.
        /// </summary>
        public static bool _loaded, _inGame;
        /// <summary>
        /// Notify resolves _icon from _iconItem the first time it needs it. SetNotifyIcon clears
        /// _icon so that lookup is done again.
        /// </summary>
        public static string _iconItem;
        public static Sprite _icon;

        /// <summary>What each mod stored, once per save. Still here while that mod isn't loaded yet.</summary>
        public sealed class SaveDoc
        {
            /// <summary>
            /// Always written as 1, since OnSaving builds a new SaveDoc each time.
            /// </summary>
            public int Version { get; set; } = 1;
            /// <summary>
            /// Filled from SaveStamp.Current() when written. On load it is handed to
            /// SaveStamp.IsStale together with the file path.
            /// </summary>
            public string Created { get; set; }
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Chosen in OnLoaded. It is null when the game gives no save path, and again after
        /// OnLeaving.
        /// </summary>
        public static string _file;
        /// <summary>
        /// OnSaving needs both _readThisSession and DataReady. _patched is never reset, so
        /// Pins.Patch runs at most once per process.
        /// </summary>
        public static bool _readThisSession, _patched;
        /// <summary>
        /// Records that GameKeys itself deactivated the input. Because of it, ActivateInput only
        /// undoes a deactivation made here.
        /// </summary>
        public static bool _gameKeysOff;

        /// <summary>Fortify Your Base is in this game.</summary>
        public static bool Linked => PrivonorLink.Present;

        /// <summary>Which version that is; null when it isn't there.</summary>
        public static string LinkedVersion => PrivonorLink.Present ? Safe(PrivonorLink.Version, "?") : null;

        // ---- the game's state ----

        /// <summary>Set when the save loads, before the world has in it whatever the player owns.</summary>
        public static bool InGame
        {
            // Done at most once per frame - "is a level loaded?" never changes within one, and this
            // gets asked about every object, every frame.
            get
            {
                // Clearing _inGame before the checks means a missing LoadManager or an exception
                // leaves false for the rest of the frame.
                if (Time.frameCount == _inGameFrame) return _inGame;
                _inGameFrame = Time.frameCount; _inGame = false;
                if (!_loaded) return false;
                try
                {
                    var lm = Singleton<LoadManager>.Instance;
                    _inGame = lm != null && lm.IsGameLoaded;
                }
                catch { }
                return _inGame;
            }
        }

        /// <summary>True when you've joined someone else's game. They own the save; only they save and load it.</summary>
        public static bool IsGuest
        {
            get
            {
                // Single player counts as server, so only a client that is not also the server is
                // a guest. An exception makes the player count as host.
                try { return InstanceFinder.IsClient && !InstanceFinder.IsServer; } catch { return false; }
            }
        }

        /// <summary>You're the one whose game it is - in co-op that's the host, since the saved game is.</summary>
        public static bool IsHost => !IsGuest;

        /// <summary>The developer switch, from Mod Settings, or Fortify's.</summary>
        public static bool DevKeys => (_devKeys != null && _devKeys.Value) || (Linked && Safe(PrivonorLink.DevKeys, false));

        // ---- the data store ----

        /// <summary>
        /// True once <see cref="_data"/> is what this save stores. Until then it's a placeholder, and
        /// everything saving needs keeps off it rather than overwrite the real thing with it.
        /// </summary>
        public static bool DataReady { get; set; }
        public static event Action BeforeSave;
        public static event Action AfterLoad;
        public static event Action Unloaded;

        /// <summary>
        /// Safe falls back on _use when PrivonorLink.UseKey throws.
        /// </summary>
        public static KeyCode UseKey => Linked ? Safe(PrivonorLink.UseKey, _use) : _use;

        /// <summary>The game's own controls are turned off (you can still walk).</summary>
        public static bool GameKeysOff => _gameKeysOff;

        /// <summary>Songs Fortify has loaded - names and clips, ready to use; empty without it.</summary>
        public static IReadOnlyList<(string Name, AudioClip Clip)> YourSongs
        {
            // A null from Songs and an exception both give the shared NoSongs list. Every caller
            // then gets the same instance.
            get { try { return Linked ? (PrivonorLink.Songs() ?? NoSongs) : NoSongs; } catch { return NoSongs; } }
        }
        public static readonly List<(string, AudioClip)> NoSongs = new List<(string, AudioClip)>();

        // ---- lifecycle ----

        public static void Init(MelonMod mod, string folder, string title, params string[] keepDrawnIdPrefixes)
        {
            // Log uses _log?., so anything logged before Init is dropped silently.
            _log = mod.LoggerInstance;
            _folder = folder;
            // Appends the prefixes. Calling Init twice repeats them, which does no harm because
            // matching stops at the first prefix found.
            DrawnIds.AddRange(keepDrawnIdPrefixes);

            // The category name is the same folder name that FileFor uses for the save directory.
            var prefs = MelonPreferences.CreateCategory(folder, title);
            _devKeys = prefs.CreateEntry("DevKeys", false, "Developer keys", "Test keys (for the mod's author).");
            _use = Keys.Parse(prefs.CreateEntry("UseKey", "E", "Use key",
                "Key for using things. With Fortify Your Base installed, its own use key is used instead.").Value, KeyCode.E);

            // Without these subscriptions OnLoaded never runs and DataReady stays false. Nothing
            // is then ever saved.
            GameLifecycle.OnLoadComplete += OnLoaded;
            GameLifecycle.OnSaveStart += OnSaving;
            GameLifecycle.OnPreSceneChange += OnLeaving;
            // Stored here so that the first OnLoaded can hand it to Pins.Patch.
            _harmony = mod.HarmonyInstance;
        }

        public static void Log(string msg) => _log?.Msg(msg);

        public static void Frame()
        {
            // Must be called by the mod once per frame. Nothing shown here calls it, and DrawPass,
            // RainCover and TreeCut only advance through it.
            Ui.Capture();
            Shared.Update();
            DrawPass();
            RainCover.Update();
            TreeCut.Update();
        }

        public static void SetNotifyIcon(string itemId)
        {
            _iconItem = itemId;
            _icon = null;
        }

        public static void Notify(string title, string text)
        {
            try
            {
                var nm = Singleton<NotificationsManager>.Instance;
                if (nm == null) { Log(title + ": " + text); return; }
                if (_icon == null && !string.IsNullOrEmpty(_iconItem))
                    try { _icon = Registry.GetItem<ItemDefinition>(_iconItem)?.Icon; } catch { }
                nm.SendNotification(title, text, _icon, 6f, true);
            }
            catch (Exception e) { Log($"{title}: {text} ({e.Message})"); }
        }

        /// <summary>Tell Fortify about a job you've done, so its log gets it.</summary>
        public static void LogEvent(string kind, string place, int crew, string outcome)
        {
            // Does nothing without Fortify; there is no local log to fall back on.
            if (!Linked) return;
            try { PrivonorLink.LogEvent(kind, place, crew, outcome); } catch { }
        }

        // ---- a per-save key/value store ----

        public static string GetData(string key) => key != null && _data.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// A null key is ignored. A null value is stored as "", so GetData returns null only for a
        /// key that was never set.
        /// </summary>
        public static void SetData(string key, string value) { if (key != null) _data[key] = value ?? ""; }

        // ---- save file handling ----

        public static void OnLoaded()
        {
            _loaded = true;
            // Patching happens on the first load rather than in Init. A failure is logged and
            // never retried, because _patched is already true.
            if (!_patched) { _patched = true; try { Pins.Patch(_harmony); } catch (Exception e) { Log("Pins: " + e.Message); } }

            // Starting from an empty dictionary means a failed or stale read never leaves the
            // previous save's values in place.
            _data = new Dictionary<string, string>();
            _file = FileFor(SavePath());
            try
            {
                // Reads this mod's own file when it exists. Only when there is no such file does
                // Migrate look for older data.
                if (_file != null && File.Exists(_file))
                {
                    var doc = JsonSerializer.Deserialize<SaveDoc>(File.ReadAllText(_file));
                    // One file can outlive the game it was written for, when a new game starts in a used slot.
                    if (doc != null && SaveStamp.IsStale(_file, doc.Created))
                    {
                        Log("This is a new game in a save slot that was used before, so this mod starts fresh here (the old game's data was set aside).");
                        SaveStamp.Retire(_file);
                        doc = null;
                    }
                    // A null document, or one without Data, keeps the empty store.
                    if (doc?.Data != null) _data = doc.Data;
                }
                else if (_file != null) Migrate();
                _readThisSession = true;
            }
            catch (Exception e) { Log("Couldn't read the save (" + e.Message + "); starting fresh."); }
            // DataReady is set even after a failed read, so the session runs on the empty store;
            // _readThisSession is not, so no save this session writes that store over the file.
            DataReady = true;
            Log(Linked ? "Linked up with Fortify Your Base " + LinkedVersion + "." : "Running on its own.");
            try
            {
                // Runs after DataReady is true, so handlers can read and write the store. An
                // exception in one handler stops the handlers after it.
                AfterLoad?.Invoke();
            }
            catch (Exception e) { Log("Load: " + e.Message); }
        }

        /// <summary>
        /// What each mod used to keep in Fortify's save file. Read-only: this mod's own
        /// file is what's written from now on, and the next good save finishes the job.
        /// </summary>
        public static void Migrate()
        {
            try
            {
                // Uses the same file name under HoldTheFort/Saves, which works because the name
                // depends only on the save path.
                string legacy = Path.Combine(MelonEnvironment.UserDataDirectory, "HoldTheFort", "Saves", Path.GetFileName(_file));
                if (!File.Exists(legacy) || SaveStamp.IsStale(legacy, null)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(legacy));
                // Anything but a root object holding an "Addons" object leaves the store
                // untouched.
                if (!doc.RootElement.TryGetProperty("Addons", out var addons) || addons.ValueKind != JsonValueKind.Object) return;
                int n = 0;
                foreach (var p in addons.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) { _data[p.Name] = p.Value.GetString(); n++; }
                if (n > 0) Log("Picked up this save's progress from Fortify Your Base's save file.");
            }
            catch (Exception e) { Log("Couldn't read Fortify Your Base's save file (" + e.Message + ")."); }
        }

        /// <summary>
        /// Only on the host (a joining player's machine doesn't own this game) and only once
        /// <see cref="DataReady"/> - a save firing during the menus would cost this one its progress.
        /// </summary>
        public static void OnSaving()
        {
            // A guest never writes, and neither does a session that has not loaded yet or whose
            // load couldn't read the file. Writing then would replace the real file with an empty
            // store.
            if (!DataReady || !_readThisSession || IsGuest) return;
            // BeforeSave runs first so handlers can put their latest values into the store. If a
            // handler throws, the error is logged and the save still goes ahead.
            try { BeforeSave?.Invoke(); } catch (Exception e) { Log("Save: " + e.Message); }
            // Normally _file is already set by OnLoaded; recomputing it covers the case where it
            // is still null.
            string file = _file ?? FileFor(SavePath());
            if (file == null) return;
            try
            {
                // The live store itself is serialized, together with a fresh stamp.
                var doc = new SaveDoc { Created = SaveStamp.Current(), Data = _data };
                // The data goes to a .tmp file first. If that write fails, the existing save file
                // is left as it was.
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
            catch (Exception e) { Log("Couldn't save: " + e.Message); }
        }

        public static void OnLeaving()
        {
            // Unloaded fires only for a session whose data was ready. Exceptions thrown by its
            // handlers are swallowed.
            if (DataReady) { try { Unloaded?.Invoke(); } catch { } }
            // DataReady is cleared first, so a save during the scene change finds the guard closed
            // before the store is emptied.
            DataReady = false;
            _loaded = false;
            _readThisSession = false;
            _file = null;
            _data = new Dictionary<string, string>();
            Shared.Reset();
            Pins.Reset();
            // The native pointers of NPCs are only tracked per scene, so they are dropped here and
            // matched again after the next load.
            Drawn.Clear();
            RainCover.Reset();
            TreeCut.Reset();
        }

        public static string SavePath()
        {
            // ActiveSaveInfo.SavePath is preferred and LoadedGameFolderPath is the fallback. Any
            // exception leaves the result null.
            var lm = Singleton<LoadManager>.Instance;
            string p = null;
            try { p = lm?.ActiveSaveInfo?.SavePath; } catch { }
            if (string.IsNullOrEmpty(p)) try { p = lm?.LoadedGameFolderPath; } catch { }
            return p;
        }

        /// <summary>The per-save file for a given game folder.</summary>
        public static string FileFor(string savePath)
        {
            // A blank path gives null, and both load and save then skip file work.
            if (string.IsNullOrWhiteSpace(savePath)) return null;
            // Trailing separators are trimmed, so "Slot1/" and "Slot1" map to the same file.
            string norm = savePath.TrimEnd('/', '\\');
            var sb = new StringBuilder();
            // Readable part of the name: the last folder, with every character other than a
            // letter, digit, '_' or '-' turned into '_'. For example "Save Game 1" becomes
            // "Save_Game_1".
            foreach (char c in Path.GetFileName(norm)) sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            uint hash = 2166136261; // FNV-1a of the full path, so saves with the same folder name still get a distinct file
            // The hash is taken over a lowercased path with forward slashes, so differences in
            // case or separator give the same hash.
            foreach (char c in norm.ToLowerInvariant().Replace('\\', '/')) { unchecked { hash ^= c; hash *= 16777619; } }
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, _folder ?? "FortifyAddon", "Saves");
            // Creates the Saves directory as a side effect of every call, even when the caller
            // only wants the name.
            Directory.CreateDirectory(dir);
            // The name is the readable part, an underscore, eight zero-padded lowercase hex digits
            // and ".json".
            return Path.Combine(dir, $"{sb}_{hash:x8}.json");
        }

        // ---- keys and text ----

        public static bool KeyDown(KeyCode k) => Keys.Down(k);
        public static bool KeyHeld(KeyCode k) => Keys.Held(k);

        /// <summary>While this is true, Keys.* read as nothing, and the game isn't given your keys either.</summary>
        public static void Typing(bool on)
        {
            // The flag is set in three places: this mod's Keys, the game's GameInput, and Fortify
            // when linked.
            Keys.Suppressed = on;
            try { GameInput.IsTyping = on; } catch { }
            if (Linked) try { PrivonorLink.Suppress(on); } catch { }
        }

        /// <summary>Turns the game's own controls off (and on again) while a menu is up; you can still walk.</summary>
        public static void GameKeys(bool on)
        {
            try
            {
                var pi = Singleton<GameInput>.Instance?.PlayerInput;
                // With no PlayerInput nothing is deactivated. Turning keys on only clears the
                // flag, so it can't stay stuck on.
                if (pi == null) { if (on) _gameKeysOff = false; return; }
                if (!on)
                {
                    // Repeated off calls don't stack, and one on call restores the input.
                    if (!_gameKeysOff) { pi.DeactivateInput(); _gameKeysOff = true; }
                }
                else if (_gameKeysOff)
                {
                    pi.ActivateInput(); _gameKeysOff = false;
                }
            }
            catch { if (on) _gameKeysOff = false; }
        }

        // ---- scenery ----

        public static Shader _lit;

        public static Shader LitShader()
        {
            // Found once and then cached. The order tried is URP Lit, then Simple Lit, then any
            // loaded material whose shader name contains "Lit", then Standard.
            if (_lit != null) return _lit;
            _lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            if (_lit == null)
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && m.shader != null && m.shader.name.Contains("Lit")) { _lit = m.shader; break; }
            if (_lit == null) _lit = Shader.Find("Standard");
            return _lit;
        }

        /// <summary>
        /// A material built once from the game's own lit shader, so everything this mod adds catches
        /// the same light; cached by key.
        /// </summary>
        public static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

        public static Material MakeMat(string key, Color color, float metallic, float smoothness, Color? emission)
        {
            // The key alone decides what is returned: a later call with the same key but another
            // colour gets the first material. A destroyed material compares equal to null and is
            // rebuilt.
            if (Mats.TryGetValue(key, out var have) && have != null) return have;
            var m = new Material(LitShader()) { name = "FYBA_" + key };
            m.color = color;
            // Sets both URP and Standard property names, but only those the chosen shader has.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (emission.HasValue)
            {
                // Turning on the keyword is needed before the emission colour shows;
                // RealtimeEmissive lets it feed realtime lighting.
                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission.Value);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            // DontSave keeps the cached materials out of scene saving.
            m.hideFlags = HideFlags.DontSave;
            Mats[key] = m;
            return m;
        }

        public static Material Mat(string key, Color c, float metallic = 0f, float smoothness = 0.3f) =>
            MakeMat(key, c, metallic, smoothness, null);

        /// <summary>A material that gives off its own light.</summary>
        public static Material Emissive(string key, Color c, Color emission, float smoothness = 0.4f) =>
            MakeMat(key, c, 0f, smoothness, emission);

        /// <summary>The glow over a bulb.</summary>
        public static Material Glow(string key, Color c) => MakeMat(key, c, 0f, 0.5f, c * 2.5f);

        /// <summary>
        /// The bit that gets built: a primitive placed under a parent, with its collider removed
        /// unless one is asked for.
        /// </summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material m,
            Vector3? euler = null, bool collider = false, string name = null)
        {
            var g = GameObject.CreatePrimitive(type);
            // DestroyImmediate removes the collider within this same call, so it never takes part
            // in physics.
            if (!collider) UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
            // Passing false makes pos, euler and scale local to the parent.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = Quaternion.Euler(euler ?? Vector3.zero);
            g.transform.localScale = scale;
            // sharedMaterial assigns the cached material without making an instance for each part.
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
            if (name != null) g.name = name;
            return g;
        }

        // ---- screen text and panels ----

        public static void UiFill(Rect r, Color c) => Ui.Fill(r, c);

        public static void UiFrame(Rect r, Color c, float t = 2f) => Ui.Frame(r, c, t);

        public static void UiText(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true) => Ui.Text(r, s, size, c, a, bold, true);

        public static bool UiButton(Rect r, string label, bool enabled = true, bool selected = false, int size = 17) => Ui.Button(r, label, enabled, selected, size);

        public static void OpenMenu(string name)
        {
            try
            {
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                // The name is registered with the camera here; CloseMenu must be given the same
                // name to remove it.
                if (cam != null) { cam.AddActiveUIElement(name); cam.SetCanLook(false); }
            }
            catch { }
            try
            {
                var move = PlayerSingleton<PlayerMovement>.Instance;
                if (move != null) move.CanMove = false;
            }
            catch { }
            // Frees the cursor. This also makes Hint hide itself while the menu is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        public static void CloseMenu(string name)
        {
            try
            {
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null) { cam.RemoveActiveUIElement(name); cam.SetCanLook(true); }
            }
            catch { }
            try
            {
                var move = PlayerSingleton<PlayerMovement>.Instance;
                if (move != null) move.CanMove = true;
            }
            catch { }
            // Always locks the cursor again, even if another menu that used OpenMenu is still
            // open.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // ---- prompts ----

        /// <summary>
        /// Shown in the lower middle of the screen, on one line per "\n" it holds (up to four lines).
        /// Several hints in one frame stack one above the other.
        /// </summary>
        public static void Hint(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Hints are hidden while the cursor is free and unlocked, or while the loading screen
            // is up.
            if ((Cursor.visible && Cursor.lockState != CursorLockMode.Locked) || LoadingScreenUp()) return;
            float w = Screen.width, h = Screen.height;
            // Scale against 1080 lines, clamped: 1080p gives 1, 720p gives 0.667 raised to 0.85,
            // and 2160p gives 2.
            float s = Mathf.Clamp(h / 1080f, 0.85f, 2f);
            // Font size is 18 at 1080p and 15 at 720p, since 18 × 0.85 = 15.3.
            int size = Mathf.RoundToInt(18 * s);
            // On a 1920×1080 screen the width is min(1880, 920) = 920.
            float width = Mathf.Min(w - 40, 920 * s);
            float pad = 14 * s;
            // Estimates wrapped lines by taking each character as 0.56 of the font size wide. At
            // 1080p, 100 characters give 100 × 18 × 0.56 = 1008 over 920 − 28 = 892, which is 1.13
            // and rounds up to 2 lines.
            int lines = Mathf.Clamp(Mathf.CeilToInt(text.Length * size * 0.56f / (width - pad * 2)), 1, 4);
            // Each '\n' adds one more line on top of the wrap estimate, with 4 as the limit.
            for (int i = 0; i < text.Length; i++) if (text[i] == '\n') lines = Mathf.Min(4, lines + 1);
            // Two lines at 1080p give 2 × 18 × 1.4 + 12 = 62.4 pixels.
            float height = lines * size * 1.4f + 12 * s;
            // The box is centred and sits at 72% of the screen height, raised by what HintStack
            // returns. HintStack is given the height plus a scaled 6-pixel gap.
            var r = new Rect((w - width) / 2, h * 0.72f - HintStack(height + 6 * s), width, height);
            Ui.Fill(r, new Color(0, 0, 0, 0.66f));
            Ui.Text(new Rect(r.x + pad, r.y, r.width - pad * 2, r.height), text, size, Color.white, TextAnchor.MiddleCenter, true, true);
        }

        public static int _hintFrame = -1;
        public static float _hintUsed;

        /// <summary>
        /// How far above the first hint of this frame the next one sits: 0 for the first, then the
        /// heights of the ones after it added up, so each stands above the one before.
        /// </summary>
        public static float HintStack(float height)
        {
            if (_hintFrame != Time.frameCount) { _hintFrame = Time.frameCount; _hintUsed = 0f; return 0f; }
            _hintUsed += height;
            return _hintUsed;
        }

        public static bool LoadingScreenUp()
        {
            // Checked at most once per frame, the same way as InGame. An exception counts as no
            // loading screen.
            if (_loadFrame == Time.frameCount) return _loadUp;
            _loadFrame = Time.frameCount;
            try { var l = Singleton<LoadingScreen>.Instance; _loadUp = l != null && l.IsOpen; }
            catch { _loadUp = false; }
            return _loadUp;
        }

        // ---- host <-> guest ----

        public static void ShareState(string key, string value) => Shared.Set(key, value);
        public static string SharedState(string key) => Shared.Get(key);
        public static void SendRequest(string key, string value) => Shared.Request(key, value);
        /// <summary>
        /// Listen is called on every take, before Take.
        /// </summary>
        public static List<string> TakeRequests(string key) { Shared.Listen(key); return Shared.Take(key); }

        // ---- extras that sit on an NPC ----

        public static void Pin(GameObject npc, bool on)
        {
            try
            {
                // A null object, or one without an NPC component, is ignored.
                var n = npc != null ? npc.GetComponent<NPC>() : null;
                if (n != null) Pins.Set(n, on);
            }
            catch { }
        }

        // NPCs whose ID starts with one of these prefixes are kept drawn from further away;
        // everyone else is left as the game set them.
        public static readonly List<string> DrawnIds = new List<string>();
        /// <summary>
        /// Native pointers of NPCs already matched. The prefix check then runs only once per NPC
        /// per scene.
        /// </summary>
        public static readonly HashSet<IntPtr> Drawn = new HashSet<IntPtr>();
        /// <summary>
        /// Unscaled time before which DrawPass does nothing.
        /// </summary>
        public static float _nextDraw;

        /// <summary>Raises an NPC's culling and visibility range to at least 130 metres.</summary>
        public static void KeepDrawn(NPC n)
        {
            if (n == null) return;
            try
            {
                var av = n.Avatar;
                if (av == null) return;
                // Ranges are only ever raised, never lowered, so a larger range set by the game
                // stays.
                if (av._cullingRange < 130f) av._cullingRange = 130f;
                if (av._visibilityRangeSqr < 16900f) av._visibilityRangeSqr = 16900f;  // 130m visibility
            }
            catch { }
        }

        public static void DrawPass()
        {
            // Runs at most every 2 seconds of unscaled time, so pausing doesn't stop it. It runs
            // only after a load and once prefixes have been registered.
            if (DrawnIds.Count == 0 || Time.unscaledTime < _nextDraw || !_loaded) return;
            _nextDraw = Time.unscaledTime + 2f;
            try
            {
                var all = NPCManager.NPCRegistry;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    var n = all[i];
                    if (n == null) continue;
                    bool ours = Drawn.Contains(n.Pointer);
                    if (!ours)
                    {
                        string id = n.ID ?? "";
                        foreach (var prefix in DrawnIds)
                            if (id.StartsWith(prefix, StringComparison.Ordinal)) { ours = true; break; }
                        if (!ours) continue;
                        Drawn.Add(n.Pointer);
                    }
                    // Matched NPCs are raised again on every pass, so a range lowered later is put
                    // back within about 2 seconds.
                    KeepDrawn(n);
                }
            }
            catch { }
        }

        // ---- building on Fortify's ground ----

        /// <summary>Reserves an area with Fortify, when it's there.</summary>
        public static void ReserveArea(string key, Vector3 centre, float radius, float lot = 0f)
        {
            // There is no local fallback for reservations or build areas; without Fortify these
            // calls do nothing.
            if (!Linked) return;
            try { PrivonorLink.ReserveArea(key, centre, radius, lot); } catch { }
        }
        /// <summary>Where a build is allowed to stand; see <see cref="PrivonorLink.AddBuildArea"/>.</summary>
        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform gridFrame = null)
        {
            if (!Linked) return;
            try { PrivonorLink.AddBuildArea(key, inside, gridFrame); } catch { }
        }
        public static void RemoveBuildArea(string key)
        {
            if (!Linked) return;
            try { PrivonorLink.RemoveBuildArea(key); } catch { }
        }

        /// <summary>
        /// Where this mod's roof keeps the rain off; see <see cref="PrivonorLink.AddShelter"/>.
        /// Kept here too when Fortify isn't there.
        /// </summary>
        public static void AddShelter(string key, Func<Vector3, bool> inside)
        {
            // Linked is checked on each call. An area added while linked is removed through
            // Fortify only if Fortify is still linked when RemoveShelter runs.
            if (Linked) { try { PrivonorLink.AddShelter(key, inside); } catch { } }
            else RainCover.Add(key, inside);
        }
        public static void RemoveShelter(string key)
        {
            if (Linked) { try { PrivonorLink.RemoveShelter(key); } catch { } }
            else RainCover.Remove(key);
        }

        /// <summary>Where trees are to be cut down; see <see cref="PrivonorLink.AddTreeClearing"/>. Kept here too when Fortify isn't there.</summary>
        public static void AddTreeClearing(string key, Vector3 centre, float radius)
        {
            // Same routing as shelters: TreeCut keeps the clearing when Fortify is absent.
            if (Linked) { try { PrivonorLink.AddTreeClearing(key, centre, radius); } catch { } }
            else TreeCut.Add(key, centre, radius);
        }
        public static void RemoveTreeClearing(string key)
        {
            if (Linked) { try { PrivonorLink.RemoveTreeClearing(key); } catch { } }
            else TreeCut.Remove(key);
        }

        /// <summary>Stand the Food Truck on a spot; see <see cref="PrivonorLink.ParkFoodTruck"/>. False when Fortify isn't there.</summary>
        public static bool ParkFoodTruck(string key, Vector3 pos, float yaw)
        {
            // An exception gives false, the same as having no Fortify.
            if (Linked) { try { return PrivonorLink.ParkFoodTruck(key, pos, yaw); } catch { } }
            return false;
        }
        public static void ReleaseFoodTruck(string key)
        {
            if (Linked) { try { PrivonorLink.ReleaseFoodTruck(key); } catch { } }
        }
        public static bool FoodTruckParkedBy(string key)
        {
            if (Linked) { try { return PrivonorLink.FoodTruckParkedBy(key); } catch { } }
            return false;
        }

        /// <summary>See anything anywhere (the dev key, see <see cref="PrivonorLink.DevView"/>).</summary>
        public static void DevView(Vector3 from, Vector3 at)
        {
            // Without Fortify there is no dev view, and both calls do nothing.
            if (Linked) { try { PrivonorLink.DevView(from, at); } catch { } }
        }
        public static void DevViewEnd()
        {
            if (Linked) { try { PrivonorLink.DevViewEnd(); } catch { } }
        }

        public static T Safe<T>(Func<T> f, T fallback)
        {
            // Every exception gives the fallback, including one thrown from inside f.
            try { return f(); } catch { return fallback; }
        }
    }
}
