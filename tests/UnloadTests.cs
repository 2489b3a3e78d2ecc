/*
 * Destroys the plugin and checks that its Harmony patches and config handlers are gone, so later
 * setting changes no longer reach the items or recipes. The UnloadLast orderer runs this
 * collection after every other one, because it breaks the shared world.
 */
using HarmonyLib;

namespace EpicGuns.Tests;

public class UnloadTests
{
    [Fact]
    public void DestroyingThePluginRemovesItsPatchesAndItsConfigHandlers()
    {
        var pistol = TestGame.Shared("EpicGuns_1911");
        Object.Destroy(TestGame.Plugin.gameObject);
        // Destroying the plugin's object clears the static Instance.
        Assert.Null(EpicGunsPlugin.Instance);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(EpicGunsPlugin.PluginGuid));

        EpicGunsConfig.FireRate.Value = 4f;
        LongGunConfig.ShellBatch.Value = 25;
        TestGame.Plugin.Config.Bind("45 ACP Special Ammo", "FrostDamage", 12f).Value = 40f;
        // The fire rate of 4 would give .25 if a handler were still attached; the item keeps 1,
        // and the batch and frost values likewise keep their old 10 and 12.
        Assert.Equal(1f, pistol.m_attack.m_reloadTime);
        Assert.Equal(10, TestGame.Recipe("EpicGuns_Buckshot").m_amount);
        Assert.Equal(12f, TestGame.Shared("EpicGuns_45ACP_Frost").m_damages.m_frost);
    }
}
