/*
 * Fires the firearms in the shared test game and checks the shots. The shotgun's twelve pellets
 * split one shot's push and skill gain, and dragon's breath adds fire. The M16 burst stops when
 * the cartridges run out and runs longer than a vanilla crossbow's attack would allow. The pump
 * reload plays open and close sounds at the right moments, and shot sounds follow volume, switch
 * and server rules. Tracers and flame wisps follow their settings, which are reapplied when a
 * projectile is enabled.
 */
using HarmonyLib;

namespace EpicGuns.Tests;

public class FiringTests
{
    [Fact]
    public void ShotgunPelletsShareTheShotAndDragonsBreathAddsFire()
    {
        var player = TestGame.NewPlayer();
        TestGame.Give(player, "EpicGuns_Shotgun");
        TestGame.Give(player, "EpicGuns_Buckshot");
        var pellets = TestGame.Fire(player);
        Assert.Equal(12, pellets.Length);
        // Each of the 12 pellets carries 5 pierce, 2.5 push and 1/12 of the skill raise, so
        // together they add up to one shot's skill gain.
        Assert.All(pellets, pellet => Assert.Equal((5f, 2.5f, 1f / 12f, 0f), (pellet.m_damage.m_damage.m_pierce, pellet.m_damage.m_pushForce, pellet.m_damage.m_skillRaiseAmount, pellet.m_damage.m_damage.m_fire)));

        TestGame.Give(player, "EpicGuns_DragonBreath");
        // Dragon's breath keeps the 5 pierce per pellet and adds 1.25 fire to each.
        Assert.All(TestGame.Fire(player), pellet => Assert.Equal((5f, 1.25f), (pellet.m_damage.m_damage.m_pierce, pellet.m_damage.m_damage.m_fire)));
    }

    [Fact]
    public void M16BurstTakesACartridgePerRoundStopsWhenOutAndOutlastsTheAttackAnimation()
    {
        var player = TestGame.NewPlayer();
        TestGame.Give(player, "EpicGuns_AssaultRifle");
        var cartridges = TestGame.Give(player, "EpicGuns_RifleAmmo", 5);
        // Five cartridges: the first burst fires 3 rounds and leaves 2, and the second fires only
        // those 2 before the stack is empty.
        Assert.Equal(3, TestGame.Fire(player).Length);
        Assert.Equal(2, cartridges.m_stack);
        Assert.Equal(2, TestGame.Fire(player).Length);
        Assert.Equal(0, cartridges.m_stack);

        // A crossbow with the same burst count and interval gets only 2 projectiles out within the
        // attack. The rifle's 3 shows its burst carrying on past the attack animation.
        var vanilla = TestGame.NewPlayer();
        var burstCrossbow = Object.Instantiate(TestGame.Prefab("CrossbowArbalest"));
        var attack = burstCrossbow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        (attack.m_projectileBursts, attack.m_burstInterval) = (3, LongGunConfig.Rifle.BurstInterval.Value);
        vanilla.EquipItem(vanilla.GetInventory().AddItem(burstCrossbow, 1));
        TestGame.Give(vanilla, "BoltBone", 5);
        Assert.Equal(2, TestGame.Fire(vanilla).Length);
    }

    [Fact]
    public void PumpActionReloadPlaysPumpOpenAtStartAndPumpCloseWhenLoaded()
    {
        var player = TestGame.NewPlayer();
        // Moving the player off the origin makes the check that the close sound sits at the center
        // point meaningful.
        player.transform.position = new Vector3(3f, 0f, 4f);
        TestGame.Give(player, "EpicGuns_Shotgun");
        TestGame.Give(player, "EpicGuns_Buckshot");
        TestGame.Fire(player);
        player.QueueReloadAction();
        // Reads the private action queue through AccessTools. Exactly one reload is queued, with
        // pump open as its start effect and an empty done animation.
        var reload = AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue")(player).Single();
        Assert.Equal((FirearmAudio.PumpOpenEffect, ""), (reload.m_startEffect, reload.m_doneAnimation));

        // A short update starts the reload and spawns only the open sound. The weapon is not
        // loaded until the 2 s update completes the action and spawns the close sound.
        var open = TestGame.Spawned<FirearmSound>(() => player.UpdateActionQueue(.02f));
        Assert.Equal(FirearmSoundKind.PumpOpen, open.Single().Kind);
        Assert.False(player.IsWeaponLoaded());
        var close = TestGame.Spawned<FirearmSound>(() => player.UpdateActionQueue(2f)).Single();
        Assert.True(player.IsWeaponLoaded());
        Assert.Equal((FirearmSoundKind.PumpClose, player.GetCenterPoint()), (close.Kind, close.transform.position));

        TestGame.Give(player, "EpicGuns_1911");
        // The pistol's reload spawns no firearm sound at all, yet it still leaves the weapon
        // loaded.
        Assert.Empty(TestGame.Spawned<FirearmSound>(() => { player.QueueReloadAction(); player.UpdateActionQueue(.02f); player.UpdateActionQueue(2f); }));
        Assert.True(player.IsWeaponLoaded());
    }

