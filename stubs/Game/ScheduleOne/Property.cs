// Stand-in for the game's world: properties (owned or not, their building grids and bounds), the
// build manager (ghost materials and build sounds), instanced scenery (trees drawn from position
// textures), foliage with rustle sounds, and the rain.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> Properties { get; } = new Il2CppSystem.Collections.Generic.List<Property>();
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties { get; } = new Il2CppSystem.Collections.Generic.List<Property>();

        public string PropertyName { get; set; } = "";
        public string PropertyCode { get; set; } = "";
        public bool IsOwned { get; private set; }
        /// <summary>The building grids items snap to; the first is the main one.</summary>
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid> Grids { get; } = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid>();
        /// <summary>Boxes marking the property's extent (not walls: nothing stands on them).</summary>
        public Il2CppReferenceArray<BoxCollider> propertyBoundsColliders { get; set; } = new Il2CppReferenceArray<BoxCollider>(0);

        internal override void Awake() => Properties.Add(this);

        public void SetOwned()
        {
            IsOwned = true;
            if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Properties.Remove(this);
            OwnedProperties.Remove(this);
        }
    }
}

namespace Il2CppScheduleOne.Tiles
{
    /// <summary>A building grid: its transform is the frame items snap in.</summary>
    public class Grid : MonoBehaviour
    {
        public float UnitSize { get; set; } = 0.5f;
    }
}

namespace Il2CppScheduleOne.Building
{
    public class BuildManager : NetworkSingleton<BuildManager>
    {
        public Material ghostMaterial_White { get; set; }
        public Material ghostMaterial_Red { get; set; }
        /// <summary>Every build sound played, in order.</summary>
        public List<(BuildableItemDefinition.EBuildSoundType type, Vector3 point)> SoundsPlayed { get; } = new List<(BuildableItemDefinition.EBuildSoundType, Vector3)>();

        public void PlayBuildSound(BuildableItemDefinition.EBuildSoundType type, Vector3 point) => SoundsPlayed.Add((type, point));
    }
}

namespace Il2CppScheduleOne.Instancing
{
    /// <summary>Draws large numbers of identical objects (trees, rocks) from their instance data.</summary>
    public class InstancingManager : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<InstanceObjectData> BackedInstanceObjects { get; } = new Il2CppSystem.Collections.Generic.List<InstanceObjectData>();
    }

    /// <summary>One kind of instanced object: per instance 16 bytes of RGBAFloat (x, y, z, shown).</summary>
    public class InstanceObjectData : Il2CppSystem.Object
    {
        public string Id { get; set; } = "";
        public Texture2D PositionData { get; set; }
        public int InstanceCount { get; set; }
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>Plays a rustle when something brushes a bush or tree; sits on the foliage object.</summary>
    public class FoliageRustleSound : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Weather
{
    /// <summary>The rain: its particles and sheets are renderers under this object.</summary>
    public class RainController : MonoBehaviour { }
}
