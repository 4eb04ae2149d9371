// Stand-in for the game's saves: the load manager (the active save, whether a game is loaded),
// the save's info (folder, creation date), and the player's saved data.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        /// <summary>The save being played; null outside a game.</summary>
        public SaveInfo ActiveSaveInfo { get; internal set; }
        public bool IsGameLoaded { get; internal set; }
        public string LoadedGameFolderPath { get; internal set; }
    }

    public class SaveInfo : Il2CppSystem.Object
    {
        public SaveInfo(string savePath, int saveSlotNumber, string organisationName, Il2CppSystem.DateTime dateCreated)
        {
            SavePath = savePath; SaveSlotNumber = saveSlotNumber; OrganisationName = organisationName; DateCreated = dateCreated;
        }

        /// <summary>The save's folder.</summary>
        public string SavePath { get; }
        public int SaveSlotNumber { get; }
        public string OrganisationName { get; }
        public Il2CppSystem.DateTime DateCreated { get; }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    /// <summary>What the save keeps of the player: cash and the hotbar.</summary>
    public class PlayerData
    {
        public sealed class SlotData
        {
            public int Slot { get; set; }
            public string ID { get; set; }
            public int Quantity { get; set; }
            public string PackagingID { get; set; }
        }

        public float Cash { get; set; }
        public List<SlotData> Slots { get; set; } = new List<SlotData>();
    }
}
