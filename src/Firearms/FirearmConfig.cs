/*
 * Binds the BepInEx settings for the shotgun, the assault rifle, their recipes and ammo, and the
 * dragon breath visuals. Bind must run before Shotgun or Rifle is read, since both start as null!.
 * The Float, Int and generic Bind helpers add a value range, an admin-only flag and a server-sync
 * note. They also forward each entry's SettingChanged to the single Changed event. Audio volumes
 * and flame visuals are bound directly instead, so they are not admin-only and changing them does
 * not raise Changed.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace EpicGuns;

/// <summary>
/// One weapon's settings. Fields that a weapon does not bind stay null, such as the shotgun's Iron,
/// Wood, Leather and BurstInterval, and the rifle's Bronze and Tin.
/// </summary>
internal sealed class LongGunSettings
{
    internal ConfigEntry<float>? Damage, UpgradeDamage, Speed, Spread, Reload, Stamina, Durability, Volume;
    internal ConfigEntry<int>? Count, Bronze, Tin, Iron, Wood, Leather, UpgradeMetal;
    internal ConfigEntry<float>? BurstInterval;
}

internal static class LongGunConfig
{
    internal static LongGunSettings Shotgun = null!, Rifle = null!;
    internal static ConfigEntry<float>? FireBonus, ShellDamage, RifleAmmoDamage, FlameWidth, FlameLifetime;
    internal static ConfigEntry<bool>? Flames;
    internal static ConfigEntry<int>? ShellBatch, BuckCopper, BuckCoal, DragonCopper, DragonCoal;
    internal static ConfigEntry<int>? RifleBatch, RifleCopper, RifleCoal, RifleIron;
    /// <summary>
    /// Raised for any change to an entry bound through the generic Bind helper. The sender and args
    /// are those of the changed entry.
    /// </summary>
    internal static event EventHandler? Changed;

    internal static void Bind(EpicGunsPlugin plugin)
    {
        // Positional order is damage, pierce per quality, speed, spread, reload, stamina,
        // durability, count. The shotgun's 40 pierce covers the whole shot of 12 pellets.
        Shotgun = Weapon(plugin, "Shotgun", 40, 6, 65, 6, 1.8f, 10, 300, 12);
        Rifle = Weapon(plugin, "Assault Rifle", 18, 3, 110, 1.4f, 1.1f, 6, 400, 3);
        // Only the rifle gets a burst interval, limited to 0.06 to 0.5 seconds.
        Rifle.BurstInterval = Float(plugin, "Assault Rifle", "BurstInterval", .12f, "Seconds between rounds in a burst.", .06f, .5f);
        Shotgun.Bronze = Int(plugin, "Shotgun Recipe", "Bronze", 15); Shotgun.Tin = Int(plugin, "Shotgun Recipe", "Tin", 15);
        Shotgun.UpgradeMetal = Int(plugin, "Shotgun Recipe", "BronzePerUpgradeLevel", 5, 1, 100);
        Rifle.Iron = Int(plugin, "Assault Rifle Recipe", "Iron", 20); Rifle.Wood = Int(plugin, "Assault Rifle Recipe", "FineWood", 10); Rifle.Leather = Int(plugin, "Assault Rifle Recipe", "LeatherScraps", 5);
        Rifle.UpgradeMetal = Int(plugin, "Assault Rifle Recipe", "IronPerUpgradeLevel", 10, 1, 100);
        // Shell pierce is split across the pellets, so 20 over 12 pellets adds about 1.67 each.
        ShellDamage = Float(plugin, "12 Gauge Ammo", "PiercePerShell", 20, "Total shell pierce divided across all pellets; added to weapon damage.", 0, 500);
        FireBonus = Float(plugin, "12 Gauge Ammo", "DragonFireBonus", .25f, "Extra fire as a fraction of the shot's pierce damage, including quality and damage modifiers.", 0, 2f);
        // Ingredient counts pass a minimum of 1, so a recipe entry can never ask for zero of an
        // item.
        ShellBatch = Int(plugin, "12 Gauge Ammo", "CraftAmount", 10); BuckCopper = Int(plugin, "12 Gauge Ammo", "BuckshotCopper", 1, 1, 100); BuckCoal = Int(plugin, "12 Gauge Ammo", "BuckshotCoal", 1, 1, 100);
        DragonCopper = Int(plugin, "12 Gauge Ammo", "DragonBreathCopper", 2, 1, 100); DragonCoal = Int(plugin, "12 Gauge Ammo", "DragonBreathCoal", 2, 1, 100);
        RifleAmmoDamage = Float(plugin, "Rifle Ammo", "PiercePerRound", 10, "Pierce added to each rifle bullet.", 0, 500);
        RifleBatch = Int(plugin, "Rifle Ammo", "CraftAmount", 30); RifleCopper = Int(plugin, "Rifle Ammo", "Copper", 1, 1, 100); RifleCoal = Int(plugin, "Rifle Ammo", "Coal", 2, 1, 100); RifleIron = Int(plugin, "Rifle Ammo", "Iron", 1, 1, 100);
        // These visual entries use plain Config.Bind, so they stay per-client and do not fire
        // Changed.
        Flames = plugin.Config.Bind("Dragon Breath Visuals", "Enabled", true, "Local flame trail effects; does not change fire damage.");
        FlameWidth = plugin.Config.Bind("Dragon Breath Visuals", "Width", .12f, new ConfigDescription("Flame width in metres.", new AcceptableValueRange<float>(.02f, .4f)));
        FlameLifetime = plugin.Config.Bind("Dragon Breath Visuals", "Lifetime", .14f, new ConfigDescription("Flame trail duration in seconds.", new AcceptableValueRange<float>(.03f, .3f)));
    }

    /// <summary>
    /// The count key depends on the name. "Shotgun" gets PelletCount capped at 24, and any other
    /// name gets BurstRounds capped at 6. The volume key drops spaces, so "Assault Rifle" becomes
    /// "AssaultRifleVolume".
    /// </summary>
    static LongGunSettings Weapon(EpicGunsPlugin p, string name, float damage, float upgrade, float speed, float spread, float reload, float stamina, float durability, int count) => new()
    {
        Damage = Float(p, name, "WeaponPierce", damage, "Weapon pierce. Shotgun value is the whole shot, not each pellet.", 0, 1000), UpgradeDamage = Float(p, name, "PiercePerQuality", upgrade, "Extra weapon pierce per quality level.", 0, 100),
        Speed = Float(p, name, "ProjectileSpeed", speed, "Projectile speed in metres per second.", 10, 250), Spread = Float(p, name, "SpreadDegrees", spread, "Maximum random spread per axis in degrees.", 0, 25),
        Reload = Float(p, name, "ReloadSeconds", reload, "Base reload between shots/bursts. Bows skill also affects reload.", .3f, 10), Stamina = Float(p, name, "StaminaPerTrigger", stamina, "Stamina consumed per shot/burst.", 0, 100),
        Durability = Float(p, name, "Durability", durability, "Base weapon durability.", 10, 2000), Count = Int(p, name, name == "Shotgun" ? "PelletCount" : "BurstRounds", count, 1, name == "Shotgun" ? 24 : 6),
        Volume = p.Config.Bind("Audio", name.Replace(" ", "") + "Volume", .8f, new ConfigDescription("Local gunshot volume.", new AcceptableValueRange<float>(0, 1)))
    };

    static ConfigEntry<float> Float(EpicGunsPlugin p, string section, string key, float value, string description, float min, float max)
        => Bind(p, section, key, value, description, new AcceptableValueRange<float>(min, max));
    /// <summary>
    /// When not given, the range is 1 to 200, and every Int entry shares the same generic
    /// description.
    /// </summary>
    static ConfigEntry<int> Int(EpicGunsPlugin p, string section, string key, int value, int min = 1, int max = 200)
        => Bind(p, section, key, value, "Crafting count or projectile count, as named.", new AcceptableValueRange<int>(min, max));
    static ConfigEntry<T> Bind<T>(EpicGunsPlugin p, string section, string key, T value, string description, AcceptableValueBase range)
    {
        // The admin-only flag comes through Jotunn's ConfigurationManagerAttributes, and the sync
        // note is added to each description.
        ConfigEntry<T> entry = p.Config.Bind(section, key, value, new ConfigDescription(description + " [Synced with server]", range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Each entry adds its own forwarding handler, so a single change raises Changed once.
        entry.SettingChanged += (sender, args) => Changed?.Invoke(sender, args);
        return entry;
    }
}
