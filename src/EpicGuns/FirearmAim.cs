/*
 * Poses a player's arms after animation so that a held pistol or long gun points along the aim
 * ray. A Harmony postfix on Player.Awake adds one controller to each player object outside batch
 * mode. In LateUpdate the controller records the animated local rotations of up to six arm bones.
 * It then bends the right arm with a two-bone solver, turns the hand so the gun model faces the
 * aim, and places the left arm on a support-grip marker or at the side. Update and OnDisable write
 * the recorded rotations back, so each frame's animation starts from the Animator's own pose.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicGuns
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower order values, so
    /// this pose is written last.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class FirearmAimController : MonoBehaviour
    {
        /// <summary>
        /// Gives direct access to the private left-hand item field, which is used to leave the
        /// off-hand alone while something is held in it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private Player _player;
        private Animator _animator;
        private Transform _upperArm;
        private Transform _lowerArm;
        private Transform _hand;
        private Transform _leftUpperArm;
        private Transform _leftLowerArm;
        private Transform _leftHand;
        private Transform _model;
        /// <summary>
        /// _posedBones and _animatedRotations are parallel arrays: the rotation at index i belongs
        /// to the bone at index i. Left-arm entries may be null.
        /// </summary>
        private Transform[] _posedBones;
        private Quaternion[] _animatedRotations;
        /// <summary>
        /// This is true only between a LateUpdate that changed bones and the next restore. It is
        /// set only after the arrays exist, so RestorePose never reads them before FindArmBones
        /// succeeds.
        /// </summary>
        private bool _poseApplied;

        private void Awake() => _player = GetComponent<Player>();

        private void Update()
        {
            // Restore before Animator's own Update so the next motion is never built on a prior frame's IK pose.
            RestorePose();
        }

        /// <summary>
        /// Without this restore, disabling the component would leave the arms frozen in the last
        /// solved pose.
        /// </summary>
        private void OnDisable() => RestorePose();

        private void RestorePose()
        {
            if (!_poseApplied) return;
            // Null slots are skipped because the left-arm bones are optional.
            for (int i = 0; i < _posedBones.Length; i++) if (_posedBones[i] != null) _posedBones[i].localRotation = _animatedRotations[i];
            _poseApplied = false;
        }

        private void LateUpdate()
        {
            if (_player == null || !EpicGunsConfig.OneHandedAimPose.Value) return;
            var weapon = _player.GetCurrentWeapon(); bool isLongGun = LongGuns.IsLongGun(weapon);
            // Bone lookup is deferred until a pistol or long gun is actually held. If the
            // right-arm bones cannot be found, the whole pose is skipped.
            if ((!EpicGunsPlugin.Is1911(weapon) && !isLongGun) || !FindArmBones()) return;
            string modelName = isLongGun ? "EpicGuns_LongGun_Model" : "EpicGuns_1911_Model";
            var visual = _player.GetVisEquipment();
            if (visual == null || visual.m_rightHand == null) return;
            // The cached model is searched for again when the weapon type changes the expected
            // name, or when the old model is no longer under the right hand.
            if (_model == null || _model.name != modelName || !_model.IsChildOf(visual.m_rightHand)) _model = FindNamed(visual.m_rightHand, modelName);
            if (_model == null || !_model.gameObject.activeInHierarchy) return;
            var aim = _player.GetAimDir(_upperArm.position).normalized;
            // A zero aim vector stays zero after normalizing, so this check skips frames with no
            // usable aim.
            if (aim.sqrMagnitude < .5f) return;
            // Pitch is applied about the player's right axis first, then yaw about the player's up
            // axis, because the rightmost rotation acts first.
            aim = Quaternion.AngleAxis(EpicGunsConfig.AimYawOffset.Value, _player.transform.up) *
                Quaternion.AngleAxis(EpicGunsConfig.AimPitchOffset.Value, _player.transform.right) * aim; aim.Normalize();

            // Rotations are captured here, after every early return, so a restore happens only on
            // frames that really changed bones.
            for (int i = 0; i < _posedBones.Length; i++) if (_posedBones[i] != null) _animatedRotations[i] = _posedBones[i].localRotation;
            _poseApplied = true;
            // Add local body offsets only to the shoulder pole: elbows out and down, forearm length near full.
            var elbow = _player.transform.right * EpicGunsConfig.ElbowOut.Value - _player.transform.up * EpicGunsConfig.ElbowDown.Value;
            // Long guns use a fixed 0.65 extension. Pistols use the configured value.
            PoseArm(_upperArm, _lowerArm, _hand, aim, elbow, isLongGun ? .65f : EpicGunsConfig.ArmExtension.Value);

            // Align the actual gun/prefab axes to the aim ray.
            var roll = Vector3.ProjectOnPlane(_player.transform.up, aim).normalized;
            // When aiming almost straight up or down, the projected up vector collapses toward
            // zero, so the player's forward vector serves as the roll reference.
            if (roll.sqrMagnitude < .01f) roll = _player.transform.forward;
            var targetRotation = Quaternion.LookRotation(aim, roll) * Quaternion.AngleAxis(EpicGunsConfig.AimRollOffset.Value, Vector3.forward);
            // The model moves with the hand, so applying the rotation from the model's current
            // orientation to the target onto the hand lands the model exactly on targetRotation.
            // The roll offset then turns about the aim axis.
            _hand.rotation = targetRotation * Quaternion.Inverse(_model.rotation) * _hand.rotation;

            // Rifles gain a secondary hand on the grip marker; pistols rest the off-hand at the side.
            if (LeftItem(_player) == null && !_player.IsBlocking() && _leftUpperArm != null && _leftLowerArm != null && _leftHand != null)
            {
                // The left arm is posed only when the off-hand is empty, the player is not
                // blocking, and all three left bones were found.
                if (isLongGun)
                {
                    var hold = FindNamed(_model, "EpicGuns_SupportGrip");
                    if (hold != null)
                    {
                        var direction = hold.position - _leftUpperArm.position;
                        // Dividing the grip distance by the arm's full length turns it into an
                        // extension fraction. For example, a grip 0.5 away with bones of 0.3 and
                        // 0.3 gives 0.833, so PoseArm solves for a reach of 0.5, clamped to a
                        // reachable triangle.
                        float reach = Vector3.Distance(_leftUpperArm.position, _leftLowerArm.position) + Vector3.Distance(_leftLowerArm.position, _leftHand.position);
                        PoseArm(_leftUpperArm, _leftLowerArm, _leftHand, direction.normalized, -_player.transform.up - _player.transform.right * .4f, direction.magnitude / Mathf.Max(.01f, reach));
                    }
                    // Long guns return here even when no grip marker exists, which leaves the left
                    // arm in its animated pose.
                    return;
                }
                var restDirection = (-_player.transform.up - _player.transform.right * .12f + _player.transform.forward * .08f).normalized;
                PoseArm(_leftUpperArm, _leftLowerArm, _leftHand, restDirection, _player.transform.forward, .96f);
            }
        }

        /// <summary>
        /// Solves a two-bone chain so the hand ends at root plus direction times reach, with the
        /// elbow bulging toward the pole. It rotates only the upper and lower bones. The hand's own
        /// rotation is left to the caller.
        /// </summary>
        private static void PoseArm(Transform upper, Transform lower, Transform hand, Vector3 direction, Vector3 poleDirection, float extension)
        {
            float upperLength = Vector3.Distance(upper.position, lower.position);
            float lowerLength = Vector3.Distance(lower.position, hand.position);
            if (upperLength < .01f || lowerLength < .01f) return;
            // Never solve an impossible triangle.
            float reach = Mathf.Clamp((upperLength + lowerLength) * extension, Mathf.Abs(upperLength - lowerLength) + .001f, upperLength + lowerLength - .001f);
            var pole = Vector3.ProjectOnPlane(poleDirection, direction).normalized;
            // If the pole lies along the direction, its projection vanishes, so any axis
            // perpendicular to the direction is used instead.
            if (pole.sqrMagnitude < .01f) pole = Vector3.Cross(direction, Mathf.Abs(direction.y) < .9f ? Vector3.up : Vector3.right).normalized;
            var root = upper.position;
            // Two-bone law of cosines; the elbow's curve is rotated toward the configured pole direction.
            float along = (upperLength * upperLength - lowerLength * lowerLength + reach * reach) / (2f * reach);
            float bend = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            var elbow = root + direction * along + pole * bend;
            // The upper bone turns first, and the next line reads lower.position after this
            // rotation. The forearm is therefore aimed from wherever the elbow actually ended up.
            upper.rotation = Quaternion.FromToRotation(lower.position - root, elbow - root) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, root + direction * reach - lower.position) * lower.rotation;
        }

        private bool FindArmBones()
        {
            // Only the right-arm bones decide whether the cache is complete. Missing left bones do
            // not trigger a new search.
            if (_upperArm != null && _lowerArm != null && _hand != null) return true;
            _animator = GetComponentInChildren<Animator>(); if (_animator == null) return false;
            _upperArm = FindBone(HumanBodyBones.RightUpperArm, "RightArm");
            _lowerArm = FindBone(HumanBodyBones.RightLowerArm, "RightForeArm");
            _hand = FindBone(HumanBodyBones.RightHand, "RightHand");
            _leftUpperArm = FindBone(HumanBodyBones.LeftUpperArm, "LeftArm");
            _leftLowerArm = FindBone(HumanBodyBones.LeftLowerArm, "LeftForeArm");
            _leftHand = FindBone(HumanBodyBones.LeftHand, "LeftHand");
            if (_upperArm == null || _lowerArm == null || _hand == null) return false;
            _posedBones = new[] { _upperArm, _lowerArm, _hand, _leftUpperArm, _leftLowerArm, _leftHand };
            _animatedRotations = new Quaternion[_posedBones.Length];
            return true;
        }

        private Transform FindBone(HumanBodyBones bone, string fallback)
        {
            // The humanoid avatar mapping is tried first. Name search in the Animator's hierarchy
            // is the fallback.
            var found = _animator.isHuman ? _animator.GetBoneTransform(bone) : null;
            return found != null ? found : FindNamed(_animator.transform, fallback);
        }

        private static Transform FindNamed(Transform root, string name)
        {
            // The search includes inactive objects and the root itself, and returns the first
            // transform with an exact name match.
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name == name) return transform;
            return null;
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        /// <summary>
        /// The component check keeps repeated Awake calls from stacking controllers on one player.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            // The aim pose only matters on a visible client; skip it on a headless dedicated server.
            if (!Application.isBatchMode && __instance.GetComponent<FirearmAimController>() == null)
                __instance.gameObject.AddComponent<FirearmAimController>();
        }
    }
}