    [Fact]
    public void ShotSoundsPlayTheirClipAtTheConfiguredVolumeButNotWhenSwitchedOffOrOnAServer()
    {
        var player = TestGame.NewPlayer();
        TestGame.Give(player, "EpicGuns_45ACP", 10);
        TestGame.Give(player, "EpicGuns_RifleAmmo", 10);
        // Equips the weapon, fires it and returns the AudioSource of the first FirearmSound
        // spawned by that shot, or null if it has none.
        AudioSource ShotSound(string weapon) { TestGame.Give(player, weapon); return TestGame.Spawned<FirearmSound>(() => TestGame.Fire(player))[0].GetComponent<AudioSource>(); }

        var pistol = ShotSound("EpicGuns_1911");
        // The pistol plays the shipped clip at .76 volume, fully 3D through a spatial blend of 1.
        Assert.Equal((EpicGunsPlugin.GunshotClip, .76f, 1f, true), (pistol.clip, pistol.volume, pistol.spatialBlend, pistol.isPlaying));
        var rifle = ShotSound("EpicGuns_AssaultRifle");
        Assert.Equal((LongGuns.RifleClip, .8f, true), (rifle.clip, rifle.volume, rifle.isPlaying));
        try
        {
            FirearmAudio.PumpEnabled.Value = false;
            // With the pump switched off, the effect still spawns a FirearmSound object, but it
            // carries no AudioSource.
            Assert.Null(TestGame.Spawned<FirearmSound>(() => { FirearmAudio.PumpOpenEffect.Create(Vector3.zero, Quaternion.identity); TestGame.Frames(1); }).Single().GetComponent<AudioSource>());
            Application.isBatchMode = true;
            // In batch mode the shot's sound object also has no AudioSource.
            Assert.Null(ShotSound("EpicGuns_1911"));
        }
        finally { FirearmAudio.PumpEnabled.Value = true; Application.isBatchMode = false; }
    }

    [Fact]
    public void TracersFollowTheirSettingsAndDragonsBreathPelletsBurnUnlessSwitchedOff()
    {
        var player = TestGame.NewPlayer();
        TestGame.Give(player, "EpicGuns_1911");
        TestGame.Give(player, "EpicGuns_45ACP", 5);
        var tracer = TestGame.Fire(player).Single().GetComponent<TrailRenderer>();
        Assert.Equal((.075f, .018f, true), (tracer.time, tracer.startWidth, tracer.emitting));
        try
        {
            EpicGunsConfig.TracerLifetime.Value = .2f;
            EpicGunsConfig.TracersEnabled.Value = false;
            // Toggling the object off and on reapplies the settings on enable: the new lifetime of
            // .2 takes effect and emitting turns off.
            tracer.gameObject.SetActive(false);
            tracer.gameObject.SetActive(true);
            Assert.Equal((.2f, false), (tracer.time, tracer.emitting));
        }
        finally { EpicGunsConfig.TracerLifetime.Value = .075f; EpicGunsConfig.TracersEnabled.Value = true; }

        TestGame.Give(player, "EpicGuns_Shotgun");
        TestGame.Give(player, "EpicGuns_DragonBreath", 2);
        var pellet = TestGame.Fire(player)[0];
        var trail = pellet.GetComponent<TrailRenderer>();
        // Dragon's breath pellets get a longer and wider trail than the .45 tracer, plus a playing
        // FlameWisps particle child.
        Assert.Equal((.14f, .12f, true), (trail.time, trail.startWidth, trail.emitting));
        Assert.True(pellet.transform.Find("FlameWisps").GetComponent<ParticleSystem>().isPlaying);
        try
        {
            LongGunConfig.Flames.Value = false;
            pellet = TestGame.Fire(player)[0];
            // With flames off, a newly fired pellet neither emits a trail nor has a FlameWisps
            // child.
            Assert.Equal((false, null), (pellet.GetComponent<TrailRenderer>().emitting, pellet.transform.Find("FlameWisps")));
        }
        finally { LongGunConfig.Flames.Value = true; }
    }
}
