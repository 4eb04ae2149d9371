// Stand-in for the game's singleton bases (Il2CppScheduleOne.DevUtilities): Singleton<T>,
// PlayerSingleton<T> and NetworkSingleton<T>. Instance is the live component of type T in the
// scene: it is set in the component's Awake and cleared when the component is destroyed.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T s_instance;

        /// <summary>The live instance, or null when there is none.</summary>
        public static T Instance => s_instance != null ? s_instance : null;
        public static bool InstanceExists => s_instance != null;

        internal override void Awake()
        {
            // The first live instance stays; a second one is only a copy.
            if (s_instance == null) s_instance = (T)this;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            if (ReferenceEquals(s_instance, this)) s_instance = null;
        }
    }

    /// <summary>A component of the local player's: the local player's one is the instance.</summary>
    public abstract class PlayerSingleton<T> : Singleton<T> where T : PlayerSingleton<T> { }

    /// <summary>A networked singleton: one per session, in the game's scene.</summary>
    public abstract class NetworkSingleton<T> : Singleton<T> where T : NetworkSingleton<T> { }
}
