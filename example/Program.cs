// The host's part, as Valheim, BepInEx and Jotunn do it: lay out a game folder, build the game's items,
// load the plug-in, announce the vanilla items, then print the EpicGuns items that the game now holds.
using BepInEx;
using EpicGuns;
using Jotunn.Managers;
using UnityEngine;

Paths.GameRootPath = Path.GetFullPath("game");
Directory.CreateDirectory(Paths.PluginPath);
Directory.CreateDirectory(Paths.ConfigPath);

new GameObject("_GameMain").AddComponent<ObjectDB>();
var plugin = new GameObject("BepInEx_Manager").AddComponent<EpicGunsPlugin>();
ItemManager.OnVanillaItemsAvailable?.Invoke();

foreach (var prefab in ObjectDB.instance.m_items.Where(item => item.name.StartsWith("EpicGuns_")))
{
    var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    var recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.gameObject == prefab);
    var resources = string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
    Console.WriteLine($"{Localization.instance.Localize(shared.m_name)} ({prefab.name}, {shared.m_itemType}): "
        + $"{recipe.m_amount} from {resources} at a level {recipe.m_minStationLevel} {recipe.m_craftingStation}");
}
Console.WriteLine($"Settings: {plugin.Config.ConfigFilePath}");
