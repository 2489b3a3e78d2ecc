// Stand-in for Jotunn (the Valheim modding library), written for this mod's callers only: item and recipe
// configs, custom items cloned from the game's prefabs, and the item, prefab and localization managers.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class NetworkCompatibility : System.Attribute { public NetworkCompatibility(CompatibilityLevel enforce, VersionStrictness strictness) { } }
}

namespace Jotunn.Configs
{
    public static class CraftingStations { public const string Forge = "forge"; }

    /// <summary>IsAdminOnly marks a setting that the server hands to every client.</summary>
    public sealed class ConfigurationManagerAttributes { public bool IsAdminOnly; }

    public sealed class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    /// <summary>What a custom item changes on its clone; a null or unset member keeps the base prefab's value.</summary>
    public sealed class ItemConfig
    {
        public string Name, Description, CraftingStation, RepairStation;
        public int Amount = 1, MinStationLevel = 1;
        public int? StackSize;
        public float? Weight;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored here; when it is true, the real class replaces Jotunn's mock
        /// references with the game's own objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
        public GameObject Prefab { get; }
    }

    public sealed class CustomRecipe
    {
        public CustomRecipe(Recipe recipe) => Recipe = recipe;
        public Recipe Recipe { get; }
    }

    public sealed class CustomItem
    {
        /// <summary>Clones the named game prefab, applies the config to its item data and builds its recipe.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, PrefabManager.Instance.GetPrefab(basePrefabName));
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            shared.m_weight = itemConfig.Weight ?? shared.m_weight;
            shared.m_maxStackSize = itemConfig.StackSize ?? shared.m_maxStackSize;
            if (itemConfig.Icon != null) shared.m_icons = new[] { itemConfig.Icon };
            if (itemConfig.Requirements.Length == 0) return;
            Recipe = new CustomRecipe(new Recipe
            {
                m_item = ItemDrop, m_amount = itemConfig.Amount, m_craftingStation = itemConfig.CraftingStation, m_minStationLevel = itemConfig.MinStationLevel,
                m_resources = itemConfig.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover
                }).ToArray()
            });
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        /// <summary>Raised by the host once the game's own items exist.</summary>
        public static System.Action OnVanillaItemsAvailable;

        public bool AddItem(Entities.CustomItem customItem)
        {
            // Writes into the current ObjectDB at once and always returns true; the real manager
            // keeps the item, refuses a name it already holds, and adds it to ObjectDB each time
            // the game builds one.
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            if (customItem.Recipe != null) ObjectDB.instance.m_recipes.Add(customItem.Recipe.Recipe);
            return true;
        }
    }

    /// <summary>Keeps mod prefabs under an inactive container, so they never wake; copies made from them do.</summary>
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        private readonly Dictionary<string, GameObject> _prefabs = new();
        private GameObject _container;

        private Transform Container
        {
            get
            {
                if (_container == null) { _container = new GameObject("PrefabContainer"); _container.SetActive(false); }
                return _container.transform;
            }
        }

        public GameObject CreateEmptyPrefab(string name)
        {
            var prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(Container, false);
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            var prefab = Object.Instantiate(baseObject, Container);
            prefab.name = name;
            return prefab;
        }

        public void AddPrefab(Entities.CustomPrefab customPrefab) => _prefabs.TryAdd(customPrefab.Prefab.name, customPrefab.Prefab);

        /// <summary>
        /// Falls back only to ObjectDB's items; the real manager also searches the game's other
        /// loaded prefabs.
        /// </summary>
        public GameObject GetPrefab(string name) => _prefabs.TryGetValue(name, out var prefab) ? prefab : ObjectDB.instance?.GetItemPrefab(name);
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        public void AddToken(string token, string value) => Localization.instance.AddWord(token, value);
    }
}
