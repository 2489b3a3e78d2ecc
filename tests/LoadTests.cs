/*
 * Checks what loading leaves behind. The load message is logged, and no items exist before the
 * vanilla-items event. The config file holds the expected sections and defaults, localization
 * tokens resolve, and all five sound clips are loaded. Exactly the listed game methods carry
 * Harmony patches owned by the plugin's GUID.
 */
using HarmonyLib;

namespace EpicGuns.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingBindsTheConfigRegistersTokensLoadsSoundsPatchesAndWaitsForVanillaItems()
    {
        Assert.Contains("EpicGuns 0.5.0 loaded. Waiting for vanilla item prefabs.", TestGame.LoadLog);
        // Recorded when the plugin was added but before the vanilla-items event was raised.
        Assert.False(TestGame.RegisteredBeforeVanillaItems);

        // BepInEx names the config file after the plugin GUID with a .cfg extension.
        var config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, EpicGunsPlugin.PluginGuid + ".cfg"));
        foreach (var line in new[] { "[1911 - Balance]", "FireRate = 1", "PelletCount = 12", "PumpSoundEnabled = True", "[45 ACP Special Ammo]", "FrostDamage = 12" })
            Assert.Contains(line, config);

        Assert.Equal("M16", Localization.instance.Localize("$epicguns_assaultrifle"));
        Assert.Equal(".45 ACP Frost", Localization.instance.Localize("$epicguns_45acp_frost"));
        Assert.All(new[] { EpicGunsPlugin.GunshotClip, LongGuns.ShotgunClip, LongGuns.RifleClip, FirearmAudio.PumpOpenClip, FirearmAudio.PumpCloseClip }, Assert.NotNull);

        // Only patches whose owners include the GUID count. The names are sorted ordinally, so the
        // comparison with the seven expected names is exact and independent of culture.
        var patched = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(EpicGunsPlugin.PluginGuid));
        Assert.Equal(
            new[] { "Attack.FireProjectileBurst", "Attack.Update", "Humanoid.EquipItem", "Player.Awake", "Player.QueueReloadAction", "Player.UpdateActionQueue", "Projectile.Setup" },
            patched.Select(method => method.DeclaringType!.Name + "." + method.Name).OrderBy(name => name, StringComparer.Ordinal));
    }
}
