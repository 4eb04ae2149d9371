/*
 * Makes branded copies of the game's baggie, jar and brick packaging, registers them, and keeps
 * products accepting them. TryMake is polled and waits until the registry holds "baggie". It then
 * copies each matching plain definition, clones its prefabs under a hidden inactive holder, and
 * adds label meshes to each clone. Each result goes into the two lookup maps and the All list.
 * Rename writes names from the brand, and Update, every two seconds, adds a branded copy to a
 * product's valid packaging wherever the plain pack is already valid.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.DevUtilities;
using ZenroLix;

namespace BrandItMod
{
    /// <summary>
    /// All state is static and shared. TryMake fills All, ByBranded and ByPlain once, and Rename,
    /// Update and the lookups read them afterwards.
    /// </summary>
    internal static class Packs
    {
        /// <summary>
        /// Put before the lowercased plain id, so "jar" becomes "wsb_jar". That string is both the
        /// branded definition's ID and its registry key.
        /// </summary>
        public const string Prefix = "wsb_";

        /// <summary>The plain packaging that gets a branded copy.</summary>
        private static readonly string[] Known = new[] { "baggie", "jar", "brick" };

        /// <summary>
        /// One branded pack: the plain definition it copies, its own copied definition, its id, and
        /// the plain name as it was when made. Rename builds on that name.
        /// </summary>
        internal sealed class Made
        {
            public PackagingDefinition Plain, Def;
            public string Id, PlainName;
        }

        /// <summary>
        /// Keyed by branded id with case ignored, so "WSB_Jar" and "wsb_jar" find the same entry.
        /// </summary>
        private static readonly Dictionary<string, Made> ByBranded = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the plain definition's ID as the registry gave it, also with case ignored.
        /// </summary>
        private static readonly Dictionary<string, Made> ByPlain = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Every branded pack made, in the order the registry listed the plain ones.</summary>
        public static readonly List<Made> All = new();
        /// <summary>
        /// Set once the registry is ready, so the scan runs at most one time even if every Make
        /// fails.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Earliest unscaled time for the next readiness check, which keeps the checks one second
        /// apart.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Earliest unscaled time for Update's next pass, which keeps passes two seconds apart.
        /// </summary>
        private static float _nextValid;

        /// <summary>What the label adds to the plain pack's purchase price.</summary>
        public static float LabelCost(string plainId) => plainId switch
        {
            "jar" => 3f,
            "brick" => 10f,
            _ => 1f,
        };

        /// <summary>
        /// True only for ids that Make recorded. A null id gives false instead of reaching the
        /// dictionary, which would throw.
        /// </summary>
        public static bool IsBranded(string id) => id != null && ByBranded.ContainsKey(id);

        /// <summary>
        /// Maps a branded id back to the plain definition's ID. Plain, unknown and null ids give
        /// null.
        /// </summary>
        public static string? PlainOf(string id) =>
            id != null && ByBranded.TryGetValue(id, out Made m) ? m.Plain.ID : null;

        /// <summary>
        /// Returns the whole record for a branded id, or null.
        /// </summary>
        public static Made? OfBranded(string id) =>
            id != null && ByBranded.TryGetValue(id, out Made m) ? m : null;

        /// <summary>
        /// Looks up by plain id, such as "baggie". Gives null when that pack has no branded copy.
        /// </summary>
        public static Made? OfPlain(string id) =>
            id != null && ByPlain.TryGetValue(id, out Made m) ? m : null;

        /// <summary>Scan the game's packaging once, and make the branded ones.</summary>
        public static void TryMake()
        {
            // TryMake can be called often. The registry is asked at most once a second, and never
            // again after a success.
            if (_done || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            // Ready means the registry singleton exists and "baggie" is registered. Any exception
            // while asking counts as not ready, and the check is retried a second later.
            try { if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists("baggie")) return; }
            catch { return; }
            // Set before any work, so a failure further down does not lead to a second scan and a
            // second registration.
            _done = true;

            // One parent for every cloned prefab. Because it is inactive, the clones beneath it
            // stay inactive.
            _holder = new GameObject("bi_PackPrefabs");
            _holder.SetActive(false);
            // Kept across scene loads, hidden, and not saved, so the clones outlive the scene they
            // were made in.
            Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.HideAndDontSave;

            // Collects every packaging id and its quantity for a single log line.
            var seen = new StringBuilder();
            var all = Singleton<Registry>.Instance.GetAllItems();
            var known = new List<PackagingDefinition>();
            for (int i = 0; all != null && i < all.Count; i++)
            {
                // TryCast gives null for items that are not packaging, and those are skipped.
                var p = all[i]?.TryCast<PackagingDefinition>();
                if (p == null) continue;
                seen.Append($" {p.ID} (holds {p.Quantity})");
                // The id is lowercased before matching against Known. A null ID gives an index of
                // -1 and is skipped.
                if (System.Array.IndexOf(Known, p.ID?.ToLowerInvariant()) >= 0) known.Add(p);
            }
            Kit.Log?.Msg("Brand It: the game's packaging:" + seen);

            foreach (var plain in known)
            {
                // Each pack is made separately, so one failure is logged and the rest still go
                // ahead.
                try { Make(plain); }
                catch (System.Exception e)
                {
                    Kit.Log?.Warning("Brand It: the branded " + plain.Name + " couldn't be made (" + e.Message + ").");
                }
            }
            Kit.Log?.Msg("Brand It: " + All.Count + " branded packaging types made.");
            // Gives the new definitions their first names and descriptions now that All is filled.
            Rename();
        }

        /// <summary>
        /// Copies a prefab under the inactive holder, so the copy never becomes active or visible
        /// in the scene. The copy is also hidden and not saved.
        /// </summary>
        private static GameObject Clone(GameObject src, string name)
        {
            var c = Object.Instantiate(src, _holder.transform);
            c.name = name;
            c.hideFlags = HideFlags.HideAndDontSave;
            return c;
        }

        private static void Make(PackagingDefinition p)
        {
            // Example: plain ID "Brick" gives "wsb_brick".
            string id = Prefix + p.ID.ToLowerInvariant();
            // Object.Instantiate copies the definition, so the edits below leave the plain one
            // untouched. Its prefab references still point at the plain prefabs until each one is
            // swapped below.
            var d = Object.Instantiate(p);
            d.name = id;
            d.ID = id;
            d.hideFlags = HideFlags.HideAndDontSave;

            var m = new Made { Plain = p, Def = d, Id = id, PlainName = p.Name };
            // kind picks the label shape in Decorate and the price added by LabelCost.
            string kind = p.ID.ToLowerInvariant();

            // Each prefab slot the plain pack fills is cloned, labelled for its role, and its
            // component stored on the copy. Empty slots stay empty, because the copy took them as
            // they were.
            if (p.Equippable != null)
            {
                var go = Clone(p.Equippable.gameObject, "Equippable_" + id);
                Decorate(go, kind, "held");
                d.Equippable = go.GetComponent<Equippable>();
            }
            if (p.StoredItem != null)
            {
                var go = Clone(p.StoredItem.gameObject, "Stored_" + id);
                Decorate(go, kind, "stored");
                d.StoredItem = go.GetComponent<StoredItem>();
            }
            if (p.FunctionalPackaging != null)
            {
                var go = Clone(p.FunctionalPackaging.gameObject, "Functional_" + id);
                Decorate(go, kind, "station");
                var fp = go.GetComponent<FunctionalPackaging>();
                if (fp != null) fp.Definition = d; // what collecting the pack hands back
                d.FunctionalPackaging = fp;
            }
            if (p.Equippable_Filled != null)
            {
                var go = Clone(p.Equippable_Filled.gameObject, "EquippableFilled_" + id);
                Decorate(go, kind, "heldfull");
                d.Equippable_Filled = go.GetComponent<Equippable>();
            }
            if (p.StoredItem_Filled != null)
            {
                var go = Clone(p.StoredItem_Filled.gameObject, "StoredFilled_" + id);
                Decorate(go, kind, "storedfull");
                d.StoredItem_Filled = go.GetComponent<StoredItem>();
            }

            // The label costs extra on top of the plain pack's price.
            d.BasePurchasePrice = p.BasePurchasePrice + LabelCost(kind);

            // Registered and indexed only after every prefab is in place. An exception above
            // leaves this pack out of the maps and All.
            Add(d);
            ByBranded[id] = m;
            ByPlain[p.ID] = m;
            All.Add(m);
        }

        /// <summary>
        /// Into the registry under its own id, and then retained by S1API's runtime item
        /// registry, so the definition is not released while nothing else holds it.
        /// </summary>
        private static void Add(ItemDefinition def)
        {
            // Registered under def.ID, which Make has set to the branded id.
            Singleton<Registry>.Instance.AddToRegistry(def);
            try
            {
                // Found by reflection because the type and method are not public. If either is
                // missing, the null-conditional chain does nothing and nothing is logged; only an
                // exception reaches the warning.
                typeof(S1API.Items.Storable.ItemCreator).Assembly
                    .GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry")
                    ?.GetMethod("Retain", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.Invoke(null, new object[] { def.ID, def });
            }
            catch (System.Exception e)
            {
                Kit.Log?.Warning("Brand It: couldn't pin " + def.ID + " (" + e.Message + ").");
            }
        }

        /// <summary>Names each branded pack after the brand, so the brand's name is always current.</summary>
        public static void Rename()
        {
            // Example: brand name "Moon" and plain name "Jar" give "Moon Jar". With no brand name
            // it gives "Branded Jar".
            string head = Brand.DisplayName;
            foreach (var m in All)
                if (m.Def != null)
                {
                    m.Def.Name = head != null ? head + " " + m.PlainName : "Branded " + m.PlainName;
                    // The plain name is lowercased inside the sentence, so "Jar" reads as "A jar
                    // with...".
                    m.Def.Description = "A " + m.PlainName.ToLowerInvariant() + " with your brand's label on it. Pack product into it at a packaging station like a plain one: branded product sells for a little more, and customers who like it come back asking for it.";
                }
        }

        // ---- the label -------------------------------------------------------------------
        public static bool Ready => _done && All.Count > 0;
        /// <summary>
        /// Parent of every cloned prefab; it is made in TryMake and destroyed in Unload.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Made on first use and then shared by every flat label.
        /// </summary>
        private static Mesh _quad;
        /// <summary>
        /// A unit square centred on the origin in the xy plane, with its normals along -z. Flat
        /// scales it to the label size and turns it to face outward.
        /// </summary>
        private static Mesh Quad
        {
            get
            {
                if (_quad != null) return _quad;
                _quad = new Mesh { name = "bi_Quad" };
                // Corners run bottom-left, top-left, top-right, bottom-right, and each UV corner
                // matches its vertex.
                _quad.vertices = new Il2CppStructArray<Vector3>(new[]
                {
                    new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0),
                    new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0)
                });
                _quad.uv = new Il2CppStructArray<Vector2>(new[]
                {
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0)
                });
                _quad.normals = new Il2CppStructArray<Vector3>(new[]
                { Vector3.back, Vector3.back, Vector3.back, Vector3.back });
                // Two triangles that share the diagonal from vertex 0 to vertex 2.
                _quad.triangles = new Il2CppStructArray<int>(new[] { 0, 1, 2, 0, 2, 3 });
                _quad.RecalculateBounds();
                _quad.hideFlags = HideFlags.HideAndDontSave;
                return _quad;
            }
        }

        /// <summary>
        /// When set, every decorated tree is logged, just as when FortifyApi.DevKeys is on.
        /// </summary>
        internal static bool DumpAll = false;

        /// <summary>
        /// Puts the brand's label on a packaging tree: a band round a jar, curved patches on
        /// a filled bag's two halves, and flat labels on both faces of anything else.
        /// </summary>
        private static void Decorate(GameObject root, string kind, string role)
        {
            // For a filled brick, only the renderer named "Wrapping" can be the body. Otherwise
            // the largest renderer by box volume is used.
            var body = Body(root.transform, out Bounds box, kind == "brick" && role.EndsWith("full") ? "Wrapping" : null);
            if (ElleFen.FortifyApi.DevKeys || DumpAll) Dump(root, kind, role, body, box);
            // With no body, no label is added, but Make still uses the clone.
            if (body == null) return;
            var size = box.size;

            if (kind == "jar")
            {
                // The jar's long axis is the one whose two other sides are nearest equal.
                float xz = Mathf.Abs(size.x - size.z);
                float xy = Mathf.Abs(size.x - size.y);
                float yz = Mathf.Abs(size.y - size.z);
                // Example: size (0.1, 0.2, 0.1) gives xz = 0, so along = 1 (y). Size (0.2, 0.1,
                // 0.1) gives yz = 0, which is smaller than xz and not greater than xy, so along =
                // 0 (x).
                int along = xz <= xy && xz <= yz ? 1 : yz > xy ? 2 : 0;
                var axis = Axis(along);
                float length = size[along];
                float radius = 0f;
                int count = 0;
                for (int i = 0; i < 3; i++)
                    if (i != along) { radius += size[i] * 0.5f; count++; }
                // count is always 2, so the radius is the mean of the two cross-section
                // half-sizes.
                radius /= count;
                // The labels face both ways along z, or along x when the jar's long axis is z. The
                // jar gets two opposite patches.
                int side = along != 2 ? 2 : 0;
                foreach (var n in new[] { Axis(side), -Axis(side) })
                    Curved(root.transform, box.center, axis, n, radius * 1.03f + 0.0008f, length * 0.5f, "bi_Label_" + role);
                return;
            }

            // Used only for a filled baggie that has Body_Half meshes with real depth. Otherwise
            // the bag gets flat labels below.
            if (kind == "baggie" && role.EndsWith("full") && BagHalves(root.transform, out Bounds halves))
            {
                var hs = halves.size;
                // thin is the smallest axis, the bag's depth. wide and narrow are the other two,
                // swapped if needed so wide is the larger.
                int thin = 0;
                for (int i = 1; i < 3; i++)
                    if (hs[i] < hs[thin]) thin = i;
                int wide = thin == 1 ? 2 : 1;
                int narrow = 3 - thin - wide;
                if (hs[narrow] > hs[wide]) { int t = narrow; narrow = wide; wide = t; }
                float bulge = hs[thin] * 0.5f;
                float halfNarrow = hs[narrow] * 0.5f;
                // The circle through the bag's puffed-out face and its edges.
                float radius = (halfNarrow * halfNarrow + bulge * bulge) / (2f * Mathf.Max(bulge, 0.004f));
                // Curved's length works out to half × 2 × 0.62, so passing span / 1.24 as the half
                // makes the patch exactly span long.
                float span = Mathf.Min(hs[narrow], hs[wide]) * 0.62f;
                foreach (float s in new[] { 1f, -1f })
                {
                    var n = Axis(thin) * s;
                    // The centre moves inward by radius minus bulge, so centre + n·radius lands on
                    // the face at halves.center + n·bulge.
                    var centre = halves.center - n * (radius - bulge);
                    // The strip runs along the wide axis and curves round across the narrow one.
                    Curved(root.transform, centre, Axis(wide), n, radius + 0.0015f, span / 1.24f, "bi_Label_" + role);
                }
                return;
            }

            // thinAxis is the box's smallest side; the labels go on its two faces.
            int thinAxis = 0;
            for (int i = 1; i < 3; i++)
                if (size[i] < size[thinAxis]) thinAxis = i;
            // up is y unless y is the thin axis, in which case up is the larger of x and z.
            int up = thinAxis != 1 ? 1 : size[0] >= size[2] ? 0 : 2;
            int other = 3 - thinAxis - up;
            // The label is a square: 55% of the face's shorter side on a brick, 62% on anything
            // else.
            float labelSize = Mathf.Min(size[up], size[other]) * (kind == "brick" ? 0.55f : 0.62f);
            foreach (float s in new[] { 1f, -1f })
            {
                var n = Axis(thinAxis) * s;
                // Each label sits 0.0012 beyond its face along the thin axis.
                var at = box.center + n * (size[thinAxis] * 0.5f + 0.0012f);
                Flat(root.transform, at, n, Axis(up), labelSize, "bi_Label_" + role);
            }
        }

        /// <summary>The body's axis by index: 0 is x, 1 is y, 2 is z.</summary>
        private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        /// <summary>The biggest body of a packaging tree, and its own box.</summary>
        private static Renderer Body(Transform root, out Bounds box, string only = null)
        {
            Renderer best = null;
            box = default;
            float bestVolume = 0f;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, so effects are never taken for the body.
                if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue;
                if (only != null && r.name != only) continue;
                Mesh mesh = null;
                var sk = r.TryCast<SkinnedMeshRenderer>();
                if (sk != null) mesh = sk.sharedMesh;
                else { var mf = r.GetComponent<MeshFilter>(); if (mf != null) mesh = mf.sharedMesh; }
                if (mesh == null) continue;
                var b = mesh.bounds;
                // Its corners, not only its centre, in the root's frame.
                var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                // The box is built from the eight transformed corners, so a rotated mesh gets its
                // full extent and not just its centre.
                var wb = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    wb.Encapsulate(m.MultiplyPoint3x4(c));
                }
                // Each side is floored at 0.001, so a flat plane still has a volume. For example,
                // 0.2 × 0.3 × 0 counts as 0.2 × 0.3 × 0.001.
                float volume = Mathf.Max(wb.size.x, 0.001f) * Mathf.Max(wb.size.y, 0.001f) * Mathf.Max(wb.size.z, 0.001f);
                // Uses a strict greater-than, so on a tie the first renderer found stays the body.
                if (volume > bestVolume)
                {
                    bestVolume = volume;
                    best = r;
                    box = wb;
                }
                if (only != null) break; // the first match settles it
            }
            return best;
        }

        /// <summary>A flat label on the shared quad, facing out along the normal.</summary>
        private static GameObject Flat(Transform parent, Vector3 at, Vector3 normal, Vector3 up, float size, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            // Points the quad's +z inward, so its -z face, where its normals point, looks out
            // along normal.
            go.transform.localRotation = Quaternion.LookRotation(-normal, up);
            go.transform.localScale = new Vector3(size, size, 1f);
            // Every flat label shares the one Quad mesh; only its transform differs.
            go.AddComponent<MeshFilter>().sharedMesh = Quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Brand.LabelMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Adds the reverse face so the label reads from behind as well.
            Back(go);
            return go;
        }

        /// <summary>
        /// A back for a label: the front's own triangles, wound the other way and set just
        /// behind it, so the label reads from both sides.
        /// </summary>
        private static void Back(GameObject front)
        {
            try
            {
                var mf = front.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return;
                var mesh = mf.sharedMesh;
                var verts = mesh.vertices;
                var normals = mesh.normals;
                var tris = mesh.triangles;
                var uv = mesh.uv;
                var v = new Vector3[verts.Length];
                var n = new Vector3[verts.Length];
                var u = new Vector2[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    // Vertices without a normal are treated as facing -z, as the quad's do.
                    var fn = i < normals.Length ? normals[i] : Vector3.back;
                    // Example: quad vertex (-0.5, -0.5, 0) with normal (0, 0, -1) moves to (-0.5,
                    // -0.5, 0.0004).
                    v[i] = verts[i] - fn * 0.0004f;
                    n[i] = -fn;
                    // u is mirrored so that the image seen from behind is not reversed left to
                    // right.
                    u[i] = i < uv.Length ? new Vector2(1f - uv[i].x, uv[i].y) : Vector2.zero;
                }
                var t = new int[tris.Length];
                // Swapping each triangle's second and third index flips its winding, so the back
                // face shows from the other side.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                { t[i] = tris[i]; t[i + 1] = tris[i + 2]; t[i + 2] = tris[i + 1]; }
                // Each call builds its own back mesh, even when fronts share the Quad.
                var bm = new Mesh { name = mesh.name + "_Back" };
                bm.vertices = new Il2CppStructArray<Vector3>(v);
                bm.normals = new Il2CppStructArray<Vector3>(n);
                bm.uv = new Il2CppStructArray<Vector2>(u);
                bm.triangles = new Il2CppStructArray<int>(t);
                bm.RecalculateBounds();
                bm.hideFlags = HideFlags.HideAndDontSave;
                var o = new GameObject(front.name + "_Back");
                // Parented with an identity local transform, so the back follows the front's
                // placement and scale.
                o.transform.SetParent(front.transform, false);
                var bf = o.AddComponent<MeshFilter>();
                bf.sharedMesh = bm;
                var bmr = o.AddComponent<MeshRenderer>();
                bmr.sharedMaterial = Brand.LabelMat;
                bmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            catch { /* one pane is no reason to refuse all the others */ }
        }

        /// <summary>
        /// A patch on a body's curved face, built in the body's own frame: an arc of the given
        /// radius about the centre c, facing n, running along the axis a.
        /// </summary>
        private static GameObject Curved(Transform parent, Vector3 c, Vector3 a, Vector3 n, float r, float half, string name)
        {
            // Example: a jar of length 0.2 gives half 0.1 and a patch length of 0.124.
            float length = half * 2f * 0.62f;
            // The angle is length / r radians, capped at 2.4. When the cap applies, the length
            // shrinks to the arc's own length. Example: length 0.1 and r 0.04 give 2.5, capped to
            // 2.4, so the length becomes 0.096.
            float arc = Mathf.Min(length / r, 2.4f);
            float tile = arc * r;
            if (tile < length) length = tile;

            // The tangent that runs round the body, at right angles to both the facing direction
            // and the strip's axis.
            var d = Vector3.Cross(n, a); // round the body
            var verts = new List<Vector3>();
            var uv = new List<Vector2>();
            var nm = new List<Vector3>();
            var tris = new List<int>();
            const int segs = 12;
            // Builds 13 pairs of vertices spread across the arc. Each pair holds the strip's two
            // ends along a, with u running 0 to 1 across the arc.
            for (int i = 0; i <= segs; i++)
            {
                float u = i / (float)segs;
                float phi = -arc / 2 + arc * u;
                var dir = n * Mathf.Cos(phi) + d * Mathf.Sin(phi);
                verts.Add(c + dir * r - a * (length / 2));
                uv.Add(new Vector2(u, 0));
                // The normal is the radial direction, so the patch shades as part of the curved
                // surface.
                nm.Add(dir);
                verts.Add(c + dir * r + a * (length / 2));
                uv.Add(new Vector2(u, 1));
                nm.Add(dir);
            }
            for (int i = 0; i < segs; i++)
            {
                // Each pair and the next form one quad of two triangles.
                int b = i * 2;
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 3);
                tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
            }
            var mesh = new Mesh { name = "bi_Curved" };
            mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
            mesh.uv = new Il2CppStructArray<Vector2>(uv.ToArray());
            mesh.normals = new Il2CppStructArray<Vector3>(nm.ToArray());
            mesh.triangles = new Il2CppStructArray<int>(tris.ToArray());
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.HideAndDontSave;

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Brand.LabelMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Back(go);
            return go;
        }

        /// <summary>
        /// The box round a bag's "Body_Half" meshes in the root's frame; false when there are
        /// none or the box is flat on some axis.
        /// </summary>
        private static bool BagHalves(Transform root, out Bounds box)
        {
            box = default;
            bool any = false;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers whose name starts with "Body_Half" count, compared by ordinal.
                if (r == null || r.name == null || !r.name.StartsWith("Body_Half", System.StringComparison.Ordinal)) continue;
                Mesh mesh = null;
                var sk = r.TryCast<SkinnedMeshRenderer>();
                if (sk != null) mesh = sk.sharedMesh;
                else { var mf = r.GetComponent<MeshFilter>(); if (mf != null) mesh = mf.sharedMesh; }
                if (mesh == null) continue;
                // Its eight corners, not its centre, placed in the root's frame.
                var b = mesh.bounds;
                var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    var p = m.MultiplyPoint3x4(c);
                    // The first corner starts the box, so it is not stretched back to the origin
                    // of a default Bounds.
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            // Fails when nothing matched or any side is 0.001 or less, which would give a zero or
            // broken bulge.
            return any && box.size.x > 0.001f && box.size.y > 0.001f && box.size.z > 0.001f;
        }

        /// <summary>Logs a packaging tree's transforms and components, and the body chosen for its label.</summary>
        private static void Dump(GameObject root, string kind, string role, Renderer body, Bounds b)
        {
            var sb = new StringBuilder();
            // Walks every transform in the tree, including inactive ones.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                var parts = new List<string>();
                foreach (var c in t.GetComponents<Component>())
                    if (c != null && c.TryCast<Transform>() == null) parts.Add(c.GetIl2CppType().Name);
                // Gives the position in the root's frame, so positions match the body box.
                var at = root.transform.InverseTransformPoint(t.position);
                sb.Append($"\n    {Path(t, root.transform)} at ({at.x:0.###},{at.y:0.###},{at.z:0.###}) rot {t.localEulerAngles} scale {t.lossyScale} [{string.Join(",", parts)}]");
            }
            Kit.Log?.Msg($"Brand It: {kind}/{role} body '{body?.name}' box {b.center} size {b.size}:{sb}");
        }

        /// <summary>A transform's path of names below the root.</summary>
        internal static string Path(Transform t, Transform root)
        {
            var names = new List<string>();
            // Walks up from t, stopping before root. If t is not below root, the walk runs to the
            // top of its hierarchy.
            for (var x = t; x != null && x != root; x = x.parent) names.Add(x.name);
            names.Reverse();
            // Gives "(root)" when t is the root itself.
            return names.Count != 0 ? string.Join("/", names) : "(root)";
        }

        /// <summary>
        /// Every two seconds: ticks the content mirror and widens each product's valid
        /// packaging with the branded copies of the packs it already takes.
        /// </summary>
        public static void Update()
        {
            // Does nothing until at least one branded pack exists, and then runs once every two
            // seconds.
            if (!Ready || Time.unscaledTime < _nextValid) return;
            _nextValid = Time.unscaledTime + 2f;
            // The mirror ticks on the same two-second cadence, and only once packs exist.
            ContentMirror.Tick();
            try
            {
                var pm = NetworkSingleton<ProductManager>.Instance;
                if (pm == null || pm.AllProducts == null) return;
                for (int i = 0; i < pm.AllProducts.Count; i++)
                    Extend(pm.AllProducts[i]);
            }
            catch (System.Exception e)
            {
                // Warns only on frames divisible by 600, so most repeated failures stay silent.
                if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Brand It: products (" + e.Message + ").");
            }
        }

        private static void Extend(ProductDefinition p)
        {
            if (p == null) return;
            var cur = p.ValidPackaging;
            if (cur == null) return;
            var list = new List<PackagingDefinition>();
            // Ids already accepted, compared with case ignored, as the maps compare them.
            var have = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < cur.Length; i++)
            {
                var pk = cur[i];
                if (pk == null) continue;
                list.Add(pk);
                have.Add(pk.ID);
            }
            bool added = false;
            foreach (var m in All)
                if (have.Contains(m.Plain.ID) && !have.Contains(m.Id))
                { list.Add(m.Def); added = true; }
            // The array is replaced only when something was added, so later passes leave an
            // extended product alone.
            if (added) p.ValidPackaging = new Il2CppReferenceArray<PackagingDefinition>(list.ToArray());
        }

        public static void Unload()
        {
            // Destroying the holder destroys every cloned prefab beneath it. _done stays set, so
            // TryMake will not make them again.
            if (_holder != null) Object.Destroy(_holder);
        }
    }
}
