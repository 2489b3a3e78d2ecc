/*
 * BepInEx entry point that sets up config, assets and helpers in Awake, applies Harmony patches,
 * and waits for Jotunn to report vanilla items before building its items. RegisterItems clones a
 * bolt prefab into the .45 ACP ammo, with a new projectile visual, and clones a crossbow into the
 * 1911. It keeps both SharedData objects so ApplyConfiguredBalance can rewrite damage, stamina,
 * speed, reload and pushback in place when a balance setting changes. Is1911 and IsEpicGun match
 * items by prefab-name prefix or shared name token. OnDestroy detaches the events, shuts down the
 * helpers and removes the patches.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace EpicGuns;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class EpicGunsPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.ralneria.epicguns";
    public const string PluginName = "EpicGuns";
    public const string PluginVersion = "0.5.0";
    public const string PistolPrefab = "EpicGuns_1911";
    public const string AmmoPrefab = "EpicGuns_45ACP";
    /// <summary>
    /// Both the ammo and the pistol set m_ammoType to this token, which links the pistol to this
    /// ammo.
    /// </summary>
    public const string AmmoType = "$epicguns_ammo_45acp";

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points to this instance.
    /// </summary>
    internal static EpicGunsPlugin Instance;
    /// <summary>
    /// Stays null when the WAV is missing or invalid, or in batch mode.
    /// </summary>
    internal static AudioClip GunshotClip;

    private Harmony _harmony;
    /// <summary>
    /// Null until registration succeeds; ApplyConfiguredBalance checks for null before writing.
    /// </summary>
    private ItemDrop.ItemData.SharedData _pistolShared;
    private ItemDrop.ItemData.SharedData _ammoShared;

    private void Awake()
    {
        Instance = this;
        EpicGunsConfig.Bind(this);
        // Subscribes before any item exists, which is safe because ApplyConfiguredBalance skips
        // the cached data while it is null.
        EpicGunsConfig.SubscribeBalanceChanges(OnBalanceConfigChanged);
        // Must come before any LoadSprite or LoadWave call, because ResolvePath reads the
        // directory recorded here.
        EpicGunAssets.Initialize(Info.Location, Logger);
        LongGuns.Initialize(this, Logger);
        SpecialAmmo.Bind(this);
        FirearmAudio.Initialize(this, Logger);

        LocalizationManager.Instance.AddToken("epicguns_1911", "1911");
        LocalizationManager.Instance.AddToken("epicguns_1911_desc",
            "A hard-hitting sidearm chambered in .45 ACP. Uses Bow skill and Bow-category magic effects.");
        LocalizationManager.Instance.AddToken("epicguns_45acp", ".45 ACP");
        LocalizationManager.Instance.AddToken("epicguns_45acp_desc", "Heavy pistol cartridges for the 1911.");
        LocalizationManager.Instance.AddToken("epicguns_ammo_45acp", ".45 ACP");
        GunshotClip = EpicGunAssets.LoadWave("1911_gunshot.wav", "EpicGuns_1911_Gunshot", Logger);

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();
        // Cloning "BoltBone" and "CrossbowArbalest" needs the vanilla prefabs, which exist only
        // once this event fires.
        ItemManager.OnVanillaItemsAvailable += RegisterItems;
        Logger.LogInfo("EpicGuns 0.5.0 loaded. Waiting for vanilla item prefabs.");
    }

    private void OnDestroy()
    {
        ItemManager.OnVanillaItemsAvailable -= RegisterItems;
        EpicGunsConfig.UnsubscribeBalanceChanges(OnBalanceConfigChanged);
        SpecialAmmo.Shutdown();
        LongGuns.Shutdown();
        _harmony?.UnpatchAll(PluginGuid);
        if (Instance == this) Instance = null;
    }

    private void RegisterItems()
    {
        // Run exactly once when the vanilla item prefabs become available.
        ItemManager.OnVanillaItemsAvailable -= RegisterItems;

        // Runs in the order ammo, pistol, long guns, special ammo. An exception is logged and
        // stops the remaining steps, but items added earlier stay registered.
        try
        {
            RegisterAmmo();
            RegisterPistol();
            LongGuns.Register(Logger);
            SpecialAmmo.Register();
            Logger.LogInfo("Registered 1911, Pump Action, M16, and eight ammunition types. Epic Loot category: Bows.");
        }
        catch (System.Exception exception)
        {
            Logger.LogError($"EpicGuns item registration failed: {exception}");
        }
    }

    private void RegisterAmmo()
    {
        // One craft gives 20 rounds. The requirement numbers are amount, amount per upgrade level,
        // and whether the material is recovered.
        var config = new ItemConfig
        {
            Name = "$epicguns_45acp",
            Description = "$epicguns_45acp_desc",
            Amount = 20,
            CraftingStation = CraftingStations.Forge,
            MinStationLevel = 1,
            StackSize = 200,
            Weight = 0.02f,
            Requirements = new[]
            {
                new RequirementConfig("Copper", 1, 0, true),
                new RequirementConfig("Coal", 2, 0, true),
                new RequirementConfig("Resin", 1, 0, true), }
        };
        var icon = EpicGunAssets.LoadSprite("45acp_icon.png");
        if (icon != null) config.Icon = icon;

        // Clones the bone bolt so the ammo inherits an attack block that carries a projectile
        // prefab.
        var item = new CustomItem(AmmoPrefab, "BoltBone", config);

        var shared = item.ItemDrop.m_itemData.m_shared;
        _ammoShared = shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
        if (icon != null) shared.m_icons = new[] { icon };
        shared.m_ammoType = AmmoType;
        shared.m_maxStackSize = 200;
        shared.m_weight = 0.02f;
        // A fresh DamageTypes drops every damage copied from the bolt, leaving pierce as the only
        // nonzero damage.
        shared.m_damages = new HitData.DamageTypes();
        shared.m_damages.m_pierce = EpicGunsConfig.AmmoPierce.Value;
        shared.m_attackForce = 8f;
        shared.m_teleportable = true;

        // The projectile is replaced only when the cloned ammo has an attack block; otherwise the
        // ammo keeps none.
        if (shared.m_attack != null)
        {
            shared.m_attack.m_projectileVel = 0f;
            shared.m_attack.m_projectileVelMin = 0f;
            shared.m_attack.m_projectileAccuracy = 0f;
            shared.m_attack.m_projectileAccuracyMin = 0f;
            shared.m_attack.m_attackHitNoise = 8f;
            CreateBulletProjectile(shared);
        }

        ItemManager.Instance.AddItem(item);
        Logger.LogInfo(".45 ACP recipe: 20 rounds from 1 Copper, 2 Coal, and 1 Resin at a level 1 Forge.");
    }

    private void RegisterPistol()
    {
        var config = new ItemConfig
        {
            Name = "$epicguns_1911",
            Description = "$epicguns_1911_desc",
            Amount = 1,
            CraftingStation = CraftingStations.Forge,
            RepairStation = CraftingStations.Forge,
            MinStationLevel = 1,
            StackSize = 1,
            Weight = 1.8f,
            Requirements = new[]
            {
                new RequirementConfig("Bronze", 8, 4, true),
                new RequirementConfig("FineWood", 4, 2, true),
                new RequirementConfig("DeerHide", 2, 1, true)
            }
        };
        var icon = EpicGunAssets.LoadSprite("1911_icon.png");
        if (icon != null) config.Icon = icon;

        // Typed as a Bow so it uses ammo and the Bows skill, but attached and animated as a
        // one-handed weapon.
        var item = new CustomItem(PistolPrefab, "CrossbowArbalest", config);

        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        shared.m_attachOverride = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
        if (icon != null) shared.m_icons = new[] { icon };
        shared.m_skillType = Skills.SkillType.Bows;
        shared.m_ammoType = AmmoType;
        shared.m_weight = 1.8f;
        // Quality runs up to 4, and durability grows by 50 per level from the base of 250.
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_maxDurability = 250f;
        shared.m_durabilityPerLevel = 50f;
        shared.m_useDurabilityDrain = 1f;
        shared.m_canBeReparied = true;
        shared.m_damages = new HitData.DamageTypes();
        shared.m_damages.m_pierce = EpicGunsConfig.WeaponPierce.Value;
        shared.m_damagesPerLevel = new HitData.DamageTypes();
        shared.m_damagesPerLevel.m_pierce = 4f;
        shared.m_attackForce = 24f;
        shared.m_backstabBonus = 2f;
        shared.m_blockable = true;
        shared.m_dodgeable = true;
        // Empty effect lists remove the crossbow's cloned start, hold and trigger effects.
        shared.m_startEffect = new EffectList();
        shared.m_holdStartEffect = new EffectList();
        shared.m_triggerEffect = new EffectList();

        var attack = shared.m_attack;
        _pistolShared = shared;
        attack.m_attackStamina = EpicGunsConfig.StaminaPerShot.Value;
        attack.m_attackStartNoise = 35f;
        attack.m_attackHitNoise = 65f;
        attack.m_projectileVel = EpicGunsConfig.ProjectileSpeed.Value;
        attack.m_projectileVelMin = EpicGunsConfig.ProjectileSpeed.Value;
        attack.m_projectileAccuracy = 0.65f;
        attack.m_projectileAccuracyMin = 0.65f;
        attack.m_randomVelocity = false;
        attack.m_skillAccuracy = false;
        attack.m_projectiles = 1;
        attack.m_projectileBursts = 1;
        attack.m_requiresReload = true;
        // For example, a FireRate of 2 gives 0.5 s between shots.
        attack.m_reloadTime = 1f / EpicGunsConfig.FireRate.Value;
        attack.m_reloadAnimation = string.Empty;
        attack.m_attackAnimation = "spear_poke";
        // The configured pushback applies only when the disable flag is false; otherwise it is
        // zero.
        attack.m_recoilPushback = EpicGunsConfig.DisableFiringPushback.Value
            ? 0f
            : EpicGunsConfig.FiringPushback.Value;
        attack.m_attackRange = 0.72f;
        attack.m_attackHeight = 1.28f;
        attack.m_attackOffset = 0.18f;
        attack.m_bowDraw = false;
        attack.m_startEffect = new EffectList();
        attack.m_triggerEffect = new EffectList();
        // The gunshot is attached as the burst effect, replacing the emptied crossbow effects.
        attack.m_burstEffect = FirearmAudio.Create("EpicGuns_1911_ShotSound", FirearmSoundKind.Pistol);

        // The visual is swapped before AddItem, so the registered prefab already carries the new
        // model.
        PistolModel.ReplaceCrossbowVisual(item.ItemPrefab, Logger);
        ItemManager.Instance.AddItem(item);
        Logger.LogInfo("1911 stats: Bow item / Bows skill / .45 ACP / configurable damage and fire rate / right-arm pistol aim / firing pushback "
            + (attack.m_recoilPushback <= 0f ? "disabled." : attack.m_recoilPushback.ToString("0.##") + "."));
    }
    private void OnBalanceConfigChanged(object sender, System.EventArgs args) => ApplyConfiguredBalance();
    /// <summary>
    /// Calls the LongGuns and SpecialAmmo handlers first with a null sender. Ammo pierce is updated
    /// even when the pistol is missing, because the pistol check returns only after that write.
    /// </summary>
    private void ApplyConfiguredBalance()
    {
        LongGuns.Apply(null, System.EventArgs.Empty);
        SpecialAmmo.Apply(null, System.EventArgs.Empty);
        if (_ammoShared != null) _ammoShared.m_damages.m_pierce = EpicGunsConfig.AmmoPierce.Value;
        if (_pistolShared == null || _pistolShared.m_attack == null) return;
        _pistolShared.m_damages.m_pierce = EpicGunsConfig.WeaponPierce.Value;
        var attack = _pistolShared.m_attack;
        attack.m_attackStamina = EpicGunsConfig.StaminaPerShot.Value;
        // The chained assignment keeps the minimum velocity equal to the maximum, so shot speed
        // does not vary.
        attack.m_projectileVel = attack.m_projectileVelMin = EpicGunsConfig.ProjectileSpeed.Value;
        attack.m_reloadTime = 1f / EpicGunsConfig.FireRate.Value;
        attack.m_recoilPushback = EpicGunsConfig.DisableFiringPushback.Value ? 0f : EpicGunsConfig.FiringPushback.Value;
    }

    /// <summary>
    /// If the bolt has no projectile prefab, the method returns and the ammo keeps whatever
    /// projectile reference it had.
    /// </summary>
    private static void CreateBulletProjectile(ItemDrop.ItemData.SharedData ammoShared)
    {
        var original = ammoShared.m_attack.m_attackProjectile;
        if (original == null) return;

        // The visual is changed on a named clone, so the original bolt projectile stays as it was.
        var projectile = PrefabManager.Instance.CreateClonedPrefab("EpicGuns_45ACP_Projectile", original);
        BulletModel.ReplaceBoltVisual(projectile);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(projectile, false));
        // The ammo's attack now fires the new clone in place of the bolt's projectile.
        ammoShared.m_attack.m_attackProjectile = projectile;
    }

    /// <summary>
    /// Checking the prefix instead of the exact name also matches names with a suffix, such as a
    /// trailing "(Clone)". The name token covers items without a drop prefab.
    /// </summary>
    internal static bool Is1911(ItemDrop.ItemData item)
    {
        return item != null &&
            ((item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(PistolPrefab, System.StringComparison.Ordinal)) ||
             item.m_shared.m_name == "$epicguns_1911");
    }

    /// <summary>
    /// Matches any item whose prefab starts with "EpicGuns_" or whose name token starts with
    /// "$epicguns_". That includes the .45 ACP ammo as well as the guns.
    /// </summary>
    internal static bool IsEpicGun(ItemDrop.ItemData item)
    {
        return item != null && ((item.m_dropPrefab != null &&
            item.m_dropPrefab.name.StartsWith("EpicGuns_", System.StringComparison.Ordinal)) ||
            item.m_shared.m_name.StartsWith("$epicguns_", System.StringComparison.Ordinal));
    }
}
