/*
 * Builds furniture and fixture models from Unity primitives, placed under a hidden, inactive
 * template host that survives scene loads. Materials are created once per key and then reused. A
 * caller makes a root with NewRoot and adds parts with Box, Rod or Prim. It may then merge the
 * parts per material with Combine and add MeshColliders by name prefix, NavMesh obstacles, point
 * lights and 3D audio sources. The shader lookup and the material cache are static and shared, so
 * a palette material is the same instance in every model that uses it.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ZenroLix;

/// <summary>
/// Shared procedural-model builders — pieces are assembled from primitives.
/// Materials are cached, emissive where requested.
/// </summary>
public static class Models
{
    public static GameObject _root;
    public static Shader _litShader;
    /// <summary>
    /// Keyed by name only, so a later Mat call with a known key returns the cached material and
    /// ignores its colour, metallic, smoothness and emission arguments.
    /// </summary>
    public static readonly Dictionary<string, Material> Mats = new();

    /// <summary>Hidden, persistent host for template objects.</summary>
    public static Transform Root
    {
        get
        {
            // Unity's null check is also true for a destroyed object, so a destroyed host is
            // recreated the next time Root is read.
            if (_root == null)
            {
                _root = new GameObject(Kit.Prefix + "Templates");
                // Keeping the host inactive makes every child inactive in the hierarchy, so
                // templates built under it do not render or run.
                _root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            return _root.transform;
        }
    }

    // ---- palette ---------------------------------------------------------
    public static Material Concrete => Mat("concrete", new Color(0.58f, 0.58f, 0.56f), 0f, 0.12f);
    public static Material Mortar => Mat("mortar", new Color(0.42f, 0.42f, 0.41f), 0f, 0.05f);
    public static Material SteelDark => Mat("steel_dark", new Color(0.20f, 0.21f, 0.23f), 0.8f, 0.45f);
    public static Material SteelLight => Mat("steel_light", new Color(0.55f, 0.57f, 0.60f), 0.85f, 0.55f);
    public static Material Housing => Mat("housing", new Color(0.86f, 0.86f, 0.84f), 0.1f, 0.5f);
    public static Material BlackPlastic => Mat("black", new Color(0.05f, 0.05f, 0.06f), 0.2f, 0.6f);
    /// <summary>
    /// Emission components above 1 are HDR intensities, so the LED and the lens glow brighter than
    /// their base colour.
    /// </summary>
    public static Material LedRed => Mat("led_red", new Color(1f, 0.1f, 0.1f), 0f, 0.8f, new Color(4f, 0.2f, 0.2f));
    public static Material LensWarm => Mat("lens_warm", new Color(1f, 0.96f, 0.85f), 0f, 0.9f, new Color(3f, 2.8f, 2.3f));
    public static Material Chain => Mat("chain", new Color(0.52f, 0.54f, 0.57f), 0.7f, 0.4f);
    public static Material Burlap => Mat("burlap", new Color(0.62f, 0.55f, 0.4f), 0f, 0.05f);
    public static Material Hazard => Mat("hazard", new Color(0.95f, 0.75f, 0.1f), 0f, 0.3f);

    /// <summary>URP Lit with fallbacks — cached so repeated Mat()
    /// calls don't hit Shader.Find again.</summary>
    public static Shader Lit() => LitShader();

    /// <summary>Solid-colour 64px sprite for item icons (no textures on Lit mats).</summary>
    public static Sprite FallbackIcon(Color color)
    {
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var clear = new Color(0, 0, 0, 0);
        for (var y = 0; y < 64; y++)
        for (var x = 0; x < 64; x++)
        {
            // The inside square runs from 7 to 56 on both axes, 50 px, which leaves a 7 px
            // transparent margin. The border is its outer 4 px (7 to 10 and 53 to 56), drawn at
            // 55% of the colour. Colour multiplication also scales alpha, so an opaque colour
            // gives a border with alpha 0.55.
            var inside = x > 6 && x < 57 && y > 6 && y < 57;
            var border = inside && (x < 11 || x > 52 || y < 11 || y > 52);
            tex.SetPixel(x, y, !inside ? clear : border ? color * 0.55f : color);
        }
        // Apply uploads the SetPixel writes; until then the GPU copy does not hold them.
        tex.Apply();
        // HideAndDontSave also stops Resources.UnloadUnusedAssets from freeing the texture and
        // sprite while no scene object references them.
        tex.hideFlags = HideFlags.HideAndDontSave;
        var s = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        s.hideFlags = HideFlags.HideAndDontSave;
        return s;
    }

    public static Shader LitShader()
    {
        // The lookup tries URP Lit, then URP Simple Lit, then the shader of any loaded material
        // whose name contains "Lit", then Standard. The first hit is cached. If every step fails,
        // the field stays null and the whole search runs again on the next call.
        if (_litShader != null) return _litShader;
        _litShader = Shader.Find("Universal Render Pipeline/Lit");
        if (_litShader == null) _litShader = Shader.Find("Universal Render Pipeline/Simple Lit");
        if (_litShader == null)
        {
            // Reuse the shader of any loaded material whose shader name contains "Lit".
            foreach (var m in UnityEngine.Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.shader != null && m.shader.name.Contains("Lit"))
                {
                    _litShader = m.shader;
                    break;
                }
        }
        if (_litShader == null) _litShader = Shader.Find("Standard");
        return _litShader;
    }

    public static Material Mat(string key, Color color, float metallic = 0f, float smoothness = 0.3f, Color? emission = null)
    {
        // A cached material that was destroyed fails the null check, so it is rebuilt and
        // overwrites the stale entry.
        if (Mats.TryGetValue(key, out var m) && m != null) return m;
        m = new Material(LitShader());
        m.name = Kit.Prefix + key;
        m.color = color;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        // _Smoothness is the URP property and _Glossiness the Standard one, so the value reaches
        // whichever shader was found.
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        if (emission.HasValue)
        {
            // The _EMISSION keyword turns emission on in the shader. RealtimeEmissive lets the
            // glow feed realtime global illumination.
            m.EnableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission.Value);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
        m.hideFlags = HideFlags.HideAndDontSave;
        Mats[key] = m;
        return m;
    }

    // ---- geometry --------------------------------------------------------
    public static GameObject NewRoot(string name)
    {
        var go = new GameObject(name);
        // Parenting with worldPositionStays false keeps the new object at its parent's local
        // origin, and it is inactive in the hierarchy like every template.
        go.transform.SetParent(Root, false);
        return go;
    }

    public static GameObject Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat, Vector3? euler = null, bool keepCollider = false)
    {
        // Primitives ship with a built-in collider — remove it unless the
        // caller asks to keep it.
        var go = GameObject.CreatePrimitive(type);
        // The object is parented before its local values are set, so pos, euler and scale are all
        // relative to the parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = euler.HasValue ? Quaternion.Euler(euler.Value) : Quaternion.identity;
        go.transform.localScale = scale;
        var mr = go.GetComponent<MeshRenderer>();
        if (mr != null) mr.sharedMaterial = mat;
        if (!keepCollider)
        {
            var col = go.GetComponent<Collider>();
            // DestroyImmediate removes the collider at once rather than at the end of the frame,
            // so a GetComponent<Collider> call made right after creation finds nothing.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
        }
        return go;
    }

    public static GameObject Box(Transform p, Vector3 pos, Vector3 size, Material m, Vector3? euler = null)
        => Prim(PrimitiveType.Cube, p, pos, size, m, euler);

    /// <summary>
    /// Unity's cylinder primitive is 1 unit across and 2 units tall, so the scale doubles the
    /// radius and halves the height. For example, radius 0.05 and height 1 give a scale of (0.1,
    /// 0.5, 0.1).
    /// </summary>
    public static GameObject Rod(Transform p, Vector3 pos, float radius, float height, Material m, Vector3? euler = null)
        => Prim(PrimitiveType.Cylinder, p, pos, new Vector3(radius * 2, height * 0.5f, radius * 2), m, euler);

    /// <summary>Adds a box collider with the given centre and size.</summary>
    public static void AddBoxCollider(GameObject go, Vector3 center, Vector3 size)
    {
        var bc = go.AddComponent<BoxCollider>();
        bc.center = center;
        bc.size = size;
    }

    /// <summary>Solid fixture — carves walkable NavMesh space.</summary>
    public static void NavBlock(GameObject go, Vector3 center, Vector3 size) => AddNavObstacle(go, center, size);

    public static void AddNavObstacle(GameObject go, Vector3 center, Vector3 size)
    {
        try
        {
            // Any exception in this block is swallowed, which leaves the object without an
            // obstacle.
            var nav = go.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            nav.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
            nav.center = center;
            nav.size = size;
            // Carving cuts the box out of the NavMesh, so agents route around it instead of only
            // steering away locally.
            nav.carving = true;
        }
        catch { }
    }

    // ---- static-mesh combining + wall colliders --------------------------

    /// <summary>
    /// Merges child MeshFilters under <paramref name="root"/> into one mesh per
    /// material. Leaves everything untouched if any mesh is not readable.
    /// </summary>
    public static void Combine(Transform root)
    {
        var groups = new Dictionary<int, List<MeshFilter>>();
        var mats = new Dictionary<int, Material>();
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            // The root's own filter and filters without a mesh are skipped.
            if (mf.transform == root || mf.sharedMesh == null) continue;
            // The scan ends before any object is changed, because CombineMeshes needs vertex data
            // readable from the CPU.
            if (!mf.sharedMesh.isReadable) return; // bail — leave geometry as-is
            var mr = mf.GetComponent<MeshRenderer>();
            if (mr == null || mr.sharedMaterial == null) continue;
            // Grouping is by material instance, so two different materials that share a name stay
            // in separate groups.
            var id = mr.sharedMaterial.GetInstanceID();
            if (!groups.TryGetValue(id, out var list)) groups[id] = list = new List<MeshFilter>();
            list.Add(mf);
            mats[id] = mr.sharedMaterial;
        }

        // Each matrix takes a child's vertices to world space and then into root space. This
        // matches the new object placed at the root's local origin.
        var rootInv = root.worldToLocalMatrix;
        foreach (var kv in groups)
        {
            // A material used by a single mesh gains nothing from merging, so that mesh is left in
            // place.
            if (kv.Value.Count < 2) continue;
            var combine = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<CombineInstance>(kv.Value.Count);
            for (var i = 0; i < kv.Value.Count; i++)
                combine[i] = new CombineInstance
                {
                    mesh = kv.Value[i].sharedMesh,
                    transform = rootInv * kv.Value[i].transform.localToWorldMatrix
                };
            var mesh = new Mesh { name = "HTF_Combined" };
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; // some inherited meshes exceed 64k
            // mergeSubMeshes true produces one submesh, which matches the single material assigned
            // below. useMatrices true applies the per-child transforms.
            mesh.CombineMeshes(combine, true, true);
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.HideAndDontSave;

            var go = new GameObject("Combined_" + mats[kv.Key].name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mats[kv.Key];
            // A source with children (a nested part, light or sound) loses only its mesh, so they
            // stay; any other source GameObject is destroyed whole, along with any collider or
            // other component it carried.
            foreach (var mf in kv.Value)
                if (mf.transform.childCount > 0) { UnityEngine.Object.DestroyImmediate(mf.GetComponent<MeshRenderer>()); UnityEngine.Object.DestroyImmediate(mf); }
                else UnityEngine.Object.DestroyImmediate(mf.gameObject);
        }
    }

    /// <summary>
    /// Adds a MeshCollider to every mesh whose name starts with one of the prefixes.
    /// </summary>
    public static void MeshColliders(GameObject root, params string[] prefixes)
    {
        // Matching is case-sensitive on the object's name. The break gives each filter at most one
        // collider even when several prefixes match.
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            foreach (var p in prefixes)
                if (mf.name.StartsWith(p, System.StringComparison.Ordinal))
                {
                    mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
                    break;
                }
    }

    // ---- lighting / sound helpers ---------------------------------------
    public static Light AddPointLight(Transform parent, string name, Vector3 local, float range, float intensity, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.range = range;
        l.intensity = intensity;
        l.color = color;
        l.shadows = LightShadows.None;
        return l;
    }

    public static AudioSource AddAudio(Transform parent, string name, Vector3 local, AudioClip clip,
                                       bool loop, bool playOnAwake, float volume, float maxDistance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.loop = loop;
        src.playOnAwake = playOnAwake;
        // spatialBlend 1 makes the source fully 3D. Linear rolloff fades it from full volume at
        // 1.5 m to silence at maxDistance.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 1.5f;
        src.maxDistance = maxDistance;
        // The requested volume is halved, so 0.8 plays at 0.4.
        src.volume = volume * 0.5f;
        return src;
    }

    public const float WallHeight = 2.4f;
    public const float WallThick = 0.25f;
}
