// Stand-in for the game's NPCs (Il2CppScheduleOne.NPCs): the registry of every NPC in the world.
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public EMapRegion Region { get; set; }
        public AvatarFramework.Avatar Avatar { get; set; }
    }

    public static class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry { get; } = new();
    }
}

namespace Il2CppScheduleOne.Economy
{
    /// <summary>An NPC who buys product.</summary>
    public class Customer : UnityEngine.MonoBehaviour { }
    public class Dealer : NPCs.NPC { }
    public class Supplier : NPCs.NPC { }
}

namespace Il2CppScheduleOne.Police
{
    public class PoliceOfficer : NPCs.NPC { }
}
