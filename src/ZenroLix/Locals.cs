/*
 * Ties a mod's own NPCs into the game's customer network. Keep runs at most every five seconds and
 * refreshes the cached locals when the cache is empty, its first entry is null or it is older than
 * 60 seconds. It then calls Link for each of the mod's NPCs. FindLocals keeps only registry NPCs
 * that have relation data and a Customer component, skipping those whose object also backs an
 * S1API NPC of a type from another assembly. Link joins an NPC to its nearest locals until it has
 * two local connections, plus an unlocked local when none is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ElleFen;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Schedules;

namespace ZenroLix
{
    /// <summary>Every few seconds each of a mod's own NPCs is connected, both ways, to its nearest
    /// local customers in the same region, and to one the player already knows when none of its
    /// connections is known yet.</summary>
    public static class Locals
    {
        public static void Reset()
        {
            _locals.Clear(); _localSet.Clear(); _reported.Clear();
            // _localsAt at -100 forces a refresh on the next Keep, and _next at 0 lets that call
            // run at once.
            _localsAt = -100f; _next = 0f;
        }

        public static void Keep(IList<NPC> ours, string title)
        {
            if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
            // A run at time 12 sets _next to 17, so earlier calls return at once; the timer
            // advances even if linking then throws.
            _next = Time.unscaledTime + 5f;
            try
            {
                if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f) FindLocals();
                if (_locals.Count == 0) return;
                foreach (var s in ours) if (s != null) Link(s, title);
            }
            catch (Exception e)
            {
                // Only the first failure of the run is logged, because Reset does not clear
                // _warned.
                if (!_warned) { _warned = true; Kit.Log?.Warning($"{title}: linking customers to the locals ({e.Message})."); }
            }
        }

        public static void FindLocals()
        {
            _localsAt = Time.unscaledTime;
            _locals.Clear();
            _localSet.Clear();
            // NPCs from other assemblies than the game's are left out.
            var shadows = new HashSet<nint>();
            var src = typeof(NPC).Assembly;
            foreach (var s in S1API.Entities.NPC.All)
            {
                // Collects the objects of S1API NPCs whose type lives outside the game's assembly;
                // registry NPCs on those same objects are skipped below.
                try { if ((object)s != null && s.GetType().Assembly != src && s.gameObject != null) shadows.Add(s.gameObject.Pointer); }
                catch { }
            }
            var reg = NPCManager.NPCRegistry;
            for (int k = 0; reg != null && k < reg.Count; k++)
            {
                var n = reg[k];
                if (n == null || n.gameObject == null || shadows.Contains(n.gameObject.Pointer)) continue;
                // Only customers with relation data count as locals.
                if (n.RelationData == null || n.gameObject.GetComponent<Customer>() == null) continue;
                _locals.Add(n);
                _localSet.Add(n.Pointer);
            }
        }

        /// <summary>
        /// Compares native pointers rather than wrapper references, so two wrappers for the same
        /// NPC match.
        /// </summary>
        public static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].Pointer == n.Pointer) return true;
            return false;
        }

        /// <summary>Connects both ways.</summary>
        public static void Join(NPC me, NPC local)
        {
            var mine = me.RelationData.Connections;
            if (!Has(mine, local)) mine.Add(local);
            var theirs = local.RelationData?.Connections;
            if (theirs != null && !Has(theirs, me)) theirs.Add(me);
        }

        /// <summary>
        /// The number of local connections Link aims for.
        /// </summary>
        public const int Nearest = 2;
        public static float _next;
        public static bool _warned;

        public static float _localsAt = -100f;
        public static readonly List<NPC> _locals = new();
        public static readonly HashSet<nint> _localSet = new();
        public static readonly HashSet<nint> _reported = new();

        // Done once the NPC has two local connections and either it or one of them is known to the player.
        public static void Link(NPC me, string title)
        {
            var rel = me.RelationData;
            var conn = rel?.Connections;
            if (conn == null) return;
            int have = 0; bool related = false;
            for (int i = 0; i < conn.Count; i++)
            {
                var b = conn[i];
                // Only connections in the current local set count, so an NPC tied to three
                // non-local NPCs still has have = 0.
                if (b == null || !_localSet.Contains(b.Pointer)) continue;
                have++;
                if (b.RelationData != null && b.RelationData.Unlocked) related = true;
            }
            // Returns early only when both hold; with two locals but none unlocked, the NPC still
            // goes on to the unlocked-local step.
            if (have >= Nearest && (related || rel.Unlocked)) return;
            var at = me.transform.position;
            // Locals in the same region; all of them when none is.
            var reg = me.Region;
            var pick = new List<NPC>();
            foreach (var l in _locals)
                if (l != null && l.Region == reg) pick.Add(l);
            // When no local shares the region, every local is a candidate, and all are sorted by
            // squared distance from the NPC, nearest first.
            if (pick.Count == 0) pick.AddRange(_locals);
            pick.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
            var added = new List<string>();
            // The nearest first, then one the player knows if none is known yet.
            foreach (var l in pick)
            {
                // Adds from the current count, so with have = 1 only the nearest local not yet
                // connected is joined.
                if (have >= Nearest) break;
                if (Has(conn, l)) continue;
                Join(me, l);
                have++;
                // FindLocals keeps only NPCs with RelationData, and this read relies on that
                // filter.
                if (l.RelationData.Unlocked) related = true;
                added.Add(l.FirstName);
            }
            // If neither the NPC nor any of its local connections is unlocked, the nearest
            // unlocked local not yet connected is added too, which can make three connections.
            if (!related && !rel.Unlocked)
            {
                for (int i = 0; i < pick.Count; i++)
                {
                    var l = pick[i];
                    if (!l.RelationData.Unlocked || Has(conn, l)) continue;
                    Join(me, l);
                    added.Add(l.FirstName + " (you know them)");
                    break;
                }
            }
            // Reports are logged only with dev keys on and only when something was added.
            if (added.Count == 0 || !FortifyApi.DevKeys) return;
            // On the first report for an NPC, also tell whether a sample can be offered.
            string why = "";
            // Add returns false for an NPC already reported, so the sample status is given once
            // per NPC until Reset.
            if (_reported.Add(me.Pointer))
            {
                try
                {
                    var cust = me.GetComponent<Customer>();
                    string invalidBecause = null;
                    // The message quotes the ref argument as the reason when no sample is
                    // possible.
                    bool canSample = cust != null && cust.SampleOptionValid(ref invalidBecause);
                    why = rel.Unlocked ? " Already a customer."
                        : canSample ? " A sample can be offered now."
                        : " No sample yet: " + invalidBecause + ".";
                }
                catch (Exception e) { why = " (sample check: " + e.Message + ")"; }
            }
            Kit.Log?.Msg($"{title}: {me.FirstName} knows {string.Join(", ", added)}.{why}");
        }

    }
}
