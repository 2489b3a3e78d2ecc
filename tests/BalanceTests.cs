/*
 * Checks that synced balance settings change the already registered attacks, damages and recipes
 * the moment a value is set, with no reload. The finally block puts back the defaults that other
 * tests in the shared world rely on.
 */
namespace EpicGuns.Tests;

public class BalanceTests
{
    [Fact]
    public void ChangedSyncedSettingsUpdateTheRegisteredItemsAndRecipesAtOnce()
    {
        var pistol = TestGame.Shared("EpicGuns_1911").m_attack;
        var rifle = TestGame.Shared("EpicGuns_AssaultRifle").m_attack;
        try
        {
            // The reload time follows the fire rate inversely: 2 gives .5, and the default 1 gives
            // 1.
            EpicGunsConfig.FireRate.Value = 2f;
            Assert.Equal(.5f, pistol.m_reloadTime);
            // Pushback only takes effect once its disable switch is off; both guns then take the
            // configured value.
            EpicGunsConfig.DisableFiringPushback.Value = false;
            EpicGunsConfig.FiringPushback.Value = 3f;
            Assert.Equal((3f, 3f), (pistol.m_recoilPushback, rifle.m_recoilPushback));
            LongGunConfig.Rifle.Count.Value = 5;
            Assert.Equal(5, rifle.m_projectileBursts);
            LongGunConfig.ShellBatch.Value = 15;
            Assert.Equal(15, TestGame.Recipe("EpicGuns_Buckshot").m_amount);
            LongGunConfig.Rifle.Iron.Value = 25;
            Assert.Equal(25, TestGame.Recipe("EpicGuns_AssaultRifle").m_resources[0].m_amount);
            EpicGunsConfig.AmmoPierce.Value = 30f;
            Assert.Equal(30f, TestGame.Shared(EpicGunsPlugin.AmmoPrefab).m_damages.m_pierce);
        }
        finally
        {
            // These are the defaults asserted elsewhere, for example a shell batch of 10 and ammo
            // pierce of 18.
            EpicGunsConfig.FireRate.Value = 1f; EpicGunsConfig.DisableFiringPushback.Value = true; EpicGunsConfig.FiringPushback.Value = 0f;
            LongGunConfig.Rifle.Count.Value = 3; LongGunConfig.ShellBatch.Value = 10; LongGunConfig.Rifle.Iron.Value = 20; EpicGunsConfig.AmmoPierce.Value = 18f;
        }
    }
}
