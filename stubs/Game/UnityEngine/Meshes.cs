// Stand-in for Unity's meshes and the components that show them: Mesh, CombineInstance, MeshFilter,
// Renderer, MeshRenderer, SkinnedMeshRenderer and ParticleSystemRenderer. A Mesh keeps real vertex,
// normal, uv and per-submesh index data (bounds, merging and the primitives are computed); renderers
// draw nothing, but know their materials and their world bounds.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A transform matrix as its origin and axis images, for points, normals and bounds.</summary>
    internal readonly struct Affine
    {
        public readonly Vector3 O, X, Y, Z;

        public Affine(Matrix4x4 m)
        {
            O = m.MultiplyPoint3x4(Vector3.zero);
            X = m.MultiplyPoint3x4(new Vector3(1f, 0f, 0f)) - O;
            Y = m.MultiplyPoint3x4(new Vector3(0f, 1f, 0f)) - O;
            Z = m.MultiplyPoint3x4(new Vector3(0f, 0f, 1f)) - O;
        }

        public float Det => Vector3.Dot(Vector3.Cross(X, Y), Z);
        public Vector3 Point(Vector3 p) => O + X * p.x + Y * p.y + Z * p.z;
        public Vector3 Vector(Vector3 v) => X * v.x + Y * v.y + Z * v.z;

        /// <summary>A surface normal carried through the matrix (its inverse transpose), unit length.</summary>
        public Vector3 Normal(Vector3 n)
        {
            Vector3 r = Vector3.Cross(Y, Z) * n.x + Vector3.Cross(Z, X) * n.y + Vector3.Cross(X, Y) * n.z;
            return (Det < 0f ? -r : r).normalized;
        }

        /// <summary>The axis-aligned box round the transformed box.</summary>
        public Bounds Box(Bounds b)
        {
            Vector3 e = b.extents, x = X * e.x, y = Y * e.y, z = Z * e.z;
            var ext = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
            return new Bounds(Point(b.center), ext * 2f);
        }
    }

    /// <summary>One mesh to merge; like Unity's, it holds the mesh by instance id, so it is a plain struct.</summary>
    public struct CombineInstance
    {
        int m_MeshInstanceID;
        public Mesh mesh
        {
            get { foreach (Object o in Object.s_All) if (o is Mesh m && m.GetInstanceID() == m_MeshInstanceID) return m; return null; }
            set => m_MeshInstanceID = value == null ? 0 : value.GetInstanceID();
        }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        internal Vector2[] m_Uv = new Vector2[0];
        internal int[][] m_Subs = { new int[0] };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; internal set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;

        static T[] Arr<T>(Il2CppStructArray<T> a) where T : unmanaged => a == null ? new T[0] : (T[])((T[])a).Clone();

        public Il2CppStructArray<Vector3> vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                Vector3[] v = Arr(value);
                if (v.Length > 65535 && indexFormat == IndexFormat.UInt16)
                    throw new ArgumentException("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with 16-bit indices.");
                m_Vertices = v;
                if (m_Normals.Length != v.Length) Array.Resize(ref m_Normals, m_Normals.Length == 0 ? 0 : v.Length);
                if (m_Uv.Length != v.Length) Array.Resize(ref m_Uv, m_Uv.Length == 0 ? 0 : v.Length);
            }
        }

        public Il2CppStructArray<Vector3> normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Channel(Arr(value), "normals"); }
        public Il2CppStructArray<Vector2> uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = Channel(Arr(value), "uv"); }

        T[] Channel<T>(T[] a, string what)
        {
            // A length mismatch throws ArgumentException in this stub, while Unity reports the
            // same message as a logged error and does not throw.
            if (a.Length != 0 && a.Length != m_Vertices.Length)
                throw new ArgumentException("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return a;
        }

        public int subMeshCount
        {
            get => m_Subs.Length;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                int[][] subs = new int[value][];
                for (int i = 0; i < value; i++) subs[i] = i < m_Subs.Length ? m_Subs[i] : new int[0];
                m_Subs = subs;
            }
        }

        /// <summary>Every submesh's triangles, one after the other.</summary>
        public Il2CppStructArray<int> triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_Subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                int[] t = Checked(Arr(value));
                m_Subs = new[] { t };
                RecalculateBounds();
            }
        }

        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])m_Subs[Sub(submesh)].Clone();
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds)
        {
            int[] t = Checked(Arr(triangles));
            int[][] subs = (int[][])m_Subs.Clone();
            subs[Sub(submesh)] = t;
            m_Subs = subs;
            if (calculateBounds) RecalculateBounds();
        }

        int Sub(int submesh)
        {
            // An out-of-range submesh throws here, while Unity logs this message and GetTriangles
            // returns an empty array.
            if (submesh < 0 || submesh >= m_Subs.Length) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return submesh;
        }

        int[] Checked(int[] t)
        {
            // These checks throw ArgumentException in this stub, while Unity reports the same
            // messages as logged errors and does not throw.
            if (t.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in t)
                if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return t;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Merges the meshes (each instance's submesh subMeshIndex) into this one, through their matrices if asked.</summary>
        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool anyNormals = false, anyUv = false;
            for (int k = 0; k < combine.Length; k++)
            {
                Mesh m = combine[k].mesh;
                // A null mesh is skipped silently here, while Unity also skips it but logs an
                // error naming that combine instance.
                if (m == null) continue;
                anyNormals |= m.m_Normals.Length > 0;
                anyUv |= m.m_Uv.Length > 0;
            }
            for (int k = 0; k < combine.Length; k++)
            {
                CombineInstance ci = combine[k];
                Mesh m = ci.mesh;
                if (m == null) continue;
                var a = new Affine(useMatrices ? ci.transform : Matrix4x4.identity);
                int at = verts.Count;
                for (int i = 0; i < m.m_Vertices.Length; i++)
                {
                    verts.Add(a.Point(m.m_Vertices[i]));
                    if (anyNormals) norms.Add(m.m_Normals.Length > 0 ? a.Normal(m.m_Normals[i]) : Vector3.zero);
                    if (anyUv) uvs.Add(m.m_Uv.Length > 0 ? m.m_Uv[i] : Vector2.zero);
                }
                int[] src = m.m_Subs[Math.Clamp(ci.subMeshIndex, 0, m.m_Subs.Length - 1)];
                var tris = new int[src.Length];
                bool flip = a.Det < 0f;
                for (int i = 0; i + 2 < src.Length; i += 3)
                {
                    tris[i] = src[i] + at;
                    tris[i + 1] = (flip ? src[i + 2] : src[i + 1]) + at;
                    tris[i + 2] = (flip ? src[i + 1] : src[i + 2]) + at;
                }
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            if (verts.Count > 65535 && indexFormat == IndexFormat.UInt16)
                throw new ArgumentException("Mesh.CombineMeshes: the result has more than 65535 vertices; set indexFormat to UInt32 first.");
            m_Vertices = verts.ToArray();
            m_Normals = norms.ToArray();
            m_Uv = uvs.ToArray();
            m_Subs = mergeSubMeshes ? new[] { merged.ToArray() } : subs.Count > 0 ? subs.ToArray() : new[] { new int[0] };
            RecalculateBounds();
        }

        static readonly Dictionary<PrimitiveType, Mesh> s_Primitives = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>The shared mesh of a built-in primitive, shaped like Unity's: a unit cube, a cylinder 2 high and 1 across, and so on.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_Primitives.TryGetValue(type, out Mesh kept) && kept != null) return kept;
            var mesh = s_Primitives[type] = new Mesh { name = type.ToString(), hideFlags = HideFlags.DontUnloadUnusedAsset };
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 f in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
                        Face(f * 0.5f, f, 0.5f, v, n, uv, t);
                    break;
                case PrimitiveType.Quad: Face(Vector3.zero, Vector3.back, 0.5f, v, n, uv, t); break;
                // Unity's plane has the same 10 by 10 size, but it is a grid of 121 vertices and
                // 200 triangles, while this one is a single quad of 4 vertices; the lathed shapes
                // also have vertex counts that differ from Unity's.
                case PrimitiveType.Plane: Face(Vector3.zero, Vector3.up, 5f, v, n, uv, t); break;
                case PrimitiveType.Cylinder: Lathe(new[] { new Vector2(0f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, -1f), new Vector2(0f, -1f) }, v, n, uv, t); break;
                default:
                    // Sphere (radius 0.5) and Capsule (height 2, radius 0.5): a half circle, split for the capsule.
                    var p = new List<Vector2>();
                    for (int i = 0; i <= 12; i++)
                    {
                        double a = Math.PI * i / 12;
                        float lift = type == PrimitiveType.Capsule ? (i <= 6 ? 0.5f : -0.5f) : 0f;
                        p.Add(new Vector2(0.5f * (float)Math.Sin(a), 0.5f * (float)Math.Cos(a) + lift));
                        if (type == PrimitiveType.Capsule && i == 6) p.Add(new Vector2(0.5f, -0.5f));
                    }
                    Lathe(p.ToArray(), v, n, uv, t);
                    break;
            }
            mesh.m_Vertices = v.ToArray(); mesh.m_Normals = n.ToArray(); mesh.m_Uv = uv.ToArray(); mesh.m_Subs = new[] { t.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A square of half-size h centred on c, facing along normal, wound clockwise as seen from the front.</summary>
        static void Face(Vector3 c, Vector3 normal, float h, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            Vector3 up = Math.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up;
            Vector3 right = Vector3.Cross(normal, up);
            int b = v.Count;
            v.Add(c - right * h - up * h); v.Add(c - right * h + up * h); v.Add(c + right * h + up * h); v.Add(c + right * h - up * h);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
            for (int i = 0; i < 4; i++) n.Add(normal);
            t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }

        /// <summary>A solid of revolution about y from a profile of (radius, y) points running top to bottom; each profile step gets its own normals.</summary>
        static void Lathe(Vector2[] profile, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            const int sides = 20;
            for (int s = 0; s + 1 < profile.Length; s++)
            {
                Vector2 p0 = profile[s], p1 = profile[s + 1];
                float dx = p1.x - p0.x, dy = p1.y - p0.y, len = (float)Math.Sqrt(dx * dx + dy * dy);
                var pn = new Vector2(-dy / len, dx / len);
                int b = v.Count;
                for (int j = 0; j <= sides; j++)
                {
                    double a = 2 * Math.PI * j / sides;
                    float c = (float)Math.Cos(a), sn = (float)Math.Sin(a);
                    v.Add(new Vector3(p0.x * c, p0.y, p0.x * sn)); v.Add(new Vector3(p1.x * c, p1.y, p1.x * sn));
                    n.Add(new Vector3(pn.x * c, pn.y, pn.x * sn)); n.Add(new Vector3(pn.x * c, pn.y, pn.x * sn));
                    uv.Add(new Vector2(j / (float)sides, 1f - s / (float)(profile.Length - 1))); uv.Add(new Vector2(j / (float)sides, 1f - (s + 1) / (float)(profile.Length - 1)));
                }
                for (int j = 0; j < sides; j++)
                {
                    int a0 = b + j * 2, b0 = a0 + 1, a1 = a0 + 2, b1 = a0 + 3;
                    if (p0.x > 0f) t.AddRange(new[] { a0, a1, b0 });
                    if (p1.x > 0f) t.AddRange(new[] { a1, b1, b0 });
                }
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        bool _own;
        public Mesh sharedMesh { get; set; }

        /// <summary>This filter's own copy of the mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (!_own && sharedMesh != null)
                {
                    Mesh src = sharedMesh;
                    sharedMesh = new Mesh { name = src.name + " Instance", indexFormat = src.indexFormat, bounds = src.bounds, m_Vertices = src.m_Vertices, m_Normals = src.m_Normals, m_Uv = src.m_Uv, m_Subs = src.m_Subs };
                    _own = true;
                }
                return sharedMesh;
            }
            set { sharedMesh = value; _own = true; }
        }

        internal override void Cloned() => _own = false;
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        bool _own;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>A copy of the material slots; assign it back to change them.</summary>
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = value == null ? new Material[0] : (Material[])((Material[])value).Clone(); _own = false; }
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone();
                _materials[0] = value;
                _own = false;
            }
        }

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Il2CppReferenceArray<Material> materials
        {
            get
            {
                if (!_own)
                {
                    var own = new Material[_materials.Length];
                    for (int i = 0; i < own.Length; i++) own[i] = _materials[i] == null ? null : new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                    _materials = own;
                    _own = true;
                }
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material { get => materials.Length > 0 ? _materials[0] : null; set => sharedMaterial = value; }

        internal override void Cloned() { _materials = (Material[])_materials.Clone(); _own = false; }

        /// <summary>The mesh this renderer shows, in its own space.</summary>
        internal virtual Mesh ShownMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The world-space box round the shown mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = ShownMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                return new Affine(transform.localToWorldMatrix).Box(m.bounds);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The world bounds here are this mesh's bounds carried through the object's transform,
        /// with no bones or skinning; Unity takes a skinned renderer's bounds from its own local
        /// bounds and root bone.
        /// </summary>
        internal override Mesh ShownMesh => sharedMesh;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        /// <summary>
        /// With no mesh, bounds here is a zero-size box at the transform's position, while Unity's
        /// particle renderer bounds enclose its particles.
        /// </summary>
        internal override Mesh ShownMesh => null;
    }
}
