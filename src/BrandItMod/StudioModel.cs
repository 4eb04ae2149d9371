/*
 * Builds the design desk: an embedded glTF model under a new root, with label and screen slots
 * swapped for the brand's shared materials, other colours moved to gamma space once per material,
 * and four box colliders added. Printed plays a generated sound, built once by MakeChirp and kept
 * in _chirp, at the desk nearest the local player.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using ZenroLix;

namespace BrandItMod
{
    public static class StudioModel
    {
        public static GameObject Build()
        {
            var root = new GameObject("bi_Studio");
            var model = GltfLoader.LoadEmbedded("BI_Studio.glb", root.transform);
            model.name = "Model";
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    // Label and screen slots are swapped before the gamma step, so those materials
                    // are never colour-converted here.
                    if (m.name.Contains("bi_label")) { mats[i] = Brand.LabelMat; changed = true; continue; }
                    if (m.name.Contains("bi_screen")) { mats[i] = Brand.ScreenMat; changed = true; continue; }
                    // Colours only, no textures: move each material's colours to gamma space,
                    // once per material.
                    if (!Fixed.Add(m.GetInstanceID())) continue;
                    var col = (m.color = m.color.gamma);
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
                    if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION")) m.SetColor("_EmissionColor", m.GetColor("_EmissionColor").gamma);
                }
                // Gamma edits change the material objects themselves, so the array is written back
                // only when a slot was swapped.
                if (changed) r.sharedMaterials = mats;
            }
            var t = root.transform;
            // Each box sits at its local position with its full size: the desk at 0.38, 0.76 tall,
            // spans from 0 to 0.76, and the printer at 0.84, 0.17 tall, spans about 0.755 to
            // 0.925, resting on the desk top.
            Box(t, "Desk", new Vector3(0f, 0.38f, 0f), new Vector3(1.4f, 0.76f, 0.70f));
            Box(t, "Monitor", new Vector3(-0.30f, 1.09f, 0.21f), new Vector3(0.66f, 0.42f, 0.08f));
            Box(t, "Printer", new Vector3(0.38f, 0.84f, 0.10f), new Vector3(0.24f, 0.17f, 0.28f));
            Box(t, "Things", new Vector3(0f, 0.84f, -0.05f), new Vector3(0.5f, 0.16f, 0.40f));
            return root;
        }

        public static void Box(Transform parent, string name, Vector3 c, Vector3 size)
        {
            var b = new GameObject("bi_" + name); b.transform.SetParent(parent, false);
            b.transform.localPosition = c;
            var col = b.AddComponent<BoxCollider>(); col.size = size;
        }

        // A chirp and a paper feed when the printer puts a label out.
        public static AudioClip _chirp;
        /// <summary>
        /// Instance IDs of materials already converted, kept for the session and shared by every
        /// Build.
        /// </summary>
        public static readonly HashSet<int> Fixed = new HashSet<int>();

        public static void Printed()
        {
            try
            {
                if (_chirp == null) _chirp = MakeChirp();
                var p = Player.Local;
                if (p == null) return;
                var at = p.transform.position;
                // best is a squared distance, so only desks within 3 m count; with none, the sound
                // plays at the player.
                float best = 9f;
                foreach (var pl in ZenroLix.Placement.All)
                {
                    if (pl?.Go == null || pl.Spec?.Id != BrandCore.StudioId) continue;
                    float d = (pl.Go.transform.position - p.transform.position).sqrMagnitude;
                    if (d < best) { best = d; at = pl.Go.transform.position + Vector3.up * 0.9f; }
                }
                AudioSource.PlayClipAtPoint(_chirp, at, 0.25f);
            }
            catch { }
        }

        public static AudioClip MakeChirp()
        {
            // 33075 samples at 44100 per second give 0.75 s of mono audio, where the fade window
            // reaches zero.
            int n = 33075, rate = 44100;
            var d = new float[n];
            var rnd = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // Fades in over the first 0.03 s and out over the last 0.12 s; at t = 0.69 the
                // second factor is 0.5.
                float win = Mathf.Clamp01(t / 0.03f) * Mathf.Clamp01((0.75f - t) / 0.12f);
                float tone = Mathf.Sin(1130.9734f * t) * 0.18f + Mathf.Sin(2261.9468f * t) * 0.06f;
                // Noise fills the first 12% of every other 1/90 s slot; the fixed seed makes every
                // clip the same.
                float noise = ((int)(t * 90f) % 2 == 0 && (t * 90f % 1f) < 0.12f) ? (float)(rnd.NextDouble() * 2 - 1) * 0.35f : 0f;
                d[i] = (tone + noise) * win * 0.6f;
            }
            var c = AudioClip.Create("bi_Printer", n, 1, rate, false);
            c.SetData(new Il2CppStructArray<float>(d), 0);
            c.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return c;
        }
    }
}
