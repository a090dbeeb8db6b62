// Stand-ins for the game's item registry (Il2CppScheduleOne.Registry) and its product effects
// (Il2CppScheduleOne.Effects.Effect, loaded from Resources).
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public enum EItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }

    public class ItemDefinition
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public EItemCategory Category { get; set; }
    }

    public class Registry : Singleton<Registry>
    {
        private readonly Il2CppSystem.Collections.Generic.List<ItemDefinition> _items = new();
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => _items;
    }
}

namespace Il2CppScheduleOne.Effects
{
    public class Effect : Object
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public int Tier { get; set; }
    }
}
