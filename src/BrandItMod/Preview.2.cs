using S1API.Internal.Utils;
using UnityEngine;

namespace BrandItMod;

// A small render of the packs, on a stage far away from the world. Drag to turn the row;
// left alone, it sways slowly from side to side.
internal static class Preview
{
    /// <summary>
    /// Far below the world. With the 10-unit far clip and 3-unit lights, nothing of the level shows
    /// or is lit.
    /// </summary>
    private static readonly Vector3 Stage = new Vector3(40f, -920f, 0f);
    private static Camera _cam;
    private static RenderTexture _rt;
    private static GameObject _rig, _shown;
    private static float _yaw = 25f, _span = 0.4f, _tall = 0.2f;
    private static bool _dragging;
    private static float _dragX;

    public static Texture Texture => _rt;

    // Built once. The camera renders only while the preview is shown.
    private static void Make()
    {
        // Unload clears _rig, so the next call builds everything again.
        if (_rig != null) return;

        _rig = new GameObject("bi_PreviewRig");
        // Kept across scene loads, together with its camera and lights.
        Object.DontDestroyOnLoad(_rig);
        _rig.transform.position = Stage;

        _rt = new RenderTexture(768, 768, 24) { antiAliasing = 4, name = "bi_Preview" };
        _rt.Create();

        var camGo = new GameObject("bi_PreviewCam");
        camGo.transform.SetParent(_rig.transform, false);
        _cam = camGo.AddComponent<Camera>();
        _cam.targetTexture = _rt;
        _cam.clearFlags = CameraClearFlags.SolidColor;
        _cam.backgroundColor = new Color(0.16f, 0.15f, 0.14f, 1f);
        _cam.fieldOfView = 26f;
        _cam.nearClipPlane = 0.01f;
        _cam.farClipPlane = 10f;
        _cam.useOcclusionCulling = false;
        // Off until Show turns it on; Hide turns it off again.
        _cam.enabled = false;

        // A warm key, a cool fill, a back light, and a soft light from the front.
        Light(new Vector3(-0.35f, 0.45f, -0.55f), 6f, new Color(1f, 0.95f, 0.88f));
        Light(new Vector3(0.45f, 0.20f, -0.45f), 4f, new Color(0.80f, 0.88f, 1f));
        Light(new Vector3(0.05f, 0.50f, 0.50f), 3f, new Color(1f, 0.88f, 0.75f));
        Light(new Vector3(0f, 0.12f, -0.5f), 2.5f, Color.white);
    }

    private static void Light(Vector3 at, float intensity, Color c)
    {
        var go = new GameObject("bi_PreviewLight");
        go.transform.SetParent(_rig.transform, false);
        go.transform.localPosition = at;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        // Small on purpose, so it lights only the packs.
        l.range = 3f;
        l.intensity = intensity;
        l.color = c;
        l.shadows = LightShadows.None;
    }

    // A packet's physical object under a parent, render-only: every script, collider and
    // rigidbody comes off, so it can sit there without anything happening. Keeps the
    // renderers, the mesh filters, and the transforms the mesh hangs off.
    public static GameObject Visual(GameObject prefab, Transform parent)
    {
        var holder = new GameObject("bi_hold");
        // The copy is made under an inactive holder, so its scripts never wake before they are
        // stripped.
        holder.SetActive(false);
        var visual = Object.Instantiate(prefab, holder.transform);
        foreach (var c in visual.GetComponentsInChildren<Component>(true))
        {
            // Components that are already destroyed compare equal to null in Unity.
            if (c == null) continue;
            // A Transform cannot be removed, and the mesh filter and renderer are what draw the
            // pack.
            if (c.TryCast<Transform>() != null) continue;
            if (c.TryCast<MeshFilter>() != null) continue;
            if (c.TryCast<Renderer>() != null) continue;
            Object.DestroyImmediate(c);
        }

        // Keeps the prefab's local pose; the holder's place does not matter.
        visual.transform.SetParent(parent, false);
        Object.Destroy(holder);
        // Turned on in case the prefab itself was saved inactive.
        visual.SetActive(true);
        return visual;
    }

