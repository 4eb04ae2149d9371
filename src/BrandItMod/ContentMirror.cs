/*
 * Reads S1API's product-look registry through reflection and copies each look registered for a
 * plain pack onto that pack's branded twin, with the same owner, product and profile. Tick is the
 * entry point; it waits until packs exist and rescans only when the combined entry count of the
 * two private dictionaries differs from the last scan. Collect turns dictionary entries into
 * pending registrations and skips pairs already present or already mirrored. Reflected members are
 * cached on first use, and any failure sets _failed, which stops every later tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using S1API.Products;
using Il2CppScheduleOne.Core.Items.Framework;

// Mirrors modded product looks into branded packs, from one place, for every kind of pack:
// each registration S1API holds for a plain pack is registered again for its branded twin.

namespace BrandItMod
{
    public static class ContentMirror
    {
        /// <summary>
        /// Reflection handles, filled on the first scan and reused afterwards.
        /// </summary>
        public static FieldInfo _regs, _kinds;
        public static PropertyInfo _key, _owner, _profile, _pid, _pack;
        public static bool _failed;
        /// <summary>
        /// Counts are never negative, so -1 forces a scan on the first tick.
        /// </summary>
        public static int _seen = -1;
        /// <summary>
        /// Counts successful registrations only; a registration that throws is skipped silently.
        /// </summary>
        public static int Mirrored;
        public static readonly HashSet<string> Done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Tick()
        {
            if (_failed || Packs.All.Count == 0) return;
            try
            {
                Type t = typeof(ProductPackagingContentProfileRegistry);
                // Looked up once; if either field is missing the throw lands in the catch below
                // and turns mirroring off for the session.
                if (_regs == null)
                {
                    _regs = t.GetField("Registrations", BindingFlags.NonPublic | BindingFlags.Static);
                    _kinds = t.GetField("KindRegistrations", BindingFlags.NonPublic | BindingFlags.Static);
                    if (_regs == null || _kinds == null) throw new Exception("registry layout changed");
                }
                IDictionary regs = (IDictionary)_regs.GetValue(null);
                IDictionary kinds = (IDictionary)_kinds.GetValue(null);
                // nothing new unless the registry counts changed
                if (regs.Count + kinds.Count == _seen) return;
                // Entries are gathered into a list before any registering, so no registration
                // happens while Collect is enumerating the dictionaries.
                List<(bool kind, string owner, string stock, string color, ProductPackagingContentProfile prof)> todo = new List<(bool, string, string, string, ProductPackagingContentProfile)>();
                Collect(regs, false, todo);
                Collect(kinds, true, todo);
                foreach (var m in todo)
                {
                    try
                    {
                        if (m.kind) ProductPackagingContentProfileRegistry.RegisterForProductKind(m.owner, m.stock, m.color, m.prof);
                        else ProductPackagingContentProfileRegistry.Register(m.owner, m.stock, m.color, m.prof);
                        Mirrored++;
                    }
                    catch {}
                }
                // The count is taken after registering, so the newly added branded entries are
                // included and do not trigger a rescan next tick.
                _seen = regs.Count + kinds.Count;
                if (todo.Count > 0) ZenroLix.Kit.Log?.Msg("Brand It: " + todo.Count + " modded product look(s) now show in branded packaging too.");
            }
            catch (Exception e)
            {
                _failed = true;
                ZenroLix.Kit.Log?.Warning("Brand It: modded product looks in branded packs (" + e.Message + ").");
            }
        }

        /// <summary>
        /// The first pass records every existing "product|pack" key, and the second queues a
        /// branded copy of each entry whose pack has a twin: for "P|jar", "P|" plus the jar twin's
        /// id is queued unless that key already exists or Done already has it.
        /// </summary>
        public static void Collect(IDictionary d, bool kind, List<(bool, string, string, string, ProductPackagingContentProfile)> todo)
        {
            HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<object> src = new List<object>();
            foreach (object e in d)
            {
                object v = ((DictionaryEntry)e).Value;
                if (v == null) continue;
                // The property handles come from the first non-null value's type and are reused
                // for both dictionaries, so both must hold values of that type.
                if (_key == null)
                {
                    Type vt = v.GetType();
                    _key = vt.GetProperty("Key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _owner = vt.GetProperty("OwnerId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _profile = vt.GetProperty("Profile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Type kt = _key.PropertyType;
                    _pid = kt.GetProperty("ProductId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _pack = kt.GetProperty("PackagingId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                object key = _key.GetValue(v);
                have.Add((string)_pid.GetValue(key) + "|" + (string)_pack.GetValue(key));
                src.Add(v);
            }
            foreach (object v in src)
            {
                object key = _key.GetValue(v);
                string pid = (string)_pid.GetValue(key), pack = (string)_pack.GetValue(key);
                // The pack id is tried as given, then lower-cased.
                Packs.Made m = Packs.OfPlain(pack) ?? Packs.OfPlain(pack?.ToLowerInvariant());
                if (m == null) continue; // not a pack we brand
                string twin = pid + "|" + m.Id;
                if (have.Contains(twin)) continue;
                // The "k:" and "p:" prefixes keep product-kind and per-product registrations of
                // the same pair tracked apart.
                if (!Done.Add((kind ? "k:" : "p:") + twin)) continue;
                todo.Add((kind, (string)_owner.GetValue(v), pid, m.Id, (ProductPackagingContentProfile)_profile.GetValue(v)));
            }
        }
    }
}
