/*
 * Checks the firearm aim pose on a player's arm bones. It checks that no aim controller is added
 * in batch mode, and that the right hand lies on the aim line at a set reach with the elbow bent
 * out and down. It also checks that the pistol leaves the left arm hanging, that a long gun sends
 * the left hand toward its support grip, and that switching the setting off restores the animated
 * pose on the next frame.
 */
namespace EpicGuns.Tests;

public class AimPoseTests
{
    /// <summary>
    /// Searches inactive children too; First throws if no bone has that name.
    /// </summary>
    private static Transform Bone(Player player, string name) => player.GetComponentsInChildren<Transform>(true).First(bone => bone.name == name);

    [Fact]
    public void AimPoseLaysTheArmAlongTheAimHoldsTheGripAndRestoresTheAnimatedPoseNextFrame()
    {
        // The finally resets batch mode even if the assertion fails, so later players in the
        // shared world still get a controller.
        try
        {
            Application.isBatchMode = true;
            Assert.Null(TestGame.NewPlayer().GetComponent<FirearmAimController>());
        }
        finally { Application.isBatchMode = false; }
        var player = TestGame.NewPlayer();
        Assert.Single(player.GetComponentsInChildren<FirearmAimController>(true));
        var aim = new Vector3(.3f, .2f, 1f).normalized;
        player.SetLookDir(aim);
        var bones = new[] { "RightArm", "RightForeArm", "RightHand", "LeftArm", "LeftForeArm", "LeftHand" }.Select(name => Bone(player, name)).ToArray();
        // A bone counts as animated while its local rotation is within a hair of identity, the
        // pose the plain test game leaves.
        bool Animated() => bones.All(bone => Math.Abs(bone.localRotation.w) > .99999f);

        TestGame.Give(player, "CrossbowArbalest");
        TestGame.Frames(1);
        Assert.True(Animated());

        TestGame.Give(player, "EpicGuns_1911");
        TestGame.Frames(1);
        // Read after the frame runs, once the pose has been applied.
        var (shoulder, elbow, hand) = (bones[0].position, bones[1].position, bones[2].position);
        Assert.True(Vector3.Distance(shoulder + aim * (.54f * EpicGunsConfig.ArmExtension.Value), hand) < 1e-3f);
        // Subtracts the elbow's projection onto the aim line through the shoulder, which leaves
        // only its sideways and vertical offset from that line.
        var bend = elbow - (shoulder + aim * Vector3.Dot(elbow - shoulder, aim));
        Assert.True(bend.x > 0f && bend.y < 0f, "the elbow bends out and down");
        Assert.True(Vector3.Angle(Bone(player, "EpicGuns_1911_Model").forward, aim) < 1f);
        Assert.True(bones[5].position.y < bones[3].position.y - .5f, "the left arm hangs at the side");

        TestGame.Give(player, "EpicGuns_AssaultRifle");
        TestGame.Frames(1);
        Assert.True(Vector3.Angle(Bone(player, "EpicGuns_LongGun_Model").forward, aim) < 1f);
        var grip = Bone(player, "EpicGuns_SupportGrip").position - bones[3].position;
        // The support hand's reach is just under the .54 arm length. A grip farther away than that
        // is reached only as far as the clamp allows, along the same direction.
        float reach = .54f - .001f;
        Assert.True(Vector3.Distance(bones[3].position + grip.normalized * Math.Min(grip.magnitude, reach), bones[5].position) < 1e-3f);

        try
        {
            // The value is restored in finally, because the config is shared by every later test.
            EpicGunsConfig.OneHandedAimPose.Value = false;
            TestGame.Frames(1);
            Assert.True(Animated());
        }
        finally { EpicGunsConfig.OneHandedAimPose.Value = true; }
    }

}
