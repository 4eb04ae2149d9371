/*
 * Renders a turning display of the plain baggie and jar packs into a render texture from a hidden
 * rig. Make builds the rig, camera and lights once. Show, called repeatedly while the preview is
 * up, lazily builds stripped copies of the pack models, lays them out and aims the camera. Drag
 * lets the mouse replace the idle swing, Hide removes the packs and stops rendering, and Unload
 * frees everything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrandItMod
{
    // a small off-screen stage that renders the packs into a texture
    public static class Preview
    {
        public static Camera _cam;
        public static RenderTexture _rt;
        public static GameObject _rig;
        public static GameObject _shown;
        public static bool _dragging;
        public static float _dragX;
        /// <summary>
        /// Far from normal play coordinates, so the 3-unit lights and the 10-unit camera range only
        /// reach the packs.
        /// </summary>
        public static readonly Vector3 Stage = new Vector3(40f, -920f, 0f);
        public static float _yaw = 25f;
        /// <summary>
        /// Framing width and pack height, recomputed by Show whenever the packs are rebuilt.
        /// </summary>
        public static float _span = 0.4f;
        public static float _tall = 0.2f;

        public static Texture Texture => _rt;

        public static void Make()
        {
            // Built once, and kept across scene loads.
            if (_rig != null) return;
            _rig = new GameObject("bi_PreviewRig");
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
            // Off until Show, so nothing renders while the preview is hidden.
            _cam.enabled = false;
            Light(new Vector3(-0.35f, 0.45f, -0.55f), 6f, new Color(1f, 0.95f, 0.88f));
            Light(new Vector3(0.45f, 0.2f, -0.45f), 4f, new Color(0.8f, 0.88f, 1f));
            Light(new Vector3(0.05f, 0.5f, 0.5f), 3f, new Color(1f, 0.88f, 0.75f));
            Light(new Vector3(0f, 0.12f, -0.5f), 2.5f, Color.white);
        }

        public static void Light(Vector3 at, float intensity, Color c)
        {
            var go = new GameObject("bi_PreviewLight");
            go.transform.SetParent(_rig.transform, false);
            go.transform.localPosition = at;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 3f;
            light.intensity = intensity;
            light.color = c;
            light.shadows = LightShadows.None;
        }

        // a copy of the prefab with nothing but transforms, meshes and renderers
        public static GameObject Visual(GameObject prefab, Transform parent)
        {
            // The copy is made under an inactive holder, so its components don't start running
            // before they are stripped; DestroyImmediate removes them at once, so only Transform,
            // MeshFilter and Renderer are left when it is activated.
            var hold = new GameObject("bi_hold");
            hold.SetActive(false);
            var copy = Object.Instantiate(prefab, hold.transform);
            foreach (var comp in copy.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                if (comp.TryCast<Transform>() != null || comp.TryCast<MeshFilter>() != null || comp.TryCast<Renderer>() != null) continue;
                Object.DestroyImmediate(comp);
            }
            copy.transform.SetParent(parent, false);
            Object.Destroy(hold);
            copy.SetActive(true);
            return copy;
        }

        public static void Show()
        {
            Make();
            // A display with no packs, or with a holder that lost its copy, is thrown away and
            // rebuilt.
            if (_shown != null && (_shown.transform.childCount == 0 || Broken()))
            {
                Object.Destroy(_shown);
                _shown = null;
            }
            if (_shown == null)
            {
                _shown = new GameObject("bi_PreviewPacks");
                _shown.transform.SetParent(_rig.transform, false);
                var packs = new List<(GameObject Holder, Bounds Box)>();
                foreach (string kind in new[] { "baggie", "jar" })
                {
                    var made = Packs.OfPlain(kind);
                    if (made == null) continue;
                    // Baggies use the equippable model turned -90 degrees; jars prefer the stored
                    // model and fall back to the equippable one.
                    GameObject src = kind == "baggie"
                        ? made.Def.Equippable?.gameObject
                        : made.Def.StoredItem?.gameObject ?? made.Def.Equippable?.gameObject;
                    if (src == null) continue;
                    try
                    {
                        var holder = new GameObject("bi_PreviewPack_" + kind);
                        holder.transform.SetParent(_shown.transform, false);
                        Visual(src, holder.transform).transform.localRotation = Quaternion.Euler(0f, kind == "baggie" ? -90f : 0f, 0f);
                        packs.Add((holder, Bounds(holder)));
                    }
                    catch { }
                }
                // Packs stand side by side with a 0.03 gap, starting at -width/2: for widths 0.1
                // and 0.08, width = 0.24, so the baggie is centred at -0.07 and the jar at 0.05.
                float gap = 0.03f;
                float width = 0f;
                foreach (var pack in packs) width += pack.Box.size.x + gap;
                float x = -width / 2f;
                float tall = 0.05f;
                foreach (var (holder, bounds) in packs)
                {
                    // Moves each copy so its bounds' bottom-centre sits on the holder's origin,
                    // standing the pack at y = 0.
                    for (int i = 0; i < holder.transform.childCount; i++)
                        holder.transform.GetChild(i).localPosition -= new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                    holder.transform.localPosition = new Vector3(x + bounds.size.x / 2f, 0f, 0f);
                    x += bounds.size.x + gap;
                    tall = Mathf.Max(tall, bounds.size.y);
                }
                // At least 0.12, and large enough for the row plus 10% or for 1.5 times the
                // tallest pack.
                _span = Mathf.Max(Mathf.Max(width * 1.1f, tall * 1.5f), 0.12f);
                _tall = tall;
            }
            // Idle swing of plus or minus 30 degrees, a full cycle about every 10.5 seconds.
            if (!_dragging) _yaw = Mathf.Sin(Time.unscaledTime * 0.6f) * 30f;
            for (int i = 0; i < _shown.transform.childCount; i++)
                _shown.transform.GetChild(i).localRotation = Quaternion.Euler(0f, _yaw, 0f);
            // Distance at which 1.24 x _span fills the vertical field of view: with _span 0.264
            // and 26 degrees, 0.264 x 0.62 / tan 13 degrees is about 0.71.
            float dist = _span * 0.62f / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Raised above mid-height and aimed at the packs' mid-height, so the view tilts
            // slightly down.
            _cam.transform.localPosition = new Vector3(0f, _tall * 0.5f + _span * 0.25f, -dist);
            _cam.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, _tall * 0.5f, 0f) - _cam.transform.localPosition, Vector3.up);
            _cam.enabled = true;
        }

        public static bool Broken()
        {
            for (int i = 0; i < _shown.transform.childCount; i++)
            {
                var child = _shown.transform.GetChild(i);
                if (child == null || child.childCount == 0) return true;
            }
            return false;
        }

        // renderer bounds, centred relative to the parent
        public static Bounds Bounds(GameObject go)
        {
            var bounds = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            // Only the parent's position is taken off, not its rotation or scale; go must have a
            // parent, and with no renderers the box has zero size.
            bounds.center -= go.transform.parent.position;
            return bounds;
        }

        public static void Drag(bool down, float mouseX)
        {
            // The first press records the mouse x; while held, each pixel of movement turns the
            // yaw 0.4 degrees the other way; release hands the yaw back to Show's idle swing.
            if (down && !_dragging) { _dragging = true; _dragX = mouseX; return; }
            if (down) { _yaw -= (mouseX - _dragX) * 0.4f; _dragX = mouseX; return; }
            _dragging = false;
        }

        /// <summary>
        /// Keeps the rig and texture for reuse; the next Show rebuilds the packs.
        /// </summary>
        public static void Hide()
        {
            if (_cam != null) _cam.enabled = false;
            if (_shown != null) Object.Destroy(_shown);
            _shown = null;
        }

        public static void Unload()
        {
            Hide();
            if (_rig != null) Object.Destroy(_rig);
            // Releases the texture's GPU memory before destroying it; clearing the fields lets
            // Make start over.
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
            _rig = null;
            _rt = null;
            _cam = null;
        }
    }
}
