// The host's co-op and companion commands: what the other side of a co-op session sends (a
// partner's brand, a guest's ask, the host's reply, lobby members joining, leaving and publishing
// member data), what another add-on asks of the shared API or registers as a product look, and
// what this side sent, published, shows and handed the companion mod. README lists them.
using System;
using System.Linq;
using System.Reflection;
using BrandItMod;
using S1API.Products;
using StandIn;
using UnityEngine;

namespace Host
{
    public static partial class Program
    {
        static partial void RegisterCoop()
        {
            On("partner", a => World.DeliverFromGuest(Share.Key, a[0]));
            On("ask", a => World.DeliverFromGuest(Share.Ask, "1"));
            On("reply", a => World.DeliverFromHost(Share.Key, a[0]));
            On("join", a => World.JoinLobby(ulong.Parse(a[0]), a.Length > 1 ? a[1] : a[0]));
            On("leave", a => World.LeaveLobby(ulong.Parse(a[0])));
            On("memberdata", a => World.SetMemberData(ulong.Parse(a[0]), a[1], a.Length > 2 ? a[2] : ""));
            On("share", a => ElleFen.FortifyApi.ShareState(a[0], a[1]));
            On("requests", a => Console.WriteLine("Requests for " + a[0] + ": " + string.Join(", ", ElleFen.FortifyApi.TakeRequests(a[0]))));
            On("sent", a =>
            {
                foreach (var (to, name, value) in World.Sent) Console.WriteLine("Sent to " + to + ": " + name + " = " + value);
                foreach (var kv in World.MyMemberData) Console.WriteLine("Member data: " + kv.Key + " = " + kv.Value);
                foreach (var kv in World.LobbyData) Console.WriteLine("Lobby data: " + kv.Key + " = " + kv.Value);
            });
            On("lobby", a =>
            {
                foreach (ulong m in World.LobbyMembers) Console.WriteLine("Member: " + m + " " + World.MemberName(m));
                foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name.Contains("Mirror_")))
                    Console.WriteLine("Mirror: " + t.name + " at " + t.position);
            });
            On("addon", a => AddOn());
            On("look", a => Look(a[0], a[1], a[2], a.Length > 3 && a[3] == "kind"));
            On("looks", a =>
            {
                foreach (var (kind, product, pack, look) in ProductPackagingContentProfileRegistry.All())
                    Console.WriteLine("Look: " + (kind ? "kind " : "product ") + product + ", pack " + pack + ": " + look);
            });
            On("companion", a => CompanionState());
        }

        /// <summary>Another add-on's calls to the shared API: a shelter, a tree clearing, areas, the food truck, the dev view, a logged event and the songs.</summary>
        static void AddOn()
        {
            ElleFen.FortifyApi.AddShelter("addon", p => Mathf.Abs(p.x) < 5f && Mathf.Abs(p.z) < 5f && p.y < 4f);
            ElleFen.FortifyApi.AddTreeClearing("addon", new Vector3(8f, 0f, 8f), 3f);
            ElleFen.FortifyApi.ReserveArea("addon", Vector3.zero, 12f, 1f);
            ElleFen.FortifyApi.AddBuildArea("addon", p => p.magnitude < 12f);
            ElleFen.FortifyApi.DevView(new Vector3(0f, 20f, 0f), Vector3.zero);
            ElleFen.FortifyApi.LogEvent("raid", "Barn", 2, "held");
            Console.WriteLine("Food truck parked: " + ElleFen.FortifyApi.ParkFoodTruck("addon", new Vector3(10f, 0f, -10f), 90f));
            Console.WriteLine("Songs: " + string.Join(", ", ElleFen.FortifyApi.YourSongs.Select(s => s.Name)));
        }

        /// <summary>Another mod's product look: registered for that product's pack (or, with kind, for that product kind's).</summary>
        static void Look(string product, string pack, string name, bool kind)
        {
            var look = new ProductPackagingContentProfile { Name = name };
            if (kind) ProductPackagingContentProfileRegistry.RegisterForProductKind("addon", product, pack, look);
            else ProductPackagingContentProfileRegistry.Register("addon", product, pack, look);
        }

        /// <summary>What the companion mod (when loaded) was handed, read from its public state.</summary>
        static void CompanionState()
        {
            Assembly a = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "EldeLio.Schedule2");
            if (a == null) { Console.WriteLine("No companion"); return; }
            Type api = a.GetType("HoldTheFort.FortifyApi");
            foreach (MemberInfo m in api.GetMembers(BindingFlags.Public | BindingFlags.Static).Where(m => m is FieldInfo || m is PropertyInfo))
            {
                object v = m is FieldInfo f ? f.GetValue(null) : ((PropertyInfo)m).GetValue(null);
                if (v is System.Collections.IEnumerable e && !(v is string)) v = string.Join(", ", e.Cast<object>());
                Console.WriteLine("Companion " + m.Name + ": " + v);
            }
            Console.WriteLine("Companion Suppressed: " + a.GetType("HoldTheFort.InputUtil").GetField("Suppressed", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }
    }
}
