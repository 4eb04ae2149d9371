// Stand-in for the game's networking: the variable database (values sent between host and
// guests), the game's Steam lobby, FishNet's InstanceFinder and connections, and Steamworks'
// lobby data and user id. One process plays one side; StandIn.World delivers what the other side
// sends, and VariableDatabase.Sent keeps what this side sent.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSteamworks;

namespace Il2CppScheduleOne.Variables
{
    /// <summary>The session's named values, kept the same on the host and every guest.</summary>
    public class VariableDatabase : NetworkSingleton<VariableDatabase>
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What this side sent: to "host" (a guest's send) or to "clients" (the host's broadcast).</summary>
        public List<(string to, string variableName, string value)> Sent { get; } = new List<(string, string, string)>();

        public string GetValue(string variableName) => variableName != null && _values.TryGetValue(variableName, out string v) ? v : null;

        /// <summary>Sends a value to the host (from a guest); on the host it goes straight to ReceiveValue.</summary>
        public void SendValue(NetworkConnection conn, string variableName, string value)
        {
            if (InstanceFinder.IsServer) ReceiveValue(conn, variableName, value);
            else if (InstanceFinder.IsClient) Sent.Add(("host", variableName, value));
        }

        /// <summary>On the host: broadcasts the value to every client, the host's own included.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveValue(NetworkConnection conn, string variableName, string value)
        {
            if (!InstanceFinder.IsServer) return;
            Sent.Add(("clients", variableName, value));
            RpcLogic___ReceiveValue_2828771906(conn, variableName, value);
        }

        /// <summary>The broadcast as it arrives on a client: the value is stored.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ReceiveValue_2828771906(NetworkConnection conn, string variableName, string value)
        {
            if (variableName != null) _values[variableName] = value;
        }

        /// <summary>A guest's SendValue as it arrives on the host.</summary>
        internal void ArriveFromGuest(string variableName, string value) => ReceiveValue(null, variableName, value);

        /// <summary>The host's broadcast as it arrives on this guest.</summary>
        internal void ArriveFromHost(string variableName, string value) => RpcLogic___ReceiveValue_2828771906(null, variableName, value);
    }
}

namespace Il2CppScheduleOne.Networking
{
    /// <summary>The game's view of the Steam lobby it is in.</summary>
    public class Lobby : Singleton<Lobby>
    {
        public bool IsInLobby => SteamLobby.Id != 0;
        public ulong LobbyID => SteamLobby.Id;
        public bool IsHost => IsInLobby && SteamLobby.Owner == SteamLobby.LocalId;
        /// <summary>Players in the lobby; 1 (this player) outside one.</summary>
        public int PlayerCount => IsInLobby ? SteamLobby.Members.Count : 1;
    }
}

namespace Il2CppFishNet
{
    /// <summary>Which side of the session this program is: server (host or solo), client, or both.</summary>
    public static class InstanceFinder
    {
        public static bool IsServer { get; set; }
        public static bool IsClient { get; set; }
        public static bool IsHost => IsServer && IsClient;
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection : Il2CppSystem.Object
    {
        public int ClientId { get; set; } = -1;
    }
}

namespace Il2CppFishNet.Object
{
    /// <summary>A networked object's identity.</summary>
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        static int s_next;
        public int ObjectId { get; } = ++s_next;
    }
}

namespace Il2CppSteamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public override string ToString() => m_SteamID.ToString();
    }

    /// <summary>Steam's side of the one lobby this player can be in: its owner, members and data.</summary>
    internal static class SteamLobby
    {
        public const ulong LocalId = 76561198000000001UL;
        public static ulong Id, Owner;
        public static readonly List<ulong> Members = new List<ulong>();
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        public static readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        public static readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();

        public static bool Is(CSteamID lobby) => Id != 0 && lobby.m_SteamID == Id;

        public static void Create(ulong id, ulong owner, string ownerName)
        {
            Leave();
            Id = id;
            Owner = owner;
            Join(owner, ownerName);
            if (owner != LocalId) Join(LocalId, "You");
        }

        public static void Join(ulong member, string name)
        {
            if (!Members.Contains(member)) Members.Add(member);
            Names[member] = name;
        }

        public static void Remove(ulong member)
        {
            Members.Remove(member);
            Names.Remove(member);
            MemberData.Remove(member);
        }

        public static void Leave()
        {
            Id = Owner = 0;
            Members.Clear(); Names.Clear(); Data.Clear(); MemberData.Clear();
        }

        public static void SetMemberData(ulong member, string key, string value)
        {
            if (!MemberData.TryGetValue(member, out var d)) MemberData[member] = d = new Dictionary<string, string>();
            d[key] = value ?? "";
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamLobby.LocalId);
    }

    public static class SteamMatchmaking
    {
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            SteamLobby.Is(steamIDLobby) && pchKey != null && SteamLobby.Data.TryGetValue(pchKey, out string v) ? v : "";

        /// <summary>Only the lobby's owner may write lobby data.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!SteamLobby.Is(steamIDLobby) || SteamLobby.Owner != SteamLobby.LocalId || pchKey == null) return false;
            SteamLobby.Data[pchKey] = pchValue ?? "";
            return true;
        }

        /// <summary>Writes this player's own member data, which every member can read.</summary>
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (SteamLobby.Is(steamIDLobby) && pchKey != null) SteamLobby.SetMemberData(SteamLobby.LocalId, pchKey, pchValue);
        }

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) =>
            SteamLobby.Is(steamIDLobby) && pchKey != null && SteamLobby.Members.Contains(steamIDUser.m_SteamID)
            && SteamLobby.MemberData.TryGetValue(steamIDUser.m_SteamID, out var d) && d.TryGetValue(pchKey, out string v) ? v : "";

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => SteamLobby.Is(steamIDLobby) ? SteamLobby.Members.Count : 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) =>
            SteamLobby.Is(steamIDLobby) && iMember >= 0 && iMember < SteamLobby.Members.Count ? new CSteamID(SteamLobby.Members[iMember]) : default;

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => SteamLobby.Is(steamIDLobby) ? new CSteamID(SteamLobby.Owner) : default;
    }
}
