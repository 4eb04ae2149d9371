// Stand-in for the parts of the game whose namespaces the mod imports without using a type from
// them: game time, the entity and station frameworks, NPC schedules and input prompts. Each holds
// one small type of the game's, named so it clashes with nothing the mod names.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.GameTime
{
    /// <summary>The in-game clock, as a 24-hour time like 1430.</summary>
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime { get; set; } = 700;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>Something the player has built in the world.</summary>
    public class BuildableItem : MonoBehaviour { }
}

namespace Il2CppScheduleOne.StationFramework
{
    /// <summary>A piece of equipment on a station.</summary>
    public class StationItem : MonoBehaviour { }
}

namespace Il2CppScheduleOne.NPCs.Schedules
{
    /// <summary>An NPC's day plan.</summary>
    public class NPCSchedule : MonoBehaviour { }
}

namespace Il2CppScheduleOne.UI.Input
{
    /// <summary>A key hint shown on screen.</summary>
    public class InputPrompt : MonoBehaviour
    {
        public string Label { get; set; } = "";
    }
}
