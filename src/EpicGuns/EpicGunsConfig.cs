/*
 * Declares and binds every setting through BepInEx's ConfigFile. Balance and recoil entries go
 * through BindSynced, which adds a "[Synced with server]" note and marks them IsAdminOnly through
 * Jotunn's ConfigurationManagerAttributes. Audio, tracer and aim-pose entries are bound locally
 * with a plain description or range. Bind must run before any field is read and before
 * SubscribeBalanceChanges, which attaches one handler to the seven balance and recoil entries;
 * UnsubscribeBalanceChanges detaches the same seven.
 */
using BepInEx.Configuration;
using Jotunn.Configs;

namespace EpicGuns;

internal static class EpicGunsConfig
{
    /// <summary>
    /// All of these fields stay null until Bind runs, so reading one earlier throws.
    /// </summary>
    internal static ConfigEntry<float> FireRate;
    internal static ConfigEntry<float> WeaponPierce, AmmoPierce, ProjectileSpeed;
    internal static ConfigEntry<float> StaminaPerShot, FiringPushback;
    internal static ConfigEntry<bool> DisableFiringPushback;
    internal static ConfigEntry<float> ShotVolume;
    internal static ConfigEntry<bool> TracersEnabled;
    internal static ConfigEntry<float> TracerLifetime, TracerWidth;
    internal static ConfigEntry<bool> OneHandedAimPose;
    internal static ConfigEntry<float> ArmExtension, ElbowOut, ElbowDown, AimYawOffset, AimPitchOffset, AimRollOffset;

    internal static void Bind(EpicGunsPlugin plugin)
    {
        // Used as reload time = 1 / FireRate: the default 1 gives 1 s, 10 gives 0.1 s, and the
        // lower bound 0.2 gives 5 s.
        FireRate = BindSynced(plugin, "1911 - Balance", "FireRate", 1f,
            "Base shots per second. The Bows skill can make the reload slightly faster.", 0.2f, 10f);
        WeaponPierce = BindSynced(plugin, "1911 - Balance", "WeaponPierce", 22f,
            "Pierce damage supplied by the 1911 before ammunition damage.", 0f, 250f);
        AmmoPierce = BindSynced(plugin, "1911 - Balance", "AmmoPierce", 18f,
            "Pierce damage supplied by each .45 ACP round.", 0f, 250f);
        ProjectileSpeed = BindSynced(plugin, "1911 - Balance", "ProjectileSpeed", 82f,
            "Projectile launch speed in metres per second.", 10f, 250f);
        StaminaPerShot = BindSynced(plugin, "1911 - Balance", "StaminaPerShot", 5f,
            "Stamina spent for each shot.", 0f, 50f);
        // Uses the generic overload, so this bool has no value range.
        DisableFiringPushback = BindSynced(plugin, "Firearms - Recoil", "DisableFiringPushback", true,
            "Stops EpicGuns firearms from physically pushing the player backward when fired.");
        // Read only when DisableFiringPushback is false. Even then, the default of 0 gives no
        // shove.
        FiringPushback = BindSynced(plugin, "Firearms - Recoil", "FiringPushback", 0f,
            "Backward shove strength used only when DisableFiringPushback is false.", 0f, 20f);
        // Bound locally, so each player keeps their own volume.
        ShotVolume = BindLocal(plugin, "Audio", "ShotVolume", 0.76f,
            "Local volume of the 1911 gunshot.", 0f, 1f);
        TracersEnabled = BindLocal(plugin, "Bullet Tracers", "Enabled", true,
            "Adds a short glowing orange tracer behind EpicGuns projectiles.");
        // With the default ProjectileSpeed of 82 m/s, 0.075 s gives 82 × 0.075 ≈ 6.15 m, the six
        // metres the description mentions.
        TracerLifetime = BindLocal(plugin, "Bullet Tracers", "Lifetime", 0.075f,
            "How many seconds the tracer remains visible. At the default bullet speed, 0.075 is roughly a six-metre streak.", 0.01f, 0.3f);
        TracerWidth = BindLocal(plugin, "Bullet Tracers", "Width", 0.018f, "Width of the tracer streak in metres.", 0.003f, 0.08f);
        // Shares the key "Enabled" with the tracer toggle, but the section differs, so the two are
        // separate entries.
        OneHandedAimPose = BindLocal(plugin, "One-handed Aim Pose", "Enabled", true,
            "Aligns the pistol in the right hand and relaxes the empty left arm. Equipped off-hand items retain their normal pose.");
        // The range 0.6–0.99 keeps this value below 1.
        ArmExtension = BindLocal(plugin, "One-handed Aim Pose", "ArmExtension", 0.94f,
            "How straight the aiming arm is. Lower values bend the elbow more.", 0.6f, 0.99f);
        ElbowOut = BindLocal(plugin, "One-handed Aim Pose", "ElbowOut", 0.34f,
            "Moves the aiming elbow outward from the body.", -1f, 1f);
        ElbowDown = BindLocal(plugin, "One-handed Aim Pose", "ElbowDown", 0.72f,
            "Moves the aiming elbow downward.", -1f, 1f);
        // The three aim offsets are in degrees. Roll allows ±90, while yaw and pitch allow ±45.
        AimYawOffset = BindLocal(plugin, "One-handed Aim Pose", "AimYawOffset", 0f,
            "Fine adjustment in degrees if the pistol points left or right of the crosshair.", -45f, 45f);
        AimPitchOffset = BindLocal(plugin, "One-handed Aim Pose", "AimPitchOffset", 0f,
            "Fine adjustment in degrees if the pistol points above or below the crosshair.", -45f, 45f);
        AimRollOffset = BindLocal(plugin, "One-handed Aim Pose", "AimRollOffset", 0f,
            "Fine adjustment in degrees for wrist roll.", -90f, 90f);
    }

