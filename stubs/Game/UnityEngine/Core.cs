// Stand-in for Unity's global services: Time, Screen, Cursor, Application, Random and Resources.
// The clock moves only when the host steps a frame (StandIn.Engine.Step); Random is a seedable
// System.Random; Resources scans the live objects and unloads unreferenced assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }

    public static class Random
    {
        internal static System.Random s_Rng = new System.Random();

        /// <summary>An int from min (inclusive) to max (exclusive); min when max is not above it.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_Rng.Next(minInclusive, maxExclusive);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(true);

        /// <summary>
        /// Destroys every texture, material, mesh, sprite and audio clip that nothing keeps: kept are those
        /// reached through the fields of the game objects, their components and the scriptable objects,
        /// and those flagged DontUnloadUnusedAsset (a managed static field keeps nothing, as under IL2CPP).
        /// </summary>
        public static void UnloadUnusedAssets()
        {
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var work = new Stack<object>();
            foreach (Object o in Object.s_All)
                if (o is GameObject || o is Component || o is ScriptableObject || (o.hideFlags & HideFlags.DontUnloadUnusedAsset) != 0)
                    if (seen.Add(o)) work.Push(o);
            while (work.Count > 0)
            {
                object o = work.Pop();
                Type t = o.GetType();
                if (o is Array || o is IEnumerable && t.Namespace != null && t.Namespace.StartsWith("System"))
                {
                    foreach (object e in (IEnumerable)o) Visit(e, seen, work);
                    continue;
                }
                for (; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (HasRefs(f.FieldType)) Visit(f.GetValue(o), seen, work);
            }
            foreach (Object o in Object.s_All.ToArray())
                if (!seen.Contains(o) && (o is Texture || o is Material || o is Mesh || o is Sprite || o is AudioClip))
                    Object.DestroyImmediate(o);
        }

        static void Visit(object v, HashSet<object> seen, Stack<object> work)
        {
            if (v == null || v is string || v is MemberInfo || v is Delegate || v is Assembly || !HasRefs(v.GetType())) return;
            if (v is Array a && !HasRefs(a.GetType().GetElementType())) return;
            if (v is Object u && u.m_Destroyed) return;
            if (v.GetType().IsValueType || seen.Add(v)) work.Push(v);
        }

        static readonly Dictionary<Type, bool> s_HasRefs = new Dictionary<Type, bool>();

        /// <summary>False for the types whose values can hold no object reference (numbers, plain structs).</summary>
        static bool HasRefs(Type t)
        {
            if (!t.IsValueType) return true;
            if (t.IsPrimitive || t.IsEnum || t.IsPointer) return false;
            if (s_HasRefs.TryGetValue(t, out bool has)) return has;
            s_HasRefs[t] = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (HasRefs(f.FieldType)) has = true;
            return s_HasRefs[t] = has;
        }
    }
}
