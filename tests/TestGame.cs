using BepInEx;
using Jotunn.Managers;
using Xunit.Abstractions;

// The game is one world, loaded once: tests share it and run one after another, the unload test last.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("EpicGuns.Tests.UnloadLast", "EpicGuns.Tests")]

namespace EpicGuns.Tests;

public sealed class UnloadLast : ITestCollectionOrderer
{
    /// <summary>
    /// False sorts before true, so the unload collection runs last. Because the sort is stable, the
    /// others keep their order.
    /// </summary>
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(collection => collection.DisplayName.EndsWith(nameof(UnloadTests)));
}

/// <summary>The game as the example starts it: its items, then the plug-in as BepInEx loads it, then Jotunn's vanilla-items event.</summary>
internal static class TestGame
{
    internal static EpicGunsPlugin Plugin { get; private set; }
    internal static readonly string LoadLog;
    internal static bool RegisteredBeforeVanillaItems { get; private set; }

    static TestGame()
    {
        // A temporary game root keeps the written config out of any real install.
        Paths.GameRootPath = Directory.CreateTempSubdirectory("epicguns-").FullName;
        // ObjectDB and Game exist before the plug-in, as they do when the game starts.
        var main = new GameObject("_GameMain");
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();
        LoadLog = Capture(() =>
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<EpicGunsPlugin>();
            // This check runs before the event is raised. If nothing has subscribed to the event,
            // it is skipped and nothing registers.
            RegisteredBeforeVanillaItems = Prefab(EpicGunsPlugin.PistolPrefab) != null;
            ItemManager.OnVanillaItemsAvailable?.Invoke();
        });
    }

    internal static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);
    internal static ItemDrop.ItemData.SharedData Shared(string name) => Prefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
    internal static Recipe Recipe(string name) => ObjectDB.instance.m_recipes.Find(recipe => recipe.m_item.name == name);

    internal static Player NewPlayer() => Object.Instantiate(Game.instance.m_playerPrefab).GetComponent<Player>();

    /// <summary>Puts the item in the player's inventory and, for a weapon, equips it.</summary>
    internal static ItemDrop.ItemData Give(Player player, string name, int amount = 1)
    {
        var item = player.GetInventory().AddItem(Prefab(name), amount);
        // Ammunition stays in the inventory, and only other items are equipped.
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) player.EquipItem(item);
        return item;
    }

    /// <summary>
    /// Each frame advances 0.02 s, so Fire's 20 frames cover 0.4 s.
    /// </summary>
    internal static void Frames(int count) { for (int i = 0; i < count; i++) Application.RunFrame(.02f); }

    /// <summary>The objects of this type that the action brings into the world.</summary>
    internal static T[] Spawned<T>(Action action) where T : Object
    {
        var before = Object.FindObjectsOfType<T>();
        action();
        // Objects that existed before, or that were destroyed during the action, are not returned.
        return Object.FindObjectsOfType<T>().Except(before).ToArray();
    }

    /// <summary>Fires the equipped weapon and runs frames until its attack is over.</summary>
    internal static Projectile[] Fire(Player player) => Spawned<Projectile>(() => { Assert.True(player.StartAttack()); Frames(20); });

    internal static string Capture(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // Output is restored even if the action throws, so later tests still write to the real
        // console.
        try { action(); } finally { Console.SetOut(console); }
        return log.ToString();
    }
}
