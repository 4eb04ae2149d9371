/*
 * Holds the state for both directions of the channel. Set and Get work on the host's Local map,
 * which Update publishes every half second; on a guest, Get reads lobby data instead. On a guest,
 * Request raises a per-key sequence number and writes member data, which the host's Update polls
 * for every key registered with Listen or Queue. Take drains the queue for one key.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using UnityEngine;

// Shared authority: where players co-author state, the host is the only writer
// and guests send their intent upstream.
//
// The channel is Steam lobby data under one privonor_ keyspace. The host publishes
// its values as lobby data whenever they change; a guest writes a request as its
// own lobby member data, "<seq>|<value>" under privonor_rq_<key>, and the host reads
// each member's requests and queues every new sequence number for the mods to
// take. Outside a lobby, and on the host itself, a request is queued locally.
namespace ElleFen
{
    public static class Shared
    {
        public const string Prefix = "privonor_";

        // Host side: what this peer is writing. Values are the protocol strings;
        // Request() is the only thing that sends, Get() is the only thing that
        // reads, and the mods never see Steamworks.
        public static readonly Dictionary<string, string> Local = new Dictionary<string, string>();
        /// <summary>
        /// The last value Steam accepted per key. A failed SetLobbyData leaves this unchanged, so
        /// the same value is tried again on the next flush.
        /// </summary>
        public static readonly Dictionary<string, string> Sent = new Dictionary<string, string>();

        // Guest side
        public static readonly Dictionary<string, (string, float)> Read = new Dictionary<string, (string, float)>();
        public static readonly Dictionary<string, int> MySeq = new Dictionary<string, int>();
        /// <summary>
        /// Holds at most 20 values per key. Any key present here is polled for guest requests on
        /// the next flush.
        /// </summary>
        public static readonly Dictionary<string, List<string>> Inbox = new Dictionary<string, List<string>>();
        // Last request sequence seen per lobby member and key.
        public static readonly Dictionary<string, int> SeenSeq = new Dictionary<string, int>();
        /// <summary>
        /// Grows from the Inbox keys on each flush and is emptied only by Reset.
        /// </summary>
        public static readonly HashSet<string> Watched = new HashSet<string>();

        public static float _nextFlush;

        // Host-side write of one value; Update() publishes it.
        public static void Set(string key, string value)
        {
            if (key == null) return;
            Local[key] = value ?? "";
        }

        // True inside a lobby with more than one player, or whenever this peer
        // is a guest.
        public static bool InLobby(out CSteamID lobby)
        {
            lobby = default;
            try
            {
                Lobby lb = Singleton<Lobby>.Instance;
                // A host alone in its lobby also answers false, so its Update publishes nothing
                // until a second player joins.
                if (lb == null || !lb.IsInLobby || lb.LobbyID == 0) return false;
                lobby = new CSteamID { m_SteamID = lb.LobbyID };
                return lb.PlayerCount > 1 || FortifyApi.IsGuest;
            }
            catch { return false; }
        }

        // Host: its own pending write. Guest: the host's published lobby data,
        // memoised per key for 0.5s.
        public static string Get(string key)
        {
            if (key == null) return null;
            if (!FortifyApi.IsGuest)
            {
                // The host reads its own value even before Update has published it.
                return Local.TryGetValue(key, out string v) ? v : null;
            }
            // A read at 10.0 s fetches, one at 10.4 s reuses the cached value, and one at 10.5 s
            // fetches again. Empty lobby data is cached as null, so a missing key is cached too.
            if (Read.TryGetValue(key, out (string, float) e) && Time.unscaledTime - e.Item2 < 0.5f) return e.Item1;

            string value = null;
            try { if (InLobby(out CSteamID lobby)) value = SteamMatchmaking.GetLobbyData(lobby, Prefix + key); } catch { }
            if (string.IsNullOrEmpty(value)) value = null;
            Read[key] = (value, Time.unscaledTime);
            return value;
        }

        // Upstream intent: a guest asks the host to perform it. Anywhere but a
        // guest the intent goes straight into the local queue.
        public static void Request(string key, string value)
        {
            if (key == null)
            {
                return;
            }
            if (!FortifyApi.IsGuest)
            {
                Queue(key, value);
                return;
            }
            try
            {
                if (InLobby(out CSteamID lobby))
                {
                    // The first request on a key starts from a random 1 to 999, so a restarted
                    // guest is unlikely to repeat the sequence number the host last recorded for
                    // it.
                    int prior = MySeq.TryGetValue(key, out int p) ? p : UnityEngine.Random.Range(1, 1000);
                    int seq = prior + 1;
                    MySeq[key] = seq;
                    // Member data holds one value per key, so a second request sent before the
                    // host polls replaces the first: 500|open followed by 501|close is seen only
                    // as 501|close. A guest with no lobby sends nothing.
                    SteamMatchmaking.SetLobbyMemberData(lobby, "privonor_rq_" + key, seq + "|" + value);
                }
            }
            catch { }
        }

        public static List<string> Take(string key)
        {
            // Returns a copy and empties the stored queue; an unknown key gives an empty list.
            List<string> q = new List<string>();
            if (key != null && Inbox.TryGetValue(key, out List<string> stored))
            {
                q.AddRange(stored);
                stored.Clear();
            }
            return q;
        }

        public static void Queue(string key, string value)
        {
            if (!Inbox.TryGetValue(key, out List<string> q))
            {
                q = Inbox[key] = new List<string>();
            }
            // Once 20 values are waiting, further ones are dropped until Take drains the key.
            if (q.Count < 20) q.Add(value ?? "");
        }

        // Host side, called every frame: every 0.5s changed values are published
        // and every other member's requests for the listened keys are read.
        public static void Update()
        {
            if (FortifyApi.IsGuest || Time.unscaledTime < _nextFlush) return;
            _nextFlush = Time.unscaledTime + 0.5f;
            if (!InLobby(out CSteamID lobby))
            {
                return;
            }
            try
            {
                foreach (var kv in Local)
                {
                    if (!Sent.TryGetValue(kv.Key, out string prev) || prev != kv.Value)
                    {
                        if (SteamMatchmaking.SetLobbyData(lobby, Prefix + kv.Key, kv.Value)) Sent[kv.Key] = kv.Value;
                    }
                }
                foreach (string key in Inbox.Keys) Watched.Add(key);
                int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
                ulong my = 0;
                try { my = SteamUser.GetSteamID().m_SteamID; } catch { }
                for (int i = 0; i < count; i++)
                {
                    CSteamID m = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                    // The host's own member data is skipped, because its requests are queued
                    // locally.
                    if (m.m_SteamID == my) continue;
                    foreach (string key in Watched)
                    {
                        string data = SteamMatchmaking.GetLobbyMemberData(lobby, m, "privonor_rq_" + key);
                        string skey = m.m_SteamID + "/" + key;
                        // Empty member data is recorded as sequence 0 (a guest's numbers start
                        // above 1), so the member's first request after it counts as new.
                        if (string.IsNullOrEmpty(data)) { SeenSeq.TryAdd(skey, 0); continue; }
                        int bar = data.IndexOf('|');
                        // The sequence number is the text before the first bar, so the value may
                        // itself contain bars. Data with no bar, or nothing before it, is ignored.
                        if (bar <= 0 || !int.TryParse(data.Substring(0, bar), out int seq)) continue;
                        if (SeenSeq.TryGetValue(skey, out int last) && last == seq) continue;
                        bool firstSeen = !SeenSeq.ContainsKey(skey);
                        SeenSeq[skey] = seq;
                        // The first sequence number seen from a member for a key, with no empty
                        // poll before it, is only recorded: seeing 42|a and then 43|b queues just
                        // b. A repeat of the last recorded number is skipped.
                        if (firstSeen) continue;
                        Queue(key, data.Substring(bar + 1));
                    }
                }
            }
            catch { }
        }

        // Registers a key whose requests this peer wants to receive.
        public static void Listen(string key)
        {
            if (key != null && !Inbox.ContainsKey(key)) Inbox[key] = new List<string>();
        }

        public static void Reset()
        {
            Local.Clear();
            Sent.Clear();
            Read.Clear();
            Inbox.Clear();
            SeenSeq.Clear();
            Watched.Clear();
        }
    }
}
