// Stand-in for the optional companion mod (assembly EldeLio.Schedule2, namespace HoldTheFort): the
// public API the mod's link reaches when the companion is loaded. It is another program; this
// stand-in keeps what it is given and answers from that. The host loads it only when asked and
// sets its level, dev switch and use key.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HoldTheFort
{
    public static class FortifyApi
    {
        public static int Level { get; set; } = 3;
        public static string Version { get; set; } = "2.4.0";
        public static bool DevKeys { get; set; }
        public static KeyCode UseKey { get; set; } = KeyCode.F;

        public static readonly List<string> Events = new List<string>();
        public static readonly Dictionary<string, (Vector3 c, float r, float lot)> Reserved = new Dictionary<string, (Vector3, float, float)>();
        public static readonly Dictionary<string, (Func<Vector3, bool> inside, Transform frame)> BuildAreas = new Dictionary<string, (Func<Vector3, bool>, Transform)>();
        public static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new Dictionary<string, Func<Vector3, bool>>();
        public static readonly Dictionary<string, (Vector3 c, float r)> Clearings = new Dictionary<string, (Vector3, float)>();
        public static readonly Dictionary<string, (Vector3 p, float yaw)> Trucks = new Dictionary<string, (Vector3, float)>();
        public static readonly List<(string, AudioClip)> Songs = new List<(string, AudioClip)>();
        public static (Vector3 from, Vector3 at)? View;

        public static IReadOnlyList<(string, AudioClip)> YourSongs => Songs;

        public static void LogEvent(string kind, string place, int crew, string outcome) => Events.Add(kind + " at " + place + ", crew " + crew + ": " + outcome);
        public static void ReserveArea(string key, Vector3 c, float r, float lot) => Reserved[key] = (c, r, lot);
        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform frame) => BuildAreas[key] = (inside, frame);
        public static void RemoveBuildArea(string key) => BuildAreas.Remove(key);
        public static void AddShelter(string key, Func<Vector3, bool> inside) => Shelters[key] = inside;
        public static void RemoveShelter(string key) => Shelters.Remove(key);
        public static void AddTreeClearing(string key, Vector3 c, float r) => Clearings[key] = (c, r);
        public static void RemoveTreeClearing(string key) => Clearings.Remove(key);

        public static bool ParkFoodTruck(string key, Vector3 p, float yaw) { Trucks[key] = (p, yaw); return true; }

        public static void ReleaseFoodTruck(string key) => Trucks.Remove(key);
        public static bool FoodTruckParkedBy(string key) => Trucks.ContainsKey(key);
        public static void DevView(Vector3 from, Vector3 at) => View = (from, at);
        public static void DevViewEnd() => View = null;
    }

    static class InputUtil
    {
        internal static bool Suppressed;
    }
}
