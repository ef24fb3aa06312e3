/*
 * Drives a character's arms, and sometimes the spine, into a hauling pose on every client. The
 * local owner calls Pulse repeatedly, which writes an expiry time and an optional winch ID into
 * the player's ZDO; Active reads those for any player. LateUpdate, ordered late, fades a weight
 * toward the active state. It then either reaches the hands to the winch grips with a spine lean,
 * or plays a cyclic two-handed pull; both use the two-bone solver AimArm. Update undoes last
 * frame's lean before the next pose is applied.
 */
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace BetterAngling
{
    [DefaultExecutionOrder(10000)]
    public sealed class HaulingAnimation : MonoBehaviour
    {
        private const string UntilKey = "BA_haul_animationUntil";
        private const string WinchKey = "BA_haul_animationShip";
        private ShipFishingRig _winch;
        private Transform _spine;
        private Quaternion _spineBase;
        private Quaternion _spineSet;
        private bool _leaning;
        private Player _player;
        private Transform[] _arms;
        private float _weight;
        private Animator _animator;
        private AnimatorCullingMode _oldCulling;
        private bool _forcedCulling;
        // Grips are solved after Update releases last frame's pose.
        private void Update() => ReleaseLean();

        private void OnDisable() => ReleaseLean();

        /// <summary>
        /// The spine is restored only if it still holds the rotation this script set, within .1°.
        /// If the animator has already written a new pose, that pose is left as it is.
        /// </summary>
        private void ReleaseLean()
        {
            if (_leaning && _spine != null && Quaternion.Angle(_spine.localRotation, _spineSet) < 0.1f) _spine.localRotation = _spineBase;
            _leaning = false;
        }

        /// <summary>
        /// Works for any player, not only the local one. It returns false when the player is dead,
        /// attacking, swimming or has no valid network view.
        /// </summary>
        internal static bool Active(Player player)
        {
            return player != null && !player.IsDead() && !player.InAttack() && !player.IsSwimming() &&
                ZNet.instance != null && player.m_nview != null && player.m_nview.IsValid() &&
                player.m_nview.GetZDO().GetLong(UntilKey, 0L) > ZNet.instance.GetTime().Ticks;
        }

        /// <summary>
        /// Only the owning local player writes. The winch ID is written only when it changes, while
        /// the expiry is reset to now + .3 s on every call. The pose therefore lapses .3 s after
        /// the last Pulse. Passing no winch stores ZDOID.None, which selects the pull cycle.
        /// </summary>
        internal static void Pulse(Player player, ShipFishingRig winch = null)
        {
            if (player != Player.m_localPlayer || player.m_nview == null || !player.m_nview.IsOwner()) return;
            ZDO zdo = player.m_nview.GetZDO();
            ZDOID winchId = winch != null ? winch.Data.m_uid : ZDOID.None;
            if (zdo.GetZDOID(WinchKey) != winchId) zdo.Set(WinchKey, winchId);
            zdo.Set(UntilKey, (ZNet.instance.GetTime().AddSeconds(.3).Ticks));
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void LateUpdate()
        {
            bool active = Active(_player);
            // The weight moves 7 per second, so a full fade takes about .14 s. At zero, the
            // culling mode is restored and nothing is posed.
            _weight = Mathf.MoveTowards(_weight, active ? 1 : 0, Time.deltaTime * 7);
            if (_weight <= 0)
            {
                if (_forcedCulling && _animator != null)
                {
                    _animator.cullingMode = _oldCulling;
                    _forcedCulling = false;
                }
                return;
            }
            // Bones are resolved once, on the first frame with weight above zero. Bone is called
            // only after the animator null check. _arms holds the left chain at 0–2 and the right
            // chain at 3–5.
            if (_arms == null)
            {
                Animator animator = _player.m_animator;
                Transform Bone(HumanBodyBones id) => animator.isHuman ? animator.GetBoneTransform(id) : Utils.GetBoneTransform(animator, id);
                if (animator == null) return;
                _animator = animator;
                _spine = Bone(HumanBodyBones.Spine);
                _arms = new[] { Bone(HumanBodyBones.LeftUpperArm), Bone(HumanBodyBones.LeftLowerArm), Bone(HumanBodyBones.LeftHand), Bone(HumanBodyBones.RightUpperArm), Bone(HumanBodyBones.RightLowerArm), Bone(HumanBodyBones.RightHand) };
            }
            // Keep animating while the pose is corrected, even out of camera.
            if (!_forcedCulling && _animator != null)
            {
                _oldCulling = _animator.cullingMode;
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _forcedCulling = true;
            }
            if (_player.m_nview == null || !_player.m_nview.IsValid() || ZNet.instance == null) return;
            // The winch is re-resolved only while active and only when the stored ID changes, so
            // during fade-out the last winch keeps being used.
            if (active)
            {
                ZDOID storedWinch = _player.m_nview.GetZDO().GetZDOID(WinchKey);
                if (storedWinch == ZDOID.None)
                    _winch = null;
                else if (_winch == null || _winch.Data == null || _winch.Data.m_uid != storedWinch)
                    _winch = ZNetScene.instance?.FindInstance(storedWinch)?.GetComponent<ShipFishingRig>();
            }
            if (_winch != null && _winch.WinchGrips(out Vector3 grabLeftHand, out Vector3 grabRightHand))
            {
                Vector3 right = transform.right, up = transform.up, ahead = transform.forward;
                Vector3 rodCenter = _winch.CrankCenter;
                Vector3 awayFromWinch = Vector3.ProjectOnPlane(rodCenter - transform.position, up);
                // facing blends from the idle hand spots to the real grips. It is 1 within .8
                // horizontal units of the crank and 0 beyond 1.25. It is then scaled by alignment:
                // full when the forward dot is .3 or more, zero at -.1 or less.
                float facing = 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.8f, 1.25f, awayFromWinch.magnitude));
                facing *= Mathf.Clamp01((Vector3.Dot(ahead, awayFromWinch.normalized) + .10f) * 2.5f);
                Vector3 handleOffset = grabLeftHand - rodCenter;
                if (_spine != null)
                {
                    _spineBase = _spine.localRotation;
                    // The lean is 18° plus 18° per unit of the left grip's forward offset from the
                    // crank, times weight. For example, an offset of .5 gives 27°. The before and
                    // after rotations are saved for ReleaseLean.
                    _spine.rotation = Quaternion.AngleAxis((18 + Vector3.Dot(handleOffset, ahead) * 18) * _weight, right) * _spine.rotation;
                    _spineSet = _spine.localRotation;
                    _leaning = true;
                }
                Vector3 leftHand = Vector3.Lerp(transform.TransformPoint(new Vector3(.19f, .76f, .42f)) + handleOffset, grabLeftHand, facing);
                Vector3 rightHand = Vector3.Lerp(transform.TransformPoint(new Vector3(-.23f, .77f, .37f)), grabRightHand, facing);
                if (_arms[0] != null && _arms[1] != null && _arms[2] != null) AimArm(_arms[0], _arms[1], _arms[2], rightHand, -right - up * .35f, _weight);
                if (_arms[3] != null && _arms[4] != null && _arms[5] != null) AimArm(_arms[3], _arms[4], _arms[5], leftHand, right - up * .35f, _weight);
                return;
            }
            // While inactive, a remembered winch that gives no grips leaves the arms unposed
            // during the fade.
            if (!active && _winch != null) return;
            double seconds = ZNet.instance.GetTime().Ticks / 10_000_000.0;
            for (int i = 0; i < 2; i++)
            {
                Transform upper = _arms[i * 3], lower = _arms[i * 3 + 1], hand = _arms[i * 3 + 2];
                if (upper == null || lower == null || hand == null) continue;
                float side = i == 0 ? -1 : 1;
                // Each arm runs a 1.3 s cycle, and the second arm is half a cycle behind. pull
                // rises 0→1→0 along a cosine, moving the target from height .75, forward .48 to
                // height 1.18, forward .30. For example, cycle .25 gives pull .5 and a target at y
                // .965, z .39.
                float cycle = (float)(seconds % 1.3 / 1.3 + i * .5) % 1f;
                float pull = .5f - .5f * Mathf.Cos(cycle * Mathf.PI * 2);
                Vector3 target = transform.TransformPoint(new Vector3(side * .12f, .75f + pull * .43f, .48f - pull * .18f));
                AimArm(upper, lower, hand, target, transform.right * side, _weight);
            }
        }

        /// <summary>
        /// Bone lengths are measured from the current positions, and bones shorter than .01 are
        /// skipped. The elbow bends toward outward. Each correction is blended by weight.
        /// </summary>
        internal static void AimArm(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 outward, float weight)
        {
            Vector3 shoulder = upper.position;
            float upperLength = Vector3.Distance(shoulder, lower.position);
            float foreLength = Vector3.Distance(lower.position, hand.position);
            if (upperLength < .01f || foreLength < .01f) return;
            Vector3 span = target - shoulder;
            // Reach is clamped inside the triangle limits so a real elbow always exists. For
            // example, with upper .3, fore .3 and reach .4, along0 is .2 and bend is about .224.
            float reach = Mathf.Clamp(span.magnitude, Mathf.Abs(upperLength - foreLength) + .01f, upperLength + foreLength - .01f);
            Vector3 along = span.normalized;
            float along0 = (upperLength * upperLength - foreLength * foreLength + reach * reach) / (2 * reach);
            float bend = Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along0 * along0));
            Vector3 across = Vector3.ProjectOnPlane(outward, along).normalized;
            Vector3 elbow = shoulder + along * along0 + across * bend;
            Quaternion upperCorrection = Quaternion.FromToRotation(lower.position - shoulder, elbow - shoulder) * upper.rotation;
            upper.rotation = Quaternion.Slerp(upper.rotation, upperCorrection, weight);
            // This step must come after the upper rotation, because moving the upper bone also
            // moves lower and hand, which are read here.
            Quaternion correction = Quaternion.FromToRotation(hand.position - lower.position, target - lower.position) * lower.rotation;
            lower.rotation = Quaternion.Slerp(lower.rotation, correction, weight);
        }

    }

    // Postfix on Player.Awake, not a component on the prefab.
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class HaulingPlayerPatch
    { private static void Postfix(Player __instance) { if (!UnityEngine.Application.isBatchMode && __instance.GetComponent<HaulingAnimation>() == null) __instance.gameObject.AddComponent<HaulingAnimation>(); } }

    // Same ZSync owner as hauling: the pull reads on every client without per-frame RPCs.
    [HarmonyPatch(typeof(Player), "UpdateCrouch")]
    internal static class HaulingCrouchPatch
    { private static void Postfix(Player __instance) { if (HaulingAnimation.Active(__instance)) __instance.m_zanim.SetBool("crouching", true); } }
}