    /// <summary>
    /// Covers only the seven balance and recoil entries. Audio, tracer and pose entries never
    /// trigger the handler. Calling this twice adds the handler twice, because C# events allow
    /// duplicates.
    /// </summary>
    internal static void SubscribeBalanceChanges(System.EventHandler handler)
    {
        FireRate.SettingChanged += handler; WeaponPierce.SettingChanged += handler; AmmoPierce.SettingChanged += handler;
        ProjectileSpeed.SettingChanged += handler; StaminaPerShot.SettingChanged += handler; DisableFiringPushback.SettingChanged += handler; FiringPushback.SettingChanged += handler;
    }

    /// <summary>
    /// Detaching works only with a delegate equal to the one subscribed; delegates made from the
    /// same instance method compare equal.
    /// </summary>
    internal static void UnsubscribeBalanceChanges(System.EventHandler handler)
    {
        FireRate.SettingChanged -= handler; WeaponPierce.SettingChanged -= handler; AmmoPierce.SettingChanged -= handler;
        ProjectileSpeed.SettingChanged -= handler; StaminaPerShot.SettingChanged -= handler; DisableFiringPushback.SettingChanged -= handler; FiringPushback.SettingChanged -= handler;
    }

    /// <summary>
    /// Passes null acceptable values, so entries bound here have no range check.
    /// </summary>
    internal static ConfigEntry<T> BindSynced<T>(EpicGunsPlugin plugin, string section, string key, T value, string description) => plugin.Config.Bind(section, key, value, new ConfigDescription($"{description} [Synced with server]", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

    /// <summary>
    /// Same as the generic form, but it adds an AcceptableValueRange so out-of-range float values
    /// are limited to the given bounds.
    /// </summary>
    internal static ConfigEntry<float> BindSynced(EpicGunsPlugin plugin, string section, string key, float value, string description, float minimum, float maximum) =>
        plugin.Config.Bind(section, key, value, new ConfigDescription(
            $"{description} [Synced with server]",
            new AcceptableValueRange<float>(minimum, maximum),
            new ConfigurationManagerAttributes { IsAdminOnly = true }));

    /// <summary>
    /// The plain string description has no range and no admin flag, so the value stays per machine.
    /// </summary>
    private static ConfigEntry<T> BindLocal<T>(EpicGunsPlugin plugin, string section, string key, T value, string description) => plugin.Config.Bind(section, key, value, description);
    private static ConfigEntry<float> BindLocal(EpicGunsPlugin plugin, string section, string key, float value, string description, float minimum, float maximum) =>
        plugin.Config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum)));
}
