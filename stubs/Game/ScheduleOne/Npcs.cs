// Stand-in for the game's NPCs: NPC (identity, relation data, region, phone conversation), the
// NPC registry, walking (NPCMovement), the walk animation (NPCAnimation) and the avatar with its
// animator (AvatarFramework), and the map's regions.
using System;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs.Relation;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string fullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;
        public EMapRegion Region { get; set; }
        public NPCRelationData RelationData { get; set; }
        public MSGConversation MSGConversation { get; set; }
        public NPCMovement Movement => GetComponent<NPCMovement>();
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar => GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.Avatar>(true);

        internal override void Awake() => Init();
        internal override void Cloned() => Init();

        void Init()
        {
            RelationData = new NPCRelationData();
            MSGConversation = new MSGConversation(this);
            NPCManager.NPCRegistry.Add(this);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            NPCManager.NPCRegistry.Remove(this);
        }
    }

    public class NPCManager : NetworkSingleton<NPCManager>
    {
        /// <summary>Every NPC in the world.</summary>
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry { get; } = new Il2CppSystem.Collections.Generic.List<NPC>();
    }

    /// <summary>Walking: towards a destination, at walking speed, on valid ground.</summary>
    public class NPCMovement : MonoBehaviour
    {
        /// <summary>Where NPCs can stand: the walkable part of the map.</summary>
        public static Bounds WalkableArea = new Bounds(Vector3.zero, new Vector3(400f, 20f, 400f));

        /// <summary>The velocity the NPC's agent steers at.</summary>
        internal Vector3 _velocity;
        public float WalkSpeed { get; set; } = 1.5f;
        public Vector3? Destination { get; private set; }
        public bool IsMoving => Destination.HasValue;

        public Vector3 Velocity { [MethodImpl(MethodImplOptions.NoInlining)] get => _velocity; }

        public void SetDestination(Vector3 position) => Destination = position;
        public void Stop() { Destination = null; _velocity = Vector3.zero; }

        /// <summary>One frame of walking: heads for the destination and steps by the velocity.</summary>
        public void Move(float deltaTime)
        {
            if (deltaTime <= 0f) return;
            _velocity = Vector3.zero;
            if (Destination is Vector3 to)
            {
                Vector3 d = to - transform.position;
                d.y = 0f;
                float dist = d.magnitude;
                if (dist < 0.05f) Destination = null;
                else _velocity = d / dist * Mathf.Min(WalkSpeed, dist / deltaTime);
            }
            Vector3 step = transform.position + Velocity * deltaTime;
            if (step != transform.position)
            {
                if (IsNPCPositionValid(step)) transform.position = step;
                else Stop();
            }
            GetComponent<NPCAnimation>()?.UpdateMovementAnimation();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsNPCPositionValid(Vector3 position) => WalkableArea.Contains(position);

        /// <summary>Puts the NPC at a position at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warp(Vector3 position)
        {
            transform.position = position;
            Stop();
        }

        /// <summary>The server's warp, as it arrives on a client.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warp_Client(NetworkConnection conn, Vector3 position) => Warp(position);
    }

    public class NPCAnimation : MonoBehaviour
    {
        public NPC npc;

        /// <summary>Feeds the velocity the NPC's agent steers at to its avatar's animator.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMovementAnimation()
        {
            AvatarAnimation anim = npc != null && npc.Avatar != null ? npc.Avatar.Animation : null;
            NPCMovement mv = npc != null ? npc.Movement : null;
            if (anim == null || mv == null) return;
            Vector3 v = mv._velocity;
            Vector3 local = npc.transform.InverseTransformDirection(v) / Mathf.Max(0.01f, mv.WalkSpeed);
            anim.SetMotion(v, true);
            anim.SetDirection(local.z);
            anim.SetStrafe(local.x);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData : Il2CppSystem.Object
    {
        /// <summary>0 (hostile) to 5 (loyal).</summary>
        public float RelationDelta { get; private set; } = 2f;
        /// <summary>The player knows this NPC (a customer, for customers).</summary>
        public bool Unlocked { get; set; }
        /// <summary>The NPCs this one knows.</summary>
        public Il2CppSystem.Collections.Generic.List<NPC> Connections { get; } = new Il2CppSystem.Collections.Generic.List<NPC>();

        public void ChangeRelationship(float change) => RelationDelta = Mathf.Clamp(RelationDelta + change, 0f, 5f);
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>An NPC's body: its animator and how far away it is still drawn.</summary>
    public class Avatar : MonoBehaviour
    {
        public AvatarAnimation Animation => GetComponent<AvatarAnimation>();
        public float _cullingRange = 50f;
        public float _visibilityRangeSqr = 2500f;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarAnimation : MonoBehaviour
    {
        public Vector3 Motion { get; private set; }
        public bool Grounded { get; private set; } = true;
        public float Direction { get; private set; }
        public float Strafe { get; private set; }
        public bool IsWalking => Motion.magnitude > 0.05f;

        public void SetMotion(Vector3 motion, bool grounded) { Motion = motion; Grounded = grounded; }
        public void SetDirection(float direction) => Direction = direction;
        public void SetStrafe(float strafe) => Strafe = strafe;
    }
}
