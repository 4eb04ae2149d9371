/*
 * Produces the active save's creation stamp, judges whether a mod's file belongs to an older game,
 * and moves such files aside.
 */
using System;
using System.IO;
using MelonLoader;

// Telling a game's save apart from an older game's leftovers.
//
// Every mod writes one small file per host save, named after the save folder,
// so a new game reusing the same slot would pick up the old game's file. The
// stamp is the active save's creation time; each mod stores it when it writes
// its file and tests IsStale with the stored stamp before it reads one.
namespace ElleFen
{
    public static class SaveStamp
    {
        public static string Current()
        {
            try
            {
                Il2CppScheduleOne.Persistence.SaveInfo info = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.ActiveSaveInfo;
                if (info == null) return "";
                long ticks = info.DateCreated.Ticks;
                // The stamp is the tick count in decimal; no load manager, no active save, or zero
                // ticks give an empty stamp.
                return ticks > 0 ? ticks.ToString() : "";
            }
            catch { return ""; }
        }

        // A stored stamp is stale when it differs from the current one. A file
        // with no stamp is stale when it was last written more than two minutes
        // before the active save was created. Anything unanswerable reads as
        // "not stale".
        public static bool IsStale(string path, string stored)
        {
            try
            {
                string current = Current();
                // With no current stamp, or no file, nothing counts as stale.
                if (current.Length == 0 || path == null || !File.Exists(path)) return false;
                if (!string.IsNullOrEmpty(stored)) return stored != current;
                Il2CppScheduleOne.Persistence.SaveInfo info = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.ActiveSaveInfo;
                DateTime created = new DateTime(info.DateCreated.Ticks);
                bool utc = false;
                try { utc = info.DateCreated.Kind == Il2CppSystem.DateTimeKind.Utc; } catch { }
                // With a save created at 12:00, a file last written at 11:57 is stale and one
                // written at 11:59 is not. The write time is read in UTC only when DateCreated is
                // marked UTC.
                return (utc ? File.GetLastWriteTimeUtc(path) : File.GetLastWriteTime(path)) < created - TimeSpan.FromMinutes(2);
            }
            catch { return false; }
        }

        // Set a dead file aside for one more game instead of deleting it.
        public static void Retire(string path)
        {
            try
            {
                string to = path + ".previous-game";
                // Only one earlier generation is kept, because an existing .previous-game file is
                // replaced; failures are ignored.
                if (File.Exists(to)) File.Delete(to);
                File.Move(path, to);
            }
            catch { }
        }
    }
}
