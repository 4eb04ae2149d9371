/*
 * Lets mods freeze NPCs by recording their movement components in Held and installing Harmony
 * patches that consult the set on every call. Set, IsHeld and Reset manage the set; Patch has to
 * run before any pin has an effect. Each patch is installed in its own try, so a missing method
 * leaves the others working. The prefixes return true, which lets the game run normally, for
 * unpinned NPCs and on any exception, and false to skip the original for pinned ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using MelonLoader;

// Frozen-NPC pinning.
//
// A pin is a set of NPC movement pointers that the game's own tick must leave
// alone: patches skip Warp for a pinned NPC, report its velocity as zero, accept
// its position as valid and keep its movement animation idle.
namespace ElleFen
{
    public static class Pins
    {
        /// <summary>
        /// Keyed by the native pointer of each NPCMovement, so any managed wrapper of the same
        /// component matches.
        /// </summary>
        public static readonly HashSet<IntPtr> Held = new HashSet<IntPtr>();

        public static void Set(NPC npc, bool on)
        {
            try
            {
                NPCMovement mv = npc != null ? npc.Movement : null;
                if (mv == null) return;
                // Adding twice or removing an unpinned NPC is harmless; an NPC without a Movement
                // cannot be pinned.
                if (on) Held.Add(mv.Pointer); else Held.Remove(mv.Pointer);
            }
            catch { }
        }

        public static bool IsHeld(NPC npc)
        {
            try
            {
                NPCMovement mv = npc != null ? npc.Movement : null;
                return mv != null && Held.Contains(mv.Pointer);
            }
            catch { return false; }
        }

        public static void Reset()
        {
            Held.Clear();
        }

        public static void Patch(Harmony h)
        {
            if (h == null) return;
            Type movement = typeof(NPCMovement);

            // Every declared Warp overload is patched on its own, each with its
            // exact MethodInfo.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(movement))
            {
                try
                {
                    // Every Warp and Warp_Client overload gets WarpPrefix. Only a bool-returning
                    // IsNPCPositionValid gets ValidPrefix, because that prefix writes a bool
                    // result.
                    if (m.Name == "Warp" || m.Name == "Warp_Client") h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), "WarpPrefix"));
                    else if (m.Name == "IsNPCPositionValid" && m.ReturnType == typeof(bool)) h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), "ValidPrefix"));
                }
                catch { /* a renamed or overloaded shape just stays unpatched */ }
            }

            // A pinned NPC reports no velocity.
            try
            {
                MethodInfo getter = AccessTools.DeclaredPropertyGetter(movement, "Velocity");
                if (getter != null) h.Patch(getter, postfix: new HarmonyMethod(typeof(Pins), "VelocityPostfix"));
            }
            catch { }

            // A pinned NPC's movement animation is held still.
            try
            {
                MethodInfo anim = AccessTools.DeclaredMethod(typeof(NPCAnimation), "UpdateMovementAnimation");
                if (anim != null) h.Patch(anim, prefix: new HarmonyMethod(typeof(Pins), "AnimPrefix"));
            }
            catch { }
        }

        public static bool WarpPrefix(NPCMovement __instance)
        {
            try
            {
                // Returning false skips the warp for a pinned NPC; a null instance runs the
                // original.
                return __instance == null || !Held.Contains(__instance.Pointer);
            }
            catch { return true; }
        }

        public static void VelocityPostfix(NPCMovement __instance, ref Vector3 __result)
        {
            try
            {
                // This runs after the real getter, so whatever the getter computed is overwritten
                // with zero.
                if (__instance != null && Held.Contains(__instance.Pointer)) __result = Vector3.zero;
            }
            catch { }
        }

        public static bool AnimPrefix(NPCAnimation __instance)
        {
            try
            {
                NPC npc = __instance != null ? __instance.npc : null;
                if (npc == null || !IsHeld(npc)) return true;
                AvatarAnimation anim = npc.Avatar != null ? npc.Avatar.Animation : null;
                if (anim != null)
                {
                    // Zero motion, direction and strafe are written on every call, and then
                    // returning false skips the game's own update for this NPC.
                    anim.SetMotion(Vector3.zero, false);
                    anim.SetDirection(0f);
                    anim.SetStrafe(0f);
                }
                return false;
            }
            catch { return true; }
        }

        public static bool ValidPrefix(NPCMovement __instance, ref bool __result)
        {
            try
            {
                if (__instance == null || !Held.Contains(__instance.Pointer)) return true;
                // A pinned NPC's position always reports as valid, and the original check is
                // skipped.
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }
}
