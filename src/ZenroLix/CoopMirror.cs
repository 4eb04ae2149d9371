/*
 * Mirrors other lobby members' placements on this client through Steam lobby member data. Update,
 * called repeatedly, rebuilds this player's payload every 1.5 seconds and publishes it only when
 * it changes. It also refreshes everyone else's view every second. A payload is a '~'-separated
 * list of 'id;x,y,z;qx,qy,qz,qw;sx,sy,sz' entries, stored as numbered chunks plus an '_n' key
 * holding 'count|length'. Leaving the lobby, or being its only member, clears every view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppSteamworks;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using UnityEngine;

namespace ZenroLix;

/// <summary>
/// Shows each other in-lobby player the placements they've made, as throwaway GameObjects on this
/// client only.
///
/// Each player publishes its own list under its own member key and reads the rest in. Nothing here
/// owns or deletes anything it didn't create.
/// </summary>
public static class CoopMirror
{
  /// <summary>
  /// The last payload sent. It is rebuilt every 1.5 seconds and only published when it changes.
  /// </summary>
  public static string _published;
  /// <summary>
  /// Unscaled-time deadlines for the next Build and the next Refresh; zero makes both run on the
  /// next Update.
  /// </summary>
  public static float _nextBuild;
  public static float _nextView;

  /// <summary>A payload is split across numbered member keys, at most <see cref="MaxChunks"/> of
  /// <see cref="Chunk"/> characters each.</summary>
  public const int Chunk = 3500;
  public const int MaxChunks = 24; // ~84K characters per player.

  /// <summary>
  /// Chunk i is stored under Key + "_" + i, and the metadata under Key + "_n".
  /// </summary>
  public static string Key => "wk_" + (Kit.Prefix ?? "x");

  /// <summary>
  /// How many chunk keys the last Publish wrote, so a shorter payload can blank the extras.
  /// </summary>
  public static int _publishedChunks;

  /// <summary>
  /// Mirror state per remote Steam ID: the payload it was built from and the objects spawned for
  /// it.
  /// </summary>
  public static readonly Dictionary<ulong, Shown> Views = new();

  public static void Update()
  {
    // Clearing _published here makes rejoining a lobby republish even an unchanged payload.
    if (!InLobby(out var lobby, out var members)) { if (Views.Count > 0) Clear(); _published = null; return; }

    float t = Time.unscaledTime;
    if (t >= _nextBuild) { _nextBuild = t + 1.5f; var now = Build(); if (now != _published) Publish(lobby, now); }
    if (t >= _nextView) { _nextView = t + 1f; Refresh(lobby, members); }
  }

  /// <summary>
  /// True only for an active lobby with a nonzero ID and more than one member; any exception counts
  /// as not in a lobby.
  /// </summary>
  public static bool InLobby(out CSteamID lobby, out int members)
  {
    lobby = default; members = 0;
    try
    {
      var l = Singleton<Lobby>.Instance;
      if (l == null || !l.IsInLobby || l.LobbyID == 0) return false;
      lobby = new CSteamID { m_SteamID = l.LobbyID };
      members = SteamMatchmaking.GetNumLobbyMembers(lobby);
      return members > 1;
    }
    catch { return false; }
  }

  // Drops every mirror and forces the next update to build and publish afresh.
  public static void Reset()
  {
    Clear();
    _published = null;
    _publishedChunks = 0;
    _nextBuild = _nextView = 0f;
  }

  public static string Build()
  {
    var sb = new StringBuilder();
    foreach (var p in Placement.All)
    {
      try
      {
        // Skips null entries, OnShip placements, specs without a template and inactive objects;
        // the catch drops a failing entry on its own.
        if (p == null || p.Go == null || p.Spec == null || p.OnShip) continue;
        if (p.Spec.Template == null || !p.Go.activeInHierarchy) continue;
        var t = p.Go.transform;
        var pos = t.position; var rot = t.rotation; var sc = t.lossyScale;
        if (sb.Length > 0) sb.Append('~');
        sb.Append(p.Spec.Id).Append(';');
        // Position keeps 2 decimals, rotation 4 and scale 3, e.g. 1.23456 goes out as 1.23;
        // lossyScale is world scale, which Spawn applies as local scale on an unparented object.
        Num(sb, pos.x); sb.Append(','); Num(sb, pos.y); sb.Append(','); Num(sb, pos.z); sb.Append(';');
        Num(sb, rot.x, 4); sb.Append(','); Num(sb, rot.y, 4); sb.Append(','); Num(sb, rot.z, 4); sb.Append(','); Num(sb, rot.w, 4); sb.Append(';');
        Num(sb, sc.x, 3); sb.Append(','); Num(sb, sc.y, 3); sb.Append(','); Num(sb, sc.z, 3);
      }
      catch { }
    }
    return sb.ToString();
  }

  /// <summary>
  /// Invariant culture keeps '.' as the decimal point, so commas stay free as separators.
  /// </summary>
  public static void Num(StringBuilder sb, float v, int dp = 2)
    => sb.Append(Math.Round(v, dp).ToString(CultureInfo.InvariantCulture));

  /// <summary>Write this player's chunks with Steam, then erase any left over from a longer one.
  /// Count goes out with the last data so a reader never sees chunks that aren't all there yet.</summary>
  public static void Publish(CSteamID lobby, string payload)
  {
    try
    {
      // A payload longer than MaxChunks chunks goes out up to its last whole entry that fits, and
      // that length is the one published, so readers' length check still passes.
      int len = payload.Length <= MaxChunks * Chunk ? payload.Length : payload.LastIndexOf('~', MaxChunks * Chunk);
      // Ceiling division: a 7001-character payload gives (7001 + 3499) / 3500 = 3 chunks, capped
      // at MaxChunks; an empty payload gives 0.
      int n = len == 0 ? 0 : Math.Min(MaxChunks, (len + Chunk - 1) / Chunk);
      for (int i = 0; i < n; i++)
        SteamMatchmaking.SetLobbyMemberData(lobby, Key + "_" + i, payload.Substring(i * Chunk, Math.Min(Chunk, len - i * Chunk)));
      for (int i = n; i < _publishedChunks; i++)
        SteamMatchmaking.SetLobbyMemberData(lobby, Key + "_" + i, "");
      // If anything throws before this point, _published stays unchanged, so the next build
      // compares unequal and retries.
      SteamMatchmaking.SetLobbyMemberData(lobby, Key + "_n", n.ToString(CultureInfo.InvariantCulture) + "|" + len.ToString(CultureInfo.InvariantCulture));
      _publishedChunks = n;
      _published = payload;
    }
    catch { }
  }

  public static void Refresh(CSteamID lobby, int members)
  {
    ulong mine = 0;
    try { mine = SteamUser.GetSteamID().m_SteamID; } catch { }

    var live = new HashSet<ulong>();
    for (int i = 0; i < members; i++)
    {
      CSteamID who;
      try { who = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i); } catch { continue; }
      if (who.m_SteamID == mine || who.m_SteamID == 0) continue;
      live.Add(who.m_SteamID);

      string meta = SteamMatchmaking.GetLobbyMemberData(lobby, who, Key + "_n");
      if (string.IsNullOrEmpty(meta)) continue;
      var bits = meta.Split('|');
      // Malformed metadata or a count outside 0..MaxChunks skips this member without touching its
      // current mirrors.
      if (bits.Length < 2 || !int.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var chunks)
        || !int.TryParse(bits[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var len)) continue;
      if (chunks < 0 || chunks > MaxChunks) continue;

      var sb = new StringBuilder();
      for (int c = 0; c < chunks; c++) sb.Append(SteamMatchmaking.GetLobbyMemberData(lobby, who, Key + "_" + c) ?? "");
      var payload = sb.ToString();
      // Stale data mid-publish just fails the length check and resolves on a later refresh — no point
      // rebuilding this player's mirrors until the total lines up.
      if (payload.Length != len) continue;

      // An unchanged payload keeps its objects; otherwise the old set is destroyed and the whole
      // payload respawned.
      if (Views.TryGetValue(who.m_SteamID, out var have) && have.Payload == payload) continue;
      if (have != null) Destroy(have);
      var shown = new Shown { Payload = payload };
      Views[who.m_SteamID] = shown;
      Spawn(shown, payload);
    }

    // Ids are collected first because Views can't be changed while it is enumerated.
    var gone = new List<ulong>();
    foreach (var kv in Views) if (!live.Contains(kv.Key)) gone.Add(kv.Key);
    foreach (var id in gone) { Destroy(Views[id]); Views.Remove(id); }
  }

  public static void Spawn(Shown shown, string payload)
  {
    if (string.IsNullOrEmpty(payload)) return;
    // Entries need at least four ';' fields; unknown ids, template-less specs and entries that
    // throw are skipped one at a time.
    foreach (var part in payload.Split('~', StringSplitOptions.RemoveEmptyEntries))
    {
      try
      {
        var bits = part.Split(';', StringSplitOptions.None);
        if (bits.Length < 4) continue;
        var spec = Catalog.Get(bits[0]);
        if (spec == null || spec.Template == null) continue;
        var go = UnityEngine.Object.Instantiate(spec.Template);
        go.name = $"{Kit.Prefix}Mirror_{spec.Id}";
        go.transform.SetParent(null, false);
        go.transform.SetPositionAndRotation(Vec(bits[1]), Rot(bits[2]));
        var sc = Vec(bits[3]);
        // Scale applies only when every axis exceeds 0.001, so a missing or zero field keeps the
        // template's scale.
        if (sc.x > 0.001f && sc.y > 0.001f && sc.z > 0.001f) go.transform.localScale = sc;
        go.SetActive(true);
        shown.Gos.Add(go);
      }
      catch { }
    }
  }

  public static bool IsMirror(GameObject go)
  {
    // Walks up through the parents, so any child of an object whose name contains Mirror_ also
    // counts.
    for (var t = go != null ? go.transform : null; t != null; t = t.parent)
      if ((t.name ?? "").Contains("Mirror_")) return true;
    return false;
  }

  public static Vector3 Vec(string s)
  {
    var p = s.Split(',');
    return new Vector3(P(p, 0), P(p, 1), P(p, 2));
  }

  public static Quaternion Rot(string s)
  {
    var p = s.Split(',');
    var q = new Quaternion(P(p, 0), P(p, 1), P(p, 2), P(p, 3));
    // Normalises the parsed rotation, which 4-decimal rounding leaves slightly off unit length; a
    // near-zero one, e.g. all fields unparseable, becomes identity.
    float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
    return m > 0.0001f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
  }

  /// <summary>
  /// Missing or unparseable fields read as 0.
  /// </summary>
  public static float P(string[] a, int i)
    => i < a.Length && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;

  public static void Destroy(Shown s)
  {
    foreach (var go in s.Gos) try { if (go != null) UnityEngine.Object.Destroy(go); } catch { }
    s.Gos.Clear();
  }

  public static void Clear()
  {
    foreach (var kv in Views) Destroy(kv.Value);
    Views.Clear();
  }

  public sealed class Shown
  {
    public string Payload;
    public readonly List<GameObject> Gos = new();
  }
}