    // Builds the row of packs when needed, turns it, and points the camera at it.
    public static void Show()
    {
        Make();

        // Rebuilt when the row or any pack in it has been destroyed.
        if (_shown != null && (_shown.transform.childCount == 0 || Broken())) { Object.Destroy(_shown); _shown = null; }

        if (_shown == null)
        {
            _shown = new GameObject("bi_PreviewPacks");
            _shown.transform.SetParent(_rig.transform, false);

            // The baggie and the jar, side by side.
            var made = new System.Collections.Generic.List<(GameObject Node, Bounds Bounds)>();
            foreach (var id in new[] { "baggie", "jar" })
            {
                var m = Packs.OfPlain(id);
                // A missing pack is left out, so the row can end up with one pack or none.
                if (m == null) continue;

                // The jar uses its stored object, falling back to the held one; the baggie
                // uses the held one.
                var prefab = (id == "baggie")
                    ? m.Def.Equippable?.gameObject
                    : m.Def.StoredItem?.gameObject ?? m.Def.Equippable?.gameObject;
                if (prefab == null) continue;

                try
                {
                    var node = new GameObject("bi_PreviewPack_" + id);
                    node.transform.SetParent(_shown.transform, false);

                    var visual = Visual(prefab, node.transform);
                    // The baggie gets a quarter turn about y; the jar is left as it is.
                    visual.transform.localRotation = Quaternion.Euler(0f, id == "baggie" ? -90f : 0f, 0f);
                    // Measured while the node still sits at the row's origin, so bounds relative
                    // to the parent are relative to the node too.
                    made.Add((node, Bounds(node)));
                }
                catch
                {
                }
            }

            // Lay them out side by side, centred on the row, each standing on the floor
            // with its own centre at its node's origin.
            const float separation = 0.03f;
            float total = 0f;
            // The total counts a gap after every pack, the last one included. Two packs 0.10 and
            // 0.08 wide give 0.24, putting the first centre at -0.07 and the second at 0.05.
            foreach (var (_, b) in made) total += b.size.x + separation;
            float cursor = -total / 2f;
            // Height used for framing is never below 0.05.
            float tall = 0.05f;
            foreach (var (node, b) in made)
            {
                for (int i = 0; i < node.transform.childCount; i++)
                    node.transform.GetChild(i).localPosition -= new Vector3(b.center.x, b.min.y, b.center.z);

                node.transform.localPosition = new Vector3(cursor + b.size.x / 2f, 0f, 0f);
                cursor += b.size.x + separation;
                tall = Mathf.Max(tall, b.size.y);
            }

            // Width to frame is the row plus a tenth, or one and a half times the tallest pack,
            // and never below 0.12. A row of 0.24 with a tallest pack of 0.10 gives 0.264.
            _span = Mathf.Max(Mathf.Max(total * 1.1f, tall * 1.5f), 0.12f);
            _tall = tall;
        }

        // Sways within ±30 degrees, one cycle about every 10.5 seconds. A drag holds its own yaw
        // only while the button is down; on release the yaw follows the sway again.
        if (!_dragging) _yaw = Mathf.Sin(Time.unscaledTime * 0.6f) * 30f;

        // Every pack turns by the same yaw.
        for (int i = 0; i < _shown.transform.childCount; i++)
            _shown.transform.GetChild(i).localRotation = Quaternion.Euler(0f, _yaw, 0f);

        // Far enough back that the row fits the view, looking slightly down at it.
        float distance = _span * 0.62f / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Raised a quarter span above the packs' mid-height while aiming at that mid-height, so it
        // looks down.
        _cam.transform.localPosition = new Vector3(0f, _tall * 0.5f + _span * 0.25f, -distance);
        _cam.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, _tall * 0.5f, 0f) - _cam.transform.localPosition, Vector3.up);
        _cam.enabled = true;
    }

    // True when any pack node is gone or has lost its visual.
    private static bool Broken()
    {
        for (int i = 0; i < _shown.transform.childCount; i++)
        {
            var node = _shown.transform.GetChild(i);
            // A destroyed node compares equal to null.
            if (node == null || node.childCount == 0) return true;
        }
        return false;
    }

    // The renderers' bounds of go, measured against its parent's position.
    private static Bounds Bounds(GameObject go)
    {
        // With no renderers, the result is a zero-size box at go's own position. The first
        // renderer replaces that box rather than growing it, so the origin point is not pulled in.
        var b = new Bounds(go.transform.position, Vector3.zero);
        bool any = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }

        // Only the position is taken off. This matches local space while the rig is neither
        // rotated nor scaled, and nothing here does either.
        b.center -= go.transform.parent.position;
        return b;
    }

    // Drag to turn; anywhere on the window works, since no OnMouseDown reaches a node that
    // exists only in a render target.
    public static void Drag(bool down, float mouseX)
    {
        // The press only records x. Each later call turns by 0.4 degrees per unit moved, and
        // moving right lowers the yaw.
        if (down && !_dragging) { _dragging = true; _dragX = mouseX; }
        else if (down) { _yaw -= (mouseX - _dragX) * 0.4f; _dragX = mouseX; }
        else _dragging = false;
    }

    public static void Hide()
    {
        // Keeps the rig and texture; only the row is dropped, and the next Show builds it again.
        if (_cam != null) _cam.enabled = false;
        if (_shown != null) Object.Destroy(_shown);
        _shown = null;
    }

    public static void Unload()
    {
        Hide();
        // Destroying the rig also removes its camera and lights.
        if (_rig != null) Object.Destroy(_rig);
        // Release frees the texture's GPU memory before the asset itself is destroyed.
        if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
        _rig = null;
        _rt = null;
        _cam = null;
    }
}
