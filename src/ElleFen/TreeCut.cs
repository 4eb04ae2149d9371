using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace ElleFen;

/// <summary>
/// Clears the trees off a lot. The instanced trees are hidden by zeroing the alpha of their
/// entries in the position textures over each clearing, and the trunk objects standing inside
/// are switched off. Both come back when the clearing goes.
/// </summary>
internal static class TreeCut
{
    /// <summary>
    /// One clearing per key; adding under a key already present moves or resizes that clearing
    /// instead of adding a second.
    /// </summary>
    private static readonly Dictionary<string, (Vector3 Centre, float Radius)> Clearings = new();
    /// <summary>
    /// Keyed by texture instance id. Original is the data as first seen, before any alpha was
    /// zeroed, and Count is how many instances that data can hold.
    /// </summary>
    private static readonly Dictionary<int, (Texture2D Tex, byte[] Original, int Count)> Textures = new();
    private static readonly List<GameObject> Trunks = new();
    /// <summary>
    /// Changes only set this flag, so the textures are rewritten at most once per Update, however
    /// many clearings changed.
    /// </summary>
    private static bool _dirty;

    public static void Add(string key, Vector3 centre, float radius)
    {
        // A null key is ignored, since it can't be a dictionary key.
        if (key == null) return;
        Clearings[key] = (centre, radius);
        _dirty = true;
    }

    public static void Remove(string key)
    {
        // Removing an unknown key leaves nothing to redo.
        if (key != null && Clearings.Remove(key)) _dirty = true;
    }

    public static void Update()
    {
        if (!_dirty) return;
        // Cleared before Apply, so a pass that throws is not retried every frame but only after
        // the next Add or Remove.
        _dirty = false;
        Apply();
    }

    /// <summary>
    /// Distance on the ground plane only, so height never matters. The edge is exclusive: with
    /// radius 10 and pad 2.5, a point 12 away is cleared and one 12.5 away is not.
    /// </summary>
    private static bool Cleared(float x, float z, float pad)
    {
        foreach (var c in Clearings.Values)
        {
            float dx = x - c.Centre.x, dz = z - c.Centre.z;
            float r = c.Radius + pad;
            if (dx * dx + dz * dz < r * r) return true;
        }
        return false;
    }

    private static void Apply()
    {
        int thinned = 0, removed = 0;
        try
        {
            // Picks up tree textures not seen yet. Ones already captured keep their first copy.
            Find();
            // The position textures: one RGBA float per instance, x in red and z in blue.
            // Zeroing the alpha over the clearing hides that instance; each pass starts again
            // from the original data, so a removed clearing grows back.
            foreach (var kv in Textures)
            {
                var (tex, original, count) = kv.Value;
                if (tex == null) continue;
                // Each instance is 16 bytes, four floats, so px holds a quarter as many elements
                // as there are bytes.
                var px = new float[original.Length / 4];
                Buffer.BlockCopy(original, 0, px, 0, original.Length);
                for (int i = 0; i < count; i++)
                {
                    int o = i * 4;
                    // An instance already hidden in the original data stays hidden and is not
                    // counted.
                    if (px[o + 3] <= 0f) continue;
                    if (!Cleared(px[o], px[o + 2], 2.5f)) continue;
                    px[o + 3] = 0f;
                    thinned++;
                }
                var bytes = new byte[original.Length];
                Buffer.BlockCopy(px, 0, bytes, 0, bytes.Length);
                // Every texture is rewritten even with no clearings left, which is how the last
                // clearing removed grows its trees back.
                tex.LoadRawTextureData(new Il2CppStructArray<byte>(bytes));
                // No mipmaps, and the CPU copy is kept so the texture can be loaded again by later
                // passes and by Reset.
                tex.Apply(false, false);
            }
            // The trunks hidden last time come back first.
            foreach (var go in Trunks)
                if (go != null) go.SetActive(true);
            Trunks.Clear();
            // Then the ones standing inside a clearing are switched off.
            if (Clearings.Count > 0)
            {
                foreach (var rustle in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
                {
                    // Trunks are found through their rustle sound. Only objects whose name begins
                    // with "Tree", in any case, are considered.
                    if (rustle == null || !rustle.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                    Vector3 p = rustle.transform.position;
                    if (!Cleared(p.x, p.z, 2.5f)) continue;
                    rustle.gameObject.SetActive(false);
                    Trunks.Add(rustle.gameObject);
                    removed++;
                }
            }
        }
        catch (Exception ex)
        {
            FortifyApi.Log("Trees: couldn't clear the lot (" + ex.Message + ").");
            return;
        }
        // With no clearings left, a pass only restores, so there is nothing to report.
        if (Clearings.Count > 0)
            FortifyApi.Log($"Trees: {thinned} tree(s) cleared off the lot ({removed} trunk(s)).");
    }

    private static void Find()
    {
        // The instancing manager's backed objects; the trees are the ones whose id names them.
        var trees = new List<InstanceObjectData>();
        // If the manager can't be read, the textures captured earlier are still processed.
        try
        {
            var im = UnityEngine.Object.FindObjectOfType<InstancingManager>();
            var backed = im != null ? im.BackedInstanceObjects : null;
            for (int i = 0; backed != null && i < backed.Count; i++)
                if (backed[i] != null) trees.Add(backed[i]);
        }
        catch { }
        foreach (var d in trees)
        {
            try
            {
                // A null id counts as empty. Any id containing "tree", in any case, qualifies.
                if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var tex = d.PositionData;
                // Only readable RGBAFloat data has the layout Apply expects; anything else is left
                // alone.
                if (tex == null || !tex.isReadable || tex.format != TextureFormat.RGBAFloat) continue;
                int key = tex.GetInstanceID();
                // First capture wins. Recapturing would store a texture whose alpha has already
                // been zeroed.
                if (Textures.ContainsKey(key)) continue;
                var raw = tex.GetRawTextureData();
                var bytes = new byte[raw.Length];
                // Copied out of the native array into managed memory so it outlives this call.
                for (int i = 0; i < bytes.Length; i++) bytes[i] = raw[i];
                // Clamped so that an InstanceCount larger than the data can't index past the end.
                // For example, 160 bytes allow at most 10 instances.
                Textures[key] = (tex, bytes, Math.Min(d.InstanceCount, bytes.Length / 16));
            }
            catch { }
        }
    }

    /// <summary>
    /// Puts every texture and trunk back and forgets all state. The next pass captures the textures
    /// afresh.
    /// </summary>
    public static void Reset()
    {
        try
        {
            foreach (var kv in Textures)
            {
                var (tex, original, count) = kv.Value;
                if (tex == null) continue;
                tex.LoadRawTextureData(new Il2CppStructArray<byte>(original));
                tex.Apply(false, false);
            }
        }
        catch { }
        foreach (var go in Trunks)
            if (go != null) go.SetActive(true);
        Trunks.Clear();
        Textures.Clear();
        Clearings.Clear();
        _dirty = false;
    }
}
