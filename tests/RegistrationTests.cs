/*
 * Checks registration after loading. Exactly the eleven EpicGuns items exist, each with a recipe
 * and a single 64-pixel icon. The .45 ammo recipe and its projectile are checked, with a brass
 * bullet mesh, a tracer trail and the crossbow bolt's own renderers switched off. Each gun's burst
 * effect spawns the FirearmSound kind that matches the gun.
 */
using Jotunn.Managers;

namespace EpicGuns.Tests;

public class RegistrationTests
{
    /// <summary>
    /// Three guns and eight kinds of ammunition, the counts named in the load log.
    /// </summary>
    private static readonly string[] Items =
    {
        "EpicGuns_45ACP", "EpicGuns_1911", "EpicGuns_Buckshot", "EpicGuns_DragonBreath", "EpicGuns_RifleAmmo", "EpicGuns_Shotgun", "EpicGuns_AssaultRifle",
        "EpicGuns_45ACP_Incendiary", "EpicGuns_45ACP_Frost", "EpicGuns_45ACP_Poison", "EpicGuns_45ACP_Silver",
    };

    [Fact]
    public void RegistersElevenItemsWithRecipesIconsBulletsAndShotSounds()
    {
        Assert.Contains("Registered 1911, Pump Action, M16, and eight ammunition types.", TestGame.LoadLog);
        Assert.DoesNotContain("registration failed", TestGame.LoadLog);
        Assert.DoesNotContain("Missing EpicGuns audio asset", TestGame.LoadLog);
        // Both sides are sorted, so the check fails on any missing or extra EpicGuns_ item,
        // whatever the registration order.
        Assert.Equal(Items.OrderBy(name => name), ObjectDB.instance.m_items.Select(item => item.name).Where(name => name.StartsWith("EpicGuns_")).OrderBy(name => name));
        foreach (var name in Items)
        {
            Assert.NotNull(TestGame.Recipe(name));
            Assert.Equal(64, TestGame.Shared(name).m_icons.Single().texture.width);
        }

        var ammo = TestGame.Recipe(EpicGunsPlugin.AmmoPrefab);
        // One craft yields 20 rounds at a forge of level 1 or higher.
        Assert.Equal((20, "forge", 1), (ammo.m_amount, ammo.m_craftingStation, ammo.m_minStationLevel));
        Assert.Equal(new[] { "1 Copper", "2 Coal", "1 Resin" }, ammo.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));

        var bullet = TestGame.Shared(EpicGunsPlugin.AmmoPrefab).m_attack.m_attackProjectile;
        // The ammo's projectile is the same object that is registered with PrefabManager under
        // this name.
        Assert.Same(bullet, PrefabManager.Instance.GetPrefab("EpicGuns_45ACP_Projectile"));
        Assert.Equal("EpicGuns_Brass", bullet.transform.Find("EpicGuns_45ACP_BulletVisual").GetComponent<Renderer>().sharedMaterial.name);
        Assert.Equal("EpicGuns_Tracer", bullet.GetComponent<TrailRenderer>().sharedMaterial.name);
        // The bolt's own mesh and its "trail" child are disabled, leaving the brass visual and the
        // tracer to draw the shot.
        Assert.False(bullet.GetComponent<MeshRenderer>().enabled || bullet.transform.Find("trail").GetComponent<Renderer>().enabled);

        foreach (var (weapon, kind) in new[] { ("EpicGuns_1911", FirearmSoundKind.Pistol), ("EpicGuns_Shotgun", FirearmSoundKind.Shotgun), ("EpicGuns_AssaultRifle", FirearmSoundKind.Rifle) })
            Assert.Equal(kind, TestGame.Shared(weapon).m_attack.m_burstEffect.m_effectPrefabs.Single().m_prefab.GetComponent<FirearmSound>().Kind);
    }
}
