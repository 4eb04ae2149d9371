/*
 * Turns a binary glTF byte array into a Unity GameObject hierarchy. Load checks the header, reads
 * the JSON chunk, finds the binary chunk and builds all materials first. It then calls BuildNode
 * on each root node, which recurses into children and builds each mesh once per load through a
 * shared cache. BuildMesh merges primitives into sub-meshes, reading vertices through ReadFloats
 * and indices through ReadIndices. Both readers address the one byte array by offsets counted from
 * the binary chunk's start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ZenroLix;

/// <summary>
/// Loads .glb models. Only nodes and meshes come across, mirrored on Z from glTF's axes into Unity's.
///
/// The materials are rebuilt by hand from <c>pbrMetallicRoughness</c> and the emissive factor
/// (scaled by <c>KHR_materials_emissive_strength</c> where present).
/// </summary>
public static class GltfLoader
{
	/// <summary>
	/// Reads a model out of the embedded resources under <see cref="Kit.ModelResourcePrefix"/>.
	/// </summary>
	public static GameObject LoadEmbedded(string fileName, Transform parent)
	{
		using var s = Schedule2.Res.Open(Kit.ModelResourcePrefix + fileName)
			?? throw new FileNotFoundException("Embedded model missing: " + fileName);
		using var m = new MemoryStream();
		s.CopyTo(m);
		return Load(m.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
	}

	/// <summary>A file that isn't a GLB fails loudly rather than loading as nothing.</summary>
	public static GameObject Load(byte[] glb, string name, Transform parent)
	{
		// A GLB opens with a 12-byte header and then the JSON chunk's 8-byte header, so the JSON
		// text starts at byte 20 and its length sits at byte 12.
		if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67u)
			throw new InvalidDataException("Not a GLB file");

		int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
		var json = Encoding.UTF8.GetString(glb, 20, jsonLen);
		// E.g. a jsonLen of 1000 puts binary data at 20 + 1000 + 8 = 1028; every accessor offset
		// is added to this.
		int bin = 20 + jsonLen + 8; // skip the BIN chunk header
		using var doc = JsonDocument.Parse(json);
		var root = doc.RootElement;

		var materials = BuildMaterials(root);
		var meshCache = new Dictionary<int, (Mesh mesh, Material[] materials)>();

		var go = new GameObject(name);
		go.transform.SetParent(parent, false);

		var nodes = root.GetProperty("nodes");
		var asChild = new HashSet<int>();
		// A node listed as another node's child is built under that parent, so only the rest hang
		// from the returned object.
		for (int i = 0; i < nodes.GetArrayLength(); i++)
			if (nodes[i].TryGetProperty("children", out var kids))
				foreach (var k in kids.EnumerateArray()) asChild.Add(k.GetInt32());

		for (int n = 0; n < nodes.GetArrayLength(); n++)
			if (!asChild.Contains(n)) BuildNode(root, nodes, n, go.transform, glb, bin, materials, meshCache);

		return go;
	}

	public static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent,
		byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh mesh, Material[] materials)> meshCache)
	{
		var node = nodes[index];
		var go = new GameObject(node.TryGetProperty("name", out var nm) ? nm.GetString() : $"node{index}");
		var t = go.transform;
		t.SetParent(parent, false);

		// Mirroring on Z negates the Z of positions; the matching rotation change negates the
		// quaternion's X and Y and keeps Z and W.
		if (node.TryGetProperty("translation", out var tr))
			t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
		if (node.TryGetProperty("rotation", out var ro))
			t.localRotation = new Quaternion(-ro[0].GetSingle(), -ro[1].GetSingle(), ro[2].GetSingle(), ro[3].GetSingle());
		if (node.TryGetProperty("scale", out var sc))
			t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

		if (node.TryGetProperty("mesh", out var meshIdx))
		{
			int mi = meshIdx.GetInt32();
			// The cache lives for this load only, so nodes sharing a mesh index share one Mesh and
			// one set of materials.
			if (!meshCache.TryGetValue(mi, out var built)) built = meshCache[mi] = BuildMesh(root, mi, glb, bin, materials);
			go.AddComponent<MeshFilter>().sharedMesh = built.mesh;
			var mr = go.AddComponent<MeshRenderer>();
			var arr = new Il2CppReferenceArray<Material>(built.materials.Length);
			for (int i = 0; i < built.materials.Length; i++) arr[i] = built.materials[i];
			mr.sharedMaterials = arr;
		}

		if (node.TryGetProperty("children", out var children))
			foreach (var c in children.EnumerateArray())
				BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, meshCache);
	}

	public static (Mesh mesh, Material[] materials) BuildMesh(JsonElement root, int meshIndex,
		byte[] glb, int bin, Material[] materials)
	{
		var meshJson = root.GetProperty("meshes")[meshIndex];
		var prims = meshJson.GetProperty("primitives");

		// Unity meshes take one vertex buffer and one index buffer, so the primitives are merged
		// into sub-meshes of a single mesh — which keeps each part on its own material.
		var verts = new List<Vector3>();
		var normals = new List<Vector3>();
		var uvs = new List<Vector2>();
		var tris = new List<int[]>();
		var mats = new List<Material>();

		foreach (var prim in prims.EnumerateArray())
		{
			var attrs = prim.GetProperty("attributes");
			// Where this primitive's vertices start in the merged lists; its indices are shifted
			// by this below.
			int baseVertex = verts.Count;

			var pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int count);
			for (int i = 0; i < count; i++)
				verts.Add(new Vector3(pos[i * 3], pos[i * 3 + 1], -pos[i * 3 + 2]));

			// Normals get the same Z mirror as positions; a primitive without normals gets up
			// vectors, so the list stays as long as verts.
			if (attrs.TryGetProperty("NORMAL", out var na))
			{
				var nrm = ReadFloats(root, na.GetInt32(), glb, bin, out _);
				for (int i = 0; i < count; i++)
					normals.Add(new Vector3(nrm[i * 3], nrm[i * 3 + 1], -nrm[i * 3 + 2]));
			}
			else for (int i = 0; i < count; i++) normals.Add(Vector3.up);

			if (attrs.TryGetProperty("TEXCOORD_0", out var ua))
			{
				// glTF's V runs the other way up to Unity's.
				var uv = ReadFloats(root, ua.GetInt32(), glb, bin, out _);
				// E.g. a V of 0.25 becomes 0.75; without TEXCOORD_0 every vertex gets (0,0).
				for (int i = 0; i < count; i++) uvs.Add(new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]));
			}
			else for (int i = 0; i < count; i++) uvs.Add(Vector2.zero);

			int[] idx;
			if (prim.TryGetProperty("indices", out var ia))
				idx = ReadIndices(root, ia.GetInt32(), glb, bin);
			else
			{
				idx = new int[count];
				for (int i = 0; i < count; i++) idx[i] = i;
			}
			// The winding flips with the Z mirror, so the front faces have to follow it.
			for (int i = 0; i + 2 < idx.Length; i += 3) { (idx[i], idx[i + 1], idx[i + 2]) = (idx[i] + baseVertex, idx[i + 2] + baseVertex, idx[i + 1] + baseVertex); }
			// Each triangle (a, b, c) is now (a + baseVertex, c + baseVertex, b + baseVertex),
			// e.g. (0, 1, 2) with baseVertex 4 becomes (4, 6, 5).
			tris.Add(idx);

			int m = prim.TryGetProperty("material", out var ma) ? ma.GetInt32() : -1;
			// A missing or out-of-range material index falls back to a grey default.
			mats.Add(m >= 0 && m < materials.Length ? materials[m] : Models.Mat("gltf_default", Color.gray, 0f, 0.3f, null));
		}

		var mesh = new Mesh { name = "HTF_" + meshIndex };
		// Above 65000 vertices the mesh switches to 32-bit indices, because Unity's default 16-bit
		// format can't address past 65535.
		if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
		mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
		mesh.normals = new Il2CppStructArray<Vector3>(normals.ToArray());
		mesh.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
		// One sub-mesh per primitive, in the same order as mats, so sub-mesh i renders with
		// material i.
		mesh.subMeshCount = tris.Count;
		for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(new Il2CppStructArray<int>(tris[i]), i);
		mesh.RecalculateBounds();
		mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
		return (mesh, mats.ToArray());
	}

	/// <summary>glTF's own default is white, so a material with no pbrMetallicRoughness block isn't {0,0,0,0}.</summary>
	public static Material[] BuildMaterials(JsonElement root)
	{
		if (!root.TryGetProperty("materials", out var mats)) return Array.Empty<Material>();
		var result = new Material[mats.GetArrayLength()];
		for (int i = 0; i < result.Length; i++)
		{
			var m = mats[i];
			string name = m.TryGetProperty("name", out var n) ? n.GetString() : "mat" + i;
			var color = Color.white;
			// Both factors default to 1 when absent.
			float metallic = 1f, roughness = 1f;

			if (m.TryGetProperty("pbrMetallicRoughness", out var pbr))
			{
				if (pbr.TryGetProperty("baseColorFactor", out var bc))
					color = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
				if (pbr.TryGetProperty("metallicFactor", out var me)) metallic = me.GetSingle();
				if (pbr.TryGetProperty("roughnessFactor", out var ro)) roughness = ro.GetSingle();
			}

			Color? glow = null;
			if (m.TryGetProperty("emissiveFactor", out var em))
			{
				float strength = 1f;
				if (m.TryGetProperty("extensions", out var ext)
					&& ext.TryGetProperty("KHR_materials_emissive_strength", out var es)
					&& es.TryGetProperty("emissiveStrength", out var sv)) strength = sv.GetSingle();
				// Strength is capped at 8 and then halved, e.g. factor (1, 0.5, 0) at strength 4
				// gives (2, 1, 0); a largest channel of 0.001 or less means no glow.
				var e = new Color(em[0].GetSingle(), em[1].GetSingle(), em[2].GetSingle()) * Mathf.Min(strength, 8f) * 0.5f;
				if (e.maxColorComponent > 0.001f) glow = e;
			}

			// Roughness is passed as 1 - roughness, e.g. 0.3 becomes 0.7.
			result[i] = Models.Mat("glb_" + name, color, metallic, 1f - roughness, glow);
		}
		return result;
	}

	public static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
	{
		var acc = root.GetProperty("accessors")[accessor];
		count = acc.GetProperty("count").GetInt32();
		int comps = Components(acc.GetProperty("type").GetString());
		var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
		// The binary chunk start plus the buffer view's and the accessor's offsets, each 0 when
		// absent.
		int at = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0)
			+ (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
		// Without byteStride the elements are packed, e.g. VEC3 takes 3 * 4 = 12 bytes; every
		// component is read as a 4-byte float.
		int stride = view.TryGetProperty("byteStride", out var st) ? st.GetInt32() : comps * 4;

		var data = new float[count * comps];
		for (int i = 0; i < count; i++)
			for (int c = 0; c < comps; c++)
				data[i * comps + c] = BitConverter.ToSingle(glb, at + i * stride + c * 4);
		return data;
	}

	public static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
	{
		var acc = root.GetProperty("accessors")[accessor];
		int count = acc.GetProperty("count").GetInt32();
		int type = acc.GetProperty("componentType").GetInt32();
		var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
		int at = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0)
			+ (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);

		// componentType 5121 reads one byte per index, 5123 an unsigned 16-bit value and anything
		// else 32 bits, each packed at its own size.
		var data = new int[count];
		for (int i = 0; i < count; i++)
			data[i] = type switch
			{
				5121 => glb[at + i],
				5123 => BitConverter.ToUInt16(glb, at + i * 2),
				_ => (int)BitConverter.ToUInt32(glb, at + i * 4),
			};
		return data;
	}

	/// <summary>
	/// Unknown types count as one component.
	/// </summary>
	public static int Components(string type) => type switch
	{
		"SCALAR" => 1,
		"VEC2" => 2,
		"VEC3" => 3,
		"VEC4" => 4,
		_ => 1,
	};
}
