/*
 * Holds shelter tests registered by key and, about five times a second, asks whether the player
 * camera is inside any of them. Only a change in that answer acts. Entering calls Hide, which
 * collects rain renderers once, disables them along with matching URP features and records exactly
 * what it turned off. Leaving calls Restore, which turns back on only those. Reset restores first
 * and then drops the shelters and the renderer cache, so the next Hide scans afresh.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using MelonLoader;

// Rain does not stop at a shelter.
//
// While the player's camera is inside any registered shelter, the renderers
// under the scene's rain controllers and any active URP renderer feature whose
// name or type mentions rain are switched off for this player's view, and
// switched back on when the camera leaves.
namespace ElleFen
{
    public static class RainCover
    {
        /// <summary>
        /// Any one test answering true counts as inside.
        /// </summary>
        public static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new Dictionary<string, Func<Vector3, bool>>();
        /// <summary>
        /// Filled by the first Hide and deduplicated. Hidden holds only the renderers Hide switched
        /// off, so Restore never enables one that was already disabled.
        /// </summary>
        public static readonly List<Renderer> Rain = new List<Renderer>();
        public static readonly List<Renderer> Hidden = new List<Renderer>();
        public static readonly List<ScriptableRendererFeature> HiddenFeatures = new List<ScriptableRendererFeature>();
        public static bool _scanned;
        /// <summary>
        /// The last answer that was acted on.
        /// </summary>
        public static bool _inside;
        /// <summary>
        /// The unscaled time before which Update does nothing.
        /// </summary>
        public static float _next;

        public static void Add(string key, Func<Vector3, bool> inside)
        {
            if (key == null || inside == null) return;
            // Registering an existing key replaces its test.
            Shelters[key] = inside;
        }

        public static void Remove(string key)
        {
            if (key != null) Shelters.Remove(key);
        }

        public static void Update()
        {
            // With no shelters left but the camera still counted as inside, Update keeps running,
            // so the next check finds no shelter and restores the rain.
            if (Shelters.Count == 0 && !_inside) return;
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps the 0.2 s throttle running while the time scale is paused: a
            // check at 3.0 s blocks further checks until 3.2 s.
            _next = Time.unscaledTime + 0.2f;
            Vector3 cam;
            try
            {
                PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
                Transform t = pc != null && pc.Camera != null ? pc.Camera.transform : (Camera.main != null ? Camera.main.transform : null);
                // Without a camera the current state stays as it is.
                if (t == null) return;
                cam = t.position;
            }
            catch { return; }
            bool inside = false;
            foreach (Func<Vector3, bool> test in Shelters.Values)
            {
                // A test that throws counts as outside for this check.
                try { if (test(cam)) { inside = true; break; } } catch { }
            }
            if (inside == _inside) return;
            _inside = inside;
            if (inside) Hide(); else Restore();
        }

        public static void Hide()
        {
            try
            {
                if (!_scanned)
                {
                    // This is set before scanning, so rain controllers that appear later are
                    // collected only after Reset clears it.
                    _scanned = true;
                    HashSet<int> seen = new HashSet<int>();
                    foreach (RainController rc in UnityEngine.Object.FindObjectsOfType<RainController>())
                    {
                        foreach (Renderer r in rc.GetComponentsInChildren<Renderer>(true))
                        {
                            if (r != null && seen.Add(r.GetInstanceID())) Rain.Add(r);
                        }
                    }
                }
                foreach (Renderer r in Rain)
                {
                    if (r == null || !r.enabled) continue;
                    r.enabled = false;
                    Hidden.Add(r);
                }
                UniversalRenderPipelineAsset asset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>();
                Il2CppReferenceArray<ScriptableRendererData> list = asset != null ? asset.m_RendererDataList : null;
                for (int i = 0; list != null && i < list.Length; i++)
                {
                    ScriptableRendererData d = list[i];
                    if (d == null || d.rendererFeatures == null) continue;
                    Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature>.Enumerator en = d.rendererFeatures.GetEnumerator();
                    while (en.MoveNext())
                    {
                        ScriptableRendererFeature f = en.Current;
                        if (f == null || !f.isActive) continue;
                        string id = f.name + " " + f.GetIl2CppType().Name;
                        // The feature's name and Il2Cpp type name are searched together, ignoring
                        // case, so a feature named HeavyRain is disabled.
                        if (id.IndexOf("rain", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        f.SetActive(false);
                        HiddenFeatures.Add(f);
                    }
                }
            }
            catch { }
        }

        public static void Restore()
        {
            foreach (Renderer r in Hidden)
            {
                if (r != null) r.enabled = true;
            }
            Hidden.Clear();
            foreach (ScriptableRendererFeature f in HiddenFeatures)
            {
                try { if (f != null) f.SetActive(true); } catch { }
            }
            HiddenFeatures.Clear();
        }

        public static void Reset()
        {
            // Restore runs first so nothing stays hidden once the state is dropped; it also
            // empties Hidden and HiddenFeatures.
            Restore();
            _inside = false;
            _scanned = false;
            Rain.Clear();
            Shelters.Clear();
        }
    }
}
