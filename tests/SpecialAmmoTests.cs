/*
 * Checks the special .45 rounds: each keeps the ammo pierce and adds 12 of its own element. They
 * share the base round's ammo type and projectile, and their damage and craft settings change the
 * registered items at once. The finally block restores the defaults.
 */
namespace EpicGuns.Tests;

public class SpecialAmmoTests
{
    [Fact]
    public void SpecialRoundsCarryAmmoPierceAndTheirElementAndFollowTheirSettings()
    {
        var incendiary = TestGame.Shared("EpicGuns_45ACP_Incendiary").m_damages;
        var poison = TestGame.Shared("EpicGuns_45ACP_Poison").m_damages;
        var silver = TestGame.Shared("EpicGuns_45ACP_Silver").m_damages;
        Assert.Equal((12f, 12f, 12f), (incendiary.m_fire, poison.m_poison, silver.m_spirit));
        var frost = TestGame.Shared("EpicGuns_45ACP_Frost");
        Assert.Equal((18f, 12f, 0f), (frost.m_damages.m_pierce, frost.m_damages.m_frost, frost.m_damages.m_fire));
        Assert.Equal(EpicGunsPlugin.AmmoType, frost.m_ammoType);
        // Every special round fires the very same projectile object as the plain .45.
        Assert.Same(TestGame.Shared(EpicGunsPlugin.AmmoPrefab).m_attack.m_attackProjectile, frost.m_attack.m_attackProjectile);

        var config = TestGame.Plugin.Config;
        // BepInEx hands back the existing entry when a section and key are bound again, so these
        // are the plugin's own live settings.
        var frostDamage = config.Bind("45 ACP Special Ammo", "FrostDamage", 12f);
        var craftAmount = config.Bind("45 ACP Special Ammo", "CraftAmount", 20);
        try
        {
            frostDamage.Value = 30f;
            EpicGunsConfig.AmmoPierce.Value = 25f;
            craftAmount.Value = 40;
            // Pierce follows the shared ammo setting and frost follows the round's own setting,
            // both without any reload.
            Assert.Equal((25f, 30f), (frost.m_damages.m_pierce, frost.m_damages.m_frost));
            Assert.Equal(40, TestGame.Recipe("EpicGuns_45ACP_Frost").m_amount);
        }
        finally { frostDamage.Value = 12f; EpicGunsConfig.AmmoPierce.Value = 18f; craftAmount.Value = 20; }
    }
}
