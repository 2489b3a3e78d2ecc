/*
 * Bind runs first: it creates the per-element damage and craft-amount settings through
 * EpicGunsConfig.BindSynced, subscribes Apply to their changes and registers each round's name and
 * description tokens. Register then clones BoltBone once per entry into an Ammo item with a forge
 * recipe, using the shared ammo type and the "EpicGuns_45ACP_Projectile" prefab, and calls Apply
 * once. After that, any setting change re-runs Apply over the items kept in Items. The four
 * parallel arrays are matched by index, so index 0 pairs Incendiary, fire damage and SurtlingCore.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace EpicGuns;

/// <summary>Four .45 ACP rounds for the 1911: AmmoPierce plus one of the game's elements each.</summary>
internal static class SpecialAmmo
{
    private const string Section = "45 ACP Special Ammo";
    private static readonly string[] Names = { "Incendiary", "Frost", "Poison", "Silver" };
    private static readonly string[] Elements = { "fire", "frost", "poison", "spirit" };
    private static readonly string[] Ingredients = { "SurtlingCore", "FreezeGland", "Ooze", "Silver" };
    private static readonly ConfigEntry<float>[] Damage = new ConfigEntry<float>[Names.Length];
    private static readonly CustomItem[] Items = new CustomItem[Names.Length];
    private static ConfigEntry<int> CraftAmount;

    /// <summary>
    /// Key(0) is "45acp_incendiary", which gives the token "epicguns_45acp_incendiary" and the icon
    /// file "45acp_incendiary_icon.png".
    /// </summary>
    private static string Key(int i) => "45acp_" + Names[i].ToLowerInvariant();

    internal static void Bind(EpicGunsPlugin plugin)
    {
        for (int i = 0; i < Names.Length; i++)
        {
            Damage[i] = EpicGunsConfig.BindSynced(plugin, Section, Names[i] + "Damage", 12f, $"{Elements[i]} damage added to each .45 ACP {Names[i]} round.", 0f, 250f);
            Damage[i].SettingChanged += Apply;
            LocalizationManager.Instance.AddToken("epicguns_" + Key(i), ".45 ACP " + Names[i]);
            LocalizationManager.Instance.AddToken("epicguns_" + Key(i) + "_desc", $".45 ACP rounds for the 1911 that add {Elements[i]} damage.");
        }
        CraftAmount = EpicGunsConfig.BindSynced(plugin, Section, "CraftAmount", 20, "Rounds made by each special .45 ACP recipe.");
        CraftAmount.SettingChanged += Apply;
    }

    internal static void Register()
    {
        for (int i = 0; i < Names.Length; i++)
        {
            var config = new ItemConfig
            {
                Name = "$epicguns_" + Key(i), Description = "$epicguns_" + Key(i) + "_desc", Amount = CraftAmount.Value, CraftingStation = CraftingStations.Forge, MinStationLevel = 1,
                StackSize = 200, Weight = 0.02f, Icon = EpicGunAssets.LoadSprite(Key(i) + "_icon.png"),
                Requirements = new[] { new RequirementConfig("Copper", 1, 0, true), new RequirementConfig("Coal", 2, 0, true), new RequirementConfig(Ingredients[i], 1, 0, true) }
            };
            Items[i] = new CustomItem("EpicGuns_45ACP_" + Names[i], "BoltBone", config);
            var shared = Items[i].ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo; shared.m_ammoType = EpicGunsPlugin.AmmoType; shared.m_teleportable = true;
            shared.m_attack.m_attackProjectile = PrefabManager.Instance.GetPrefab("EpicGuns_45ACP_Projectile");
            ItemManager.Instance.AddItem(Items[i]);
        }
        // Writes the current setting values onto the items just built; Apply does not use the null
        // sender.
        Apply(null, EventArgs.Empty);
    }

    internal static void Apply(object sender, EventArgs args)
    {
        for (int i = 0; i < Names.Length; i++)
        {
            // Skips rounds not yet built, because Bind subscribes Apply and a setting can change
            // before Register has run.
            if (Items[i] == null) continue;
            var damages = new HitData.DamageTypes { m_pierce = EpicGunsConfig.AmmoPierce.Value };
            // These cases must follow the order of Names and Elements; index 3 (Silver) takes the
            // default case, spirit.
            switch (i)
            {
                case 0: damages.m_fire = Damage[i].Value; break;
                case 1: damages.m_frost = Damage[i].Value; break;
                case 2: damages.m_poison = Damage[i].Value; break;
                default: damages.m_spirit = Damage[i].Value; break;
            }
            // A fresh DamageTypes is built on every call, so values from earlier calls never carry
            // over.
            Items[i].ItemDrop.m_itemData.m_shared.m_damages = damages;
            // Updates the recipe already registered, so a new CraftAmount takes effect without
            // adding the item again.
            Items[i].Recipe.Recipe.m_amount = CraftAmount.Value;
        }
    }

    /// <summary>
    /// Requires Bind to have run, since unsubscribing from a null entry throws.
    /// </summary>
    internal static void Shutdown()
    {
        foreach (var damage in Damage) damage.SettingChanged -= Apply;
        CraftAmount.SettingChanged -= Apply;
    }
}
