/*
 * Gives this library an optional bridge to the FortifyApi in another mod's assembly. Present scans
 * the loaded assemblies once for that assembly and also requires its Level to be at least 3, then
 * caches the answer. Every other member forwards one call and is marked NoInlining, so the
 * reference to the other assembly is resolved only when that member is compiled at its first call.
 * Only Level catches, so the other forwarders throw when the assembly is missing, and Present is
 * the check to make first. Suppress reaches the other assembly purely by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HoldTheFort;
using UnityEngine;

namespace ElleFen
{
    public static class PrivonorLink
    {
        /// <summary>
        /// Cache for Present: -1 means not yet computed, 0 means absent or too low a level, and 1
        /// means usable; once it is 0 or 1, nothing here recomputes it.
        /// </summary>
        public static int _present = -1;

        public static bool Present
        {
            get
            {
                if (_present >= 0)
                {
                    return _present == 1;
                }
                // It is set to 0 before the scan, so an exception, or a reentrant read during the
                // scan, answers false instead of repeating the work.
                _present = 0;
                try
                {
                    // Assemblies are matched by simple name, so any version of the assembly
                    // counts.
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (a.GetName().Name == "EldeLio.Schedule2")
                        {
                            // Finding the assembly is not enough: a Level of 2, or 0 when Level
                            // fails, still caches absent.
                            _present = Level() >= 3 ? 1 : 0;
                            break;
                        }
                    }
                }
                catch
                {
                    _present = 0;
                }
                return _present == 1;
            }
        }

        /// <summary>
        /// The try here also covers the type-load failure raised while LevelInner is compiled, so a
        /// missing assembly and a throwing property both come back as 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Level()
        {
            try
            {
                return LevelInner();
            }
            catch
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int LevelInner()
        {
            return HoldTheFort.FortifyApi.Level;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Version()
        {
            return HoldTheFort.FortifyApi.Version;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DevKeys()
        {
            return HoldTheFort.FortifyApi.DevKeys;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static KeyCode UseKey()
        {
            return HoldTheFort.FortifyApi.UseKey;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogEvent(string kind, string place, int crew, string outcome)
        {
            HoldTheFort.FortifyApi.LogEvent(kind, place, crew, outcome);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IReadOnlyList<(string, AudioClip)> Songs()
        {
            return HoldTheFort.FortifyApi.YourSongs;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReserveArea(string key, Vector3 c, float r, float lot)
        {
            HoldTheFort.FortifyApi.ReserveArea(key, c, r, lot);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform frame)
        {
            HoldTheFort.FortifyApi.AddBuildArea(key, inside, frame);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveBuildArea(string key)
        {
            HoldTheFort.FortifyApi.RemoveBuildArea(key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddShelter(string key, Func<Vector3, bool> inside)
        {
            HoldTheFort.FortifyApi.AddShelter(key, inside);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveShelter(string key)
        {
            HoldTheFort.FortifyApi.RemoveShelter(key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddTreeClearing(string key, Vector3 c, float r)
        {
            HoldTheFort.FortifyApi.AddTreeClearing(key, c, r);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveTreeClearing(string key)
        {
            HoldTheFort.FortifyApi.RemoveTreeClearing(key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ParkFoodTruck(string key, Vector3 p, float yaw)
        {
            return HoldTheFort.FortifyApi.ParkFoodTruck(key, p, yaw);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReleaseFoodTruck(string key)
        {
            HoldTheFort.FortifyApi.ReleaseFoodTruck(key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FoodTruckParkedBy(string key)
        {
            return HoldTheFort.FortifyApi.FoodTruckParkedBy(key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DevView(Vector3 from, Vector3 at)
        {
            HoldTheFort.FortifyApi.DevView(from, at);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DevViewEnd()
        {
            HoldTheFort.FortifyApi.DevViewEnd();
        }

        /// <summary>
        /// Sets a public or private static Suppressed field on HoldTheFort.InputUtil without a
        /// compile-time reference, so it runs whether or not Present holds. It does nothing when
        /// the assembly, type or field is absent, and it never touches Keys.Suppressed in this
        /// library.
        /// </summary>
        public static void Suppress(bool on)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == "EldeLio.Schedule2")
                {
                    Type t = a.GetType("HoldTheFort.InputUtil");
                    FieldInfo f = t == null ? null : t.GetField("Suppressed", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    f?.SetValue(null, on);
                    break;
                }
            }
        }
    }
}
