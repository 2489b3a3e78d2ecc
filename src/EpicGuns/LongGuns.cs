/*
 * Adds a pump shotgun, an automatic rifle and three ammo items, and keeps their stats and recipes
 * in step with config. Initialize binds config, subscribes Apply to config changes, adds
 * localization tokens and loads the gunshot clips. Register later clones stock items, stores each
 * one in Items by prefab name, and calls Apply once, because the clones start with zeroed stats.
 * Config and Requirements read bound config entries, so Initialize must run before Register. Three
 * Harmony patches change runtime behavior: shotgun hits are split across pellets, the rifle uses
 * one cartridge per burst shot, and the rifle attack is kept running while bursts remain.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace EpicGuns
{
    internal static class LongGuns
    {
        internal const string Shotgun = "EpicGuns_Shotgun";
        internal const string Rifle = "EpicGuns_AssaultRifle";
        internal const string Buckshot = "EpicGuns_Buckshot";
        internal const string Dragon = "EpicGuns_DragonBreath";
        internal const string RifleAmmo = "EpicGuns_RifleAmmo";
        /// <summary>
        /// Weapons and ammo share these type strings. An ammo item feeds a weapon only when the two
        /// m_ammoType values match.
        /// </summary>
        private const string ShellType = "$epicguns_12g";
        private const string RifleType = "$epicguns_rifleammo";
        internal static AudioClip ShotgunClip;
        internal static AudioClip RifleClip;
        /// <summary>
        /// Keyed by prefab name. Dictionary.Add throws on a duplicate key, so Register can succeed
        /// only once per process.
        /// </summary>
        private static readonly Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>();
        /// <summary>
        /// These checks match the shared name token, so they hold for every instance and quality
        /// level. A null item compares as null and yields false.
        /// </summary>
        internal static bool IsShotgun(ItemDrop.ItemData item) => item?.m_shared.m_name == "$epicguns_shotgun";
        internal static bool IsRifle(ItemDrop.ItemData item) => item?.m_shared.m_name == "$epicguns_assaultrifle";
        internal static bool IsLongGun(ItemDrop.ItemData item) => IsShotgun(item) || IsRifle(item);
        internal static void Initialize(EpicGunsPlugin plugin, ManualLogSource logger)
        {
            // Apply then reruns on every config change until Shutdown removes the handler.
            LongGunConfig.Bind(plugin); LongGunConfig.Changed += Apply;
            Token("shotgun", "Pump Action");
            Token("shotgun_desc", "A bronze-fitted pump shotgun. Uses Bows skill. Damage shown is for the entire shot, divided across all pellets.");
            Token("assaultrifle", "M16"); Token("assaultrifle_desc", "A Swamp-tier M16 chambered in 556. Fires a configurable automatic burst with one cartridge consumed per bullet. Uses Bows skill.");
            Token("12g", "12 Gauge"); Token("buckshot", "12 Gauge Buckshot"); Token("buckshot_desc", "A spread of lead pellets. Shell damage is divided across the whole shot.");
            Token("dragonbreath", "12 Gauge Dragon's Breath"); Token("dragonbreath_desc", "Flaming pellets. Adds configurable bonus fire damage to the shot's pierce damage (25% by default).");
            Token("rifleammo", "556"); Token("rifleammo_desc", "Standard 556 cartridges for the M16.");
            ShotgunClip = EpicGunAssets.LoadWave("shotgun_gunshot.wav", "EpicGuns_Shotgun_Report", logger);
            RifleClip = EpicGunAssets.LoadWave("rifle_gunshot.wav", "EpicGuns_Rifle_Report", logger);
        }
        internal static void Shutdown() => LongGunConfig.Changed -= Apply;
        private static void Token(string key, string text) => LocalizationManager.Instance.AddToken("epicguns_" + key, text);
        internal static void Register(ManualLogSource logger)
        {
            RegisterAmmo(Buckshot, "buckshot", ShellType, false, false);
            RegisterAmmo(Dragon, "dragonbreath", ShellType, true, false);
            RegisterAmmo(RifleAmmo, "rifleammo", RifleType, false, true);
            RegisterWeapon(Shotgun, "shotgun", false, logger);
            RegisterWeapon(Rifle, "assaultrifle", true, logger);
            FirearmAudio.RegisterPump();
            Apply(null, System.EventArgs.Empty);
        }
        /// <summary>
        /// Weapons get a stack of 1, weight 4 and forge repair. Ammo stacks to 200 at weight 0.03.
        /// Rifle items need forge level 2, and everything else needs level 1.
        /// </summary>
        private static ItemConfig Config(string key, string icon, bool weapon, bool rifle)
        {
            return new ItemConfig { Name = "$epicguns_" + key, Description = "$epicguns_" + key + "_desc", CraftingStation = CraftingStations.Forge, RepairStation = weapon ? CraftingStations.Forge : null, MinStationLevel = rifle ? 2 : 1, Amount = 1, StackSize = weapon ? 1 : 200, Weight = weapon ? 4f : 0.03f, Icon = EpicGunAssets.LoadSprite(icon), Requirements = Requirements(key) };
        }
        /// <summary>
        /// The key is the name token without its prefix. Entry order matters, because Apply copies
        /// amounts into recipe slots by index. The default branch serves the rifle cartridge key.
        /// </summary>
        private static RequirementConfig[] Requirements(string key)
        {
            var s = LongGunConfig.Shotgun; var r = LongGunConfig.Rifle;
            switch (key)
            {
                case "shotgun": return new[] { new RequirementConfig("Bronze", s.Bronze.Value, s.UpgradeMetal.Value), new RequirementConfig("Tin", s.Tin.Value, 0) };
                case "assaultrifle": return new[] { new RequirementConfig("Iron", r.Iron.Value, r.UpgradeMetal.Value), new RequirementConfig("FineWood", r.Wood.Value, 5), new RequirementConfig("LeatherScraps", r.Leather.Value, 2) };
                case "buckshot": return new[] { new RequirementConfig("Copper", LongGunConfig.BuckCopper.Value, 0), new RequirementConfig("Coal", LongGunConfig.BuckCoal.Value, 0) };
                case "dragonbreath": return new[] { new RequirementConfig("Copper", LongGunConfig.DragonCopper.Value, 0), new RequirementConfig("Coal", LongGunConfig.DragonCoal.Value, 0) };
                default: return new[] { new RequirementConfig("Iron", LongGunConfig.RifleIron.Value, 0), new RequirementConfig("Copper", LongGunConfig.RifleCopper.Value, 0), new RequirementConfig("Coal", LongGunConfig.RifleCoal.Value, 0) };
            }
        }
        private static void RegisterAmmo(string name, string key, string type, bool fire, bool rifle)
        {
            var config = Config(key, key + "_icon.png", false, rifle);
            // The recipe yields a configurable batch of rounds rather than one.
            config.Amount = rifle ? LongGunConfig.RifleBatch.Value : LongGunConfig.ShellBatch.Value;
            var ammo = new CustomItem(name, "BoltBone", config); var shared = ammo.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo; shared.m_ammoType = type;
            // Damage is cleared here. Apply then sets pierce from config, so the ammo carries only
            // the configured pierce value.
            shared.m_damages = default; shared.m_damagesPerLevel = default; shared.m_attackForce = 0; shared.m_teleportable = true;
            var attack = shared.m_attack; attack.m_projectileVel = attack.m_projectileVelMin = attack.m_projectileAccuracy = attack.m_projectileAccuracyMin = 0;
            attack.m_attackHitNoise = 0;
            // The bolt's projectile is cloned under a new name, so the changes below affect only
            // this ammo type.
            var projectile = PrefabManager.Instance.CreateClonedPrefab(name + "_Projectile", attack.m_attackProjectile);
            var component = projectile.GetComponent<Projectile>();
            // Rifle rounds are thinner and live 2 seconds. Shotgun pellets are wider and expire
            // after 0.75 seconds.
            component.m_gravity = 0.3f; component.m_rayRadius = rifle ? 0.015f : 0.025f; component.m_ttl = rifle ? 2f : .75f;
            // Projectiles neither drop a pickup nor stick to anything they hit, and they spawn
            // nothing on impact.
            component.m_respawnItemOnHit = component.m_stayAfterHitDynamic = component.m_stayAfterHitStatic = false;
            component.m_spawnOnHit = null; component.m_aoe = 0;
            BulletModel.ReplaceBoltVisual(projectile);
            if (fire) FlamePelletVisual.Configure(projectile);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(projectile, false));
            attack.m_attackProjectile = projectile; Items.Add(name, ammo); ItemManager.Instance.AddItem(ammo);
        }
        private static void RegisterWeapon(string name, string key, bool rifle, ManualLogSource logger)
        {
            // Bow type makes the weapon draw ammo. Attaching and animating it as a one-handed
            // weapon puts it in the right hand, where the aim controller looks for the model.
            var weapon = new CustomItem(name, "CrossbowArbalest", Config(key, key + "_icon.png", true, rifle)); var shared = weapon.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Bow; shared.m_attachOverride = ItemDrop.ItemData.ItemType.OneHandedWeapon; shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            // A max quality of 4 allows three upgrades, each adding the per-level durability and
            // damage.
            shared.m_skillType = Skills.SkillType.Bows; shared.m_ammoType = rifle ? RifleType : ShellType; shared.m_maxQuality = 4;
            shared.m_useDurability = shared.m_canBeReparied = true; shared.m_durabilityPerLevel = 50; shared.m_useDurabilityDrain = 1;
            shared.m_damages = default; shared.m_damagesPerLevel = default; shared.m_attackForce = rifle ? 12 : 30;
            shared.m_backstabBonus = 2; shared.m_blockable = shared.m_dodgeable = true;
            shared.m_startEffect = new EffectList(); shared.m_holdStartEffect = new EffectList(); shared.m_triggerEffect = new EffectList();
            // Reload is required but has no reload animation. The firing motion borrows the spear
            // poke.
            var attack = shared.m_attack; attack.m_requiresReload = true; attack.m_reloadAnimation = string.Empty; attack.m_attackAnimation = "spear_poke";
            attack.m_bowDraw = attack.m_skillAccuracy = attack.m_randomVelocity = false; attack.m_perBurstResourceUsage = false; attack.m_destroyPreviousProjectile = false;
            attack.m_attackRange = .85f; attack.m_attackHeight = 1.28f; attack.m_attackOffset = .18f; attack.m_attackStartNoise = 45; attack.m_attackHitNoise = 70;
            // Every other effect list is emptied, so the gunshot sound comes only from the burst
            // effect.
            attack.m_startEffect = new EffectList(); attack.m_triggerEffect = new EffectList(); attack.m_burstEffect = SoundEffect(name, rifle);
            LongGunModel.Replace(weapon.ItemPrefab, rifle, logger);
            Items.Add(name, weapon); ItemManager.Instance.AddItem(weapon);
        }
        private static EffectList SoundEffect(string name, bool rifle) => FirearmAudio.Create(name + "_ShotSound", rifle ? FirearmSoundKind.Rifle : FirearmSoundKind.Shotgun);
        internal static void Apply(object sender, System.EventArgs args)
        {
            foreach (var pair in Items)
            {
                var item = pair.Value; var shared = item.ItemDrop.m_itemData.m_shared;
                // Item kind is decided from the dictionary key. Rifle ammo counts as rifle for
                // batch size and damage.
                var weapon = pair.Key == Shotgun || pair.Key == Rifle; var rifle = pair.Key == Rifle || pair.Key == RifleAmmo;
                if (weapon)
                {
                    var config = rifle ? LongGunConfig.Rifle : LongGunConfig.Shotgun;
                    shared.m_damages.m_pierce = config.Damage.Value; shared.m_damagesPerLevel.m_pierce = config.UpgradeDamage.Value; shared.m_maxDurability = config.Durability.Value;
                    var attack = shared.m_attack; attack.m_attackStamina = config.Stamina.Value; attack.m_projectileVel = attack.m_projectileVelMin = config.Speed.Value;
                    // Count means pellets for the shotgun and bursts for the rifle. Count 8 gives
                    // a shotgun eight pellets in one burst; Count 3 gives the rifle three
                    // single-bullet bursts spaced by BurstInterval.
                    attack.m_projectileAccuracy = attack.m_projectileAccuracyMin = config.Spread.Value; attack.m_reloadTime = config.Reload.Value; attack.m_projectiles = rifle ? 1 : config.Count.Value;
                    attack.m_projectileBursts = rifle ? config.Count.Value : 1; attack.m_burstInterval = rifle ? config.BurstInterval.Value : 0;
                    attack.m_recoilPushback = EpicGunsConfig.DisableFiringPushback.Value ? 0 : EpicGunsConfig.FiringPushback.Value;
                }
                else shared.m_damages.m_pierce = rifle ? LongGunConfig.RifleAmmoDamage.Value : LongGunConfig.ShellDamage.Value;
                // Items without a created recipe keep their new stats but skip the recipe update.
                var recipe = item.Recipe?.Recipe;
                if (recipe == null) continue;
                recipe.m_amount = weapon ? 1 : rifle ? LongGunConfig.RifleBatch.Value : LongGunConfig.ShellBatch.Value;
                // Substring(10) strips the ten-character "$epicguns_" prefix, so
                // "$epicguns_buckshot" becomes "buckshot".
                var requirements = Requirements(shared.m_name.Substring(10));
                // Slots are paired by index up to the shorter array. Extra recipe resources keep
                // their old amounts.
                for (int i = 0; i < recipe.m_resources.Length && i < requirements.Length; i++) { recipe.m_resources[i].m_amount = requirements[i].Amount; recipe.m_resources[i].m_amountPerLevel = requirements[i].AmountPerLevel; }
            }
        }
    }
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class ShotgunDamagePatch
    {
        /// <summary>
        /// Running last means this prefix sees hit data after other prefixes have changed it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // Every pellet carries the whole shot's stats, so each is scaled by 1/Count. At 80
            // damage with Count 8, each pellet deals 10. Fire is added after the split: with 10
            // pierce and a bonus of 0.25, each pellet gains 2.5 fire.
            if (!LongGuns.IsShotgun(item) || hitData == null) return;
            float count = LongGunConfig.Shotgun.Count.Value;
            hitData.m_damage.Modify(1f / count); hitData.m_pushForce /= count; hitData.m_skillRaiseAmount /= count;
            if (ammo?.m_shared.m_name == "$epicguns_dragonbreath") hitData.m_damage.m_fire += hitData.m_damage.m_pierce * LongGunConfig.FireBonus.Value;
        }
    }
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class RifleAmmoPatch
    {
        private static readonly System.Reflection.MethodInfo UseAmmo = AccessTools.Method(typeof(Attack), "UseAmmo");
        /// <summary>
        /// The first burst runs unchanged. Each later rifle burst calls the private UseAmmo through
        /// reflection, and args[0] receives the ammo item it used. When UseAmmo reports failure,
        /// the attack is stopped and the original burst is skipped, so no bullet fires without a
        /// cartridge.
        /// </summary>
        private static bool Prefix(Attack __instance, ItemDrop.ItemData ___m_weapon, int ___m_projectileBurstsFired, ref ItemDrop.ItemData ___m_lastUsedAmmo)
        {
            if (!LongGuns.IsRifle(___m_weapon) || ___m_projectileBurstsFired == 0) return true;
            var args = new object[1];
            if (!(bool)UseAmmo.Invoke(__instance, args)) { __instance.Stop(); return false; }
            ___m_lastUsedAmmo = (ItemDrop.ItemData)args[0]; return true;
        }
    }
    [HarmonyPatch(typeof(Attack), "Update")]
    internal static class RifleBurstLifetimePatch
    {
        /// <summary>
        /// The state is true only while a rifle attack has started, still has bursts left, is not
        /// aborted, and the character is neither staggering nor still in the attack animation. For
        /// that frame only, the original Update sees m_wasInAttack cleared.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData ___m_weapon, Character ___m_character, bool ___m_projectileAttackStarted, int ___m_projectileBurstsFired, bool ___m_abortAttack, Attack __instance, ref bool ___m_wasInAttack, out bool __state)
        {
            __state = LongGuns.IsRifle(___m_weapon) && ___m_wasInAttack && ___m_projectileAttackStarted
                && ___m_projectileBurstsFired < __instance.m_projectileBursts && !___m_abortAttack
                && !___m_character.IsStaggering() && !___m_character.InAttack();
            if (__state) ___m_wasInAttack = false;
        }
        private static void Postfix(bool __state, bool ___m_attackDone, ref bool ___m_wasInAttack)
        {
            // The flag is set back unless the original Update marked the attack done during this
            // frame.
            if (__state && !___m_attackDone) ___m_wasInAttack = true;
        }
    }
}
