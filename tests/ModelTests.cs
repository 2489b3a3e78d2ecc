/*
 * Checks the firearm models: the prefab and every copy hold their model under "attach" with the
 * crossbow renderer off. A copy whose model is destroyed shows the crossbow again and logs once
 * when re-enabled. A crossbow with no material keeps its look with a warning, and in batch mode
 * neither model builder adds anything.
 */
using BepInEx.Logging;

namespace EpicGuns.Tests;

public class ModelTests
{
    /// <summary>
    /// Both finds assume the standard crossbow layout of attach/crossbow; a missing child makes the
    /// chained call throw.
    /// </summary>
    private static Renderer Crossbow(GameObject item) => item.transform.Find("attach").Find("crossbow").GetComponent<Renderer>();

    [Fact]
    public void FirearmsAndEveryCopyOfThemHoldTheirModelWithTheCrossbowHidden()
    {
        foreach (var (item, model) in new[] { ("EpicGuns_1911", "EpicGuns_1911_Model"), ("EpicGuns_AssaultRifle", "EpicGuns_LongGun_Model") })
        {
            var prefab = TestGame.Prefab(item);
            // The copy checks that the model and the hidden crossbow carry over through
            // Instantiate, not only on the prefab.
            var copy = Object.Instantiate(prefab);
            foreach (var firearm in new[] { prefab, copy })
            {
                Assert.NotNull(firearm.transform.Find("attach").Find(model));
                Assert.False(Crossbow(firearm).enabled);
            }
            Object.Destroy(copy);
        }
    }

    [Fact]
    public void TheCrossbowShowsWhenTheModelIsGoneOrCannotBeBuiltAndNothingIsBuiltOnAServer()
    {
        var copy = Object.Instantiate(TestGame.Prefab("EpicGuns_1911"));
        Object.Destroy(copy.transform.Find("attach").Find("EpicGuns_1911_Model").gameObject);
        // Deactivating and reactivating runs OnEnable again, and that is what notices the missing
        // model.
        var log = TestGame.Capture(() => { copy.SetActive(false); copy.SetActive(true); });
        Assert.True(Crossbow(copy).enabled);
        Assert.Single(log.Split('\n'), line => line.Contains("EpicGuns model missing"));

        var logger = new ManualLogSource("EpicGuns");
        var bare = Object.Instantiate(TestGame.Prefab("CrossbowArbalest"));
        // Clearing the only mesh material forces the no-material branch.
        Crossbow(bare).sharedMaterial = null;
        log = TestGame.Capture(() => PistolModel.ReplaceCrossbowVisual(bare, logger));
        Assert.Contains("No mesh material for the 1911", log);
        var server = Object.Instantiate(TestGame.Prefab("CrossbowArbalest"));
        try
        {
            Application.isBatchMode = true;
            PistolModel.ReplaceCrossbowVisual(server, logger);
            LongGunModel.Replace(server, true, logger);
        }
        finally { Application.isBatchMode = false; }
        // Both instances keep the crossbow visible. Subtracting attach itself leaves exactly one
        // transform, the crossbow, so nothing was added.
        foreach (var firearm in new[] { bare, server })
            Assert.Equal((true, 1), (Crossbow(firearm).enabled, firearm.transform.Find("attach").GetComponentsInChildren<Transform>(true).Length - 1));
    }
}
