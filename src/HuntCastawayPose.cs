/*
 * Builds the closing scene of a sailor adrift on a floating coffin, and holds small state records
 * for a boarding phase and a finale. HuntAdriftScene.Create places the coffin away from the wreck,
 * attaches the player to a berth on it, and asks HuntCastawayPose for a posed copy of the player's
 * visible meshes. If that copy succeeds, the real renderers are hidden; if it throws, the native
 * resting pose is kept. Callers then drive Pose to float the coffin, circle the gulls and bring a
 * raven down onto the perch, and Frame to aim a camera. Release, which OnDestroy also calls,
 * detaches the player and shows the hidden renderers again.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BetterAngling
{
    internal sealed class HuntBoardingProgress
    {
        public int Round;
        public double Began, RoundBegan, RoundUntil;
        public int CrewScale = 1;
        public int[] Wounds = new int[3];
        public Dictionary<string, double> LastHit = new Dictionary<string, double>();
        public bool FinaleReady;
        /// <summary>
        /// Damage needed per wound slot grows with the crew, so a CrewScale of 2 gives 6.
        /// </summary>
        internal int PerWound => 3 * CrewScale;
    }

    internal static class HuntCrewBalance
    {
        internal static float Endurance(int crew)
        {
            // Crew is clamped to 1..8 and each member beyond the first adds 0.55: a crew of 0 or 1
            // gives 1, 3 gives 2.1, and 8 or more gives 4.85.
            return 1f + 0.55f * (Math.Max(1, Math.Min(8, crew)) - 1);
        }
    }

    internal sealed class HuntFinale
    {
        public double Began;
        public bool ShipDoomed, Completed;
        public List<string> Eligible = new List<string>();
        public List<string> Receipts = new List<string>();
    }

    // Renderers are duplicated rather than reparented, leaving the real player object intact.
    internal sealed class HuntCastawayPose : MonoBehaviour
    {
        internal Transform Perch { get; private set; }

        /// <summary>
        /// Mirrors the player's transform chain under a new root and copies each visible skinned or
        /// plain mesh onto it. It then resets the copied bones to the mesh bind pose, bends the
        /// joints into a lying pose, and fits the root onto the coffin. A missing skinned body or a
        /// missing required joint throws InvalidOperationException, and the catch block tears down
        /// the partial copy before rethrowing.
        /// </summary>
        internal static HuntCastawayPose Create(Player player, Transform coffin)
        {
            var root = new GameObject("The unconscious castaway").AddComponent<HuntCastawayPose>();
            var source = player.transform;
            // Seeding the map with the player root stops the recursion in Copy there, so the
            // player's own transform maps to the new root.
            var parents = new Dictionary<Transform, Transform>{{source, root.transform}};
            bool Held(Transform on, GameObject item)
            {
                return item != null && on.IsChildOf(item.transform);
            }
            // The parent chain is built first, and every result is memoized, so a bone shared by
            // several meshes is copied only once. Null input, or a transform outside the player
            // hierarchy, yields null.
            Transform Copy(Transform original)
            {
                if (original == null)
                    return null;
                if (parents.TryGetValue(original, out var existing))
                    return existing;
                if (!original.IsChildOf(source))
                    return null;
                var parent = Copy(original.parent);
                var copy = new GameObject(original.name).transform;
                copy.SetParent(parent, false);
                copy.SetLocalPositionAndRotation(original.localPosition, original.localRotation);
                copy.localScale = original.localScale;
                parents.Add(original, copy);
                return copy;
            }
            try
            {
                var bindingLocals = new Dictionary<Transform, Matrix4x4>();
                var visual = player.m_visEquipment;
                var propertyBlock = new MaterialPropertyBlock();
                foreach (var renderer in player.GetComponentsInChildren<Renderer>())
                {
                    // Disabled or force-hidden renderers, particle effects, and the hand and back
                    // item instances are skipped, so only the body and worn gear are copied.
                    if (!renderer.enabled || renderer.forceRenderingOff)
                        continue;
                    if (renderer.GetComponentInParent<ParticleSystem>() != null)
                        continue;
                    var position = renderer.transform;
                    if (visual != null && (Held(position, visual.m_rightItemInstance) || Held(position, visual.m_leftItemInstance) ||
                        Held(position, visual.m_rightBackItemInstance) || Held(position, visual.m_leftBackItemInstance)))
                        continue;
                    Renderer copy;
                    if (renderer is SkinnedMeshRenderer skin && skin.sharedMesh != null)
                    {
                        var target = Copy(position);
                        var mesh = skin.sharedMesh;
                        var clone = target.gameObject.AddComponent<SkinnedMeshRenderer>();
                        // Bones outside the player hierarchy come back from Copy as null entries.
                        var bones = Array.ConvertAll(skin.bones, Copy);
                        clone.sharedMesh = mesh;
                        clone.bones = bones;
                        clone.rootBone = Copy(skin.rootBone);
                        clone.quality = skin.quality;
                        // The copy keeps skinning even off camera, and it starts with the source
                        // bounds.
                        clone.updateWhenOffscreen = true;
                        clone.localBounds = skin.localBounds;
                        for (int shape = 0; shape < mesh.blendShapeCount; shape++)
                            clone.SetBlendShapeWeight(shape, skin.GetBlendShapeWeight(shape));
                        // Each bone's world matrix in bind pose is the mesh transform times the
                        // inverse bind pose. The first mesh to record a bone wins.
                        var bindPoses = mesh.bindposes;
                        for (int bone = 0; bone < Math.Min(bones.Length, bindPoses.Length); bone++)
                        {
                            if (bones[bone] != null && !bindingLocals.ContainsKey(bones[bone]))
                                bindingLocals.Add(bones[bone], target.localToWorldMatrix * bindPoses[bone].inverse);
                        }
                        copy = clone;
                    }
                    else if (renderer is MeshRenderer && renderer.TryGetComponent<MeshFilter>(out var filter) && filter.sharedMesh != null)
                    {
                        var target = Copy(position).gameObject;
                        target.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                        copy = target.AddComponent<MeshRenderer>();
                    }
                    else
                        continue;
                    copy.sharedMaterials = renderer.sharedMaterials;
                    renderer.GetPropertyBlock(propertyBlock);
                    copy.SetPropertyBlock(propertyBlock);
                    copy.shadowCastingMode = renderer.shadowCastingMode;
                    copy.receiveShadows = renderer.receiveShadows;
                }
                // Reaching here with nothing recorded means no skinned mesh with a usable bone was
                // copied, so the caller falls back to the native pose.
                if (bindingLocals.Count == 0)
                    throw new InvalidOperationException("No visible player skin for the castaway.");
                var animator = player.m_animator;
                // Moves every recorded bone to its bind-pose position, taken from matrix column 3,
                // and to its bind-pose rotation. The copy then starts from that pose rather than
                // from the live animation frame.
                foreach (var copied in root.GetComponentsInChildren<Transform>())
                {
                    if (bindingLocals.TryGetValue(copied, out var binding))
                        copied.SetPositionAndRotation(binding.GetColumn(3), binding.rotation);
                }
                // Looks up the real bone through the humanoid map when there is one, or through
                // the Utils helper otherwise, and returns its copy. Joint is the same lookup, but
                // it throws instead of returning null.
                Transform Bone(HumanBodyBones id)
                {
                    return Copy(animator.isHuman ? animator.GetBoneTransform(id) : Utils.GetBoneTransform(animator, id));
                }
                Transform Joint(HumanBodyBones id)
                {
                    return Bone(id) ?? throw new InvalidOperationException("Missing castaway joint " + id);
                }
                var leftArm = Joint(HumanBodyBones.LeftUpperArm);
                var rightArm = Joint(HumanBodyBones.RightUpperArm);
                // The root still sits at the world origin, so these points are also in root space.
                // Chest and hip cores are midpoints between the upper arms and between the upper
                // legs.
                var chestCore = (leftArm.position + rightArm.position) * 0.5f;
                var hipCore = (Joint(HumanBodyBones.LeftUpperLeg).position + Joint(HumanBodyBones.RightUpperLeg).position) * 0.5f;
                var upward = (chestCore - hipCore).normalized;
                var lateral = rightArm.position - leftArm.position;
                // The measured frame has the spine as up and the cross of the shoulder line with
                // the spine as forward. toLid rotates that frame onto the lid frame, which is
                // tipped 90° about X and then turned 19° about Y, so the body lies along the
                // coffin.
                var measuredSpine = Quaternion.LookRotation(Vector3.Cross(lateral, upward), upward);
                var lid = Quaternion.Euler(0f, 19f, 0f) * Quaternion.Euler(90f, 0f, 0f);
                var toLid = lid * Quaternion.Inverse(measuredSpine);
                var neck = Bone(HumanBodyBones.Neck);
                // The head turns 61° about the spine in total, either as 24° at the neck plus 37°
                // at the head, or all at the head when there is no neck bone.
                if (neck != null)
                    neck.rotation = Quaternion.AngleAxis(24f, upward) * neck.rotation;
                var rig = Joint(HumanBodyBones.Head);
                rig.rotation = Quaternion.AngleAxis(neck != null ? 37f : 61f, upward) * rig.rotation;
                // Rotates a joint so the direction to its child bone matches a target given in lid
                // space. Inverse toLid maps that target back to the root's frame, which the root
                // gets later. A pair with a missing bone is skipped.
                void AimBone(HumanBodyBones joint, HumanBodyBones end, Vector3 direction)
                {
                    var from = Bone(joint);
                    var to = Bone(end);
                    if (from == null || to == null)
                        return;
                    from.rotation = Quaternion.FromToRotation(to.position - from.position, Quaternion.Inverse(toLid) * direction) * from.rotation;
                }
                // In lid space the right limbs point toward +X and the left limbs toward -X. The
                // forearms and hands point mostly down, and the legs and feet run along -Z.
                AimBone(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, new Vector3(1f, -0.06f, 0.25f));
                AimBone(HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, new Vector3(0.34f, -0.95f, -0.15f));
                AimBone(HumanBodyBones.RightHand, HumanBodyBones.RightMiddleProximal, new Vector3(0.05f, -1f, 0.14f));
                AimBone(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, new Vector3(-0.86f, -0.02f, 0.5f));
                AimBone(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, new Vector3(-0.46f, -0.87f, 0.14f));
                AimBone(HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleProximal, new Vector3(-0.06f, -1f, -0.12f));
                AimBone(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, new Vector3(-0.14f, -0.05f, -1f));
                AimBone(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, new Vector3(0.05f, 0.07f, -1f));
                AimBone(HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes, new Vector3(-0.23f, -0.21f, -1f));
                AimBone(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, new Vector3(0.04f, -0.07f, -1f));
                AimBone(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, new Vector3(0.12f, 0.04f, -1f));
                AimBone(HumanBodyBones.RightFoot, HumanBodyBones.RightToes, new Vector3(0.19f, -0.16f, -1f));
                // The pivot lies 78% of the way from the hips to the chest. Setting the local
                // position to coreTarget minus toLid times the pivot puts that point exactly at
                // coreTarget in coffin space.
                var pivot = Vector3.Lerp(hipCore, chestCore, 0.78f);
                var coreTarget = new Vector3(0.035f, 0.433f, 0.34f);
                root.transform.SetParent(coffin, false);
                root.transform.SetLocalPositionAndRotation(coreTarget - toLid * pivot, toLid);
                root.Perch = new GameObject("Perch between shoulder blades").transform;
                root.Perch.SetParent(root.transform, false);
                // The perch is parented to the posed body, so it follows the body, but it is
                // placed 0.17 up and 0.055 back from coreTarget in coffin space.
                root.Perch.position = coffin.TransformPoint(coreTarget + new Vector3(0f, 0.17f, -0.055f));
                return root;
            }
            catch
            {
                // Destroy takes effect only later in the frame, so the copy is deactivated first
                // to keep it from rendering half-built.
                root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(root.gameObject);
                throw;
            }
        }
    }

    internal sealed class HuntAdriftScene : MonoBehaviour
    {
        private Player sailor;
        private Transform coffin, berth, perch, raven;
        private Animator ravenAnimator;
        private readonly Transform[] gulls = new Transform[5];
        private readonly Animator[] gullFlight = new Animator[5];
        private readonly List<Renderer> hidden = new List<Renderer>();
        private WaterVolume water;
        private Vector3 origin;
        private bool released, arriving;

        /// <summary>
        /// True only while the player is still attached to this scene's berth.
        /// </summary>
        internal bool Resting => sailor != null && berth != null && sailor.GetAttachPoint() == berth;
        internal int Gulls => gulls.Count(g => g != null);
        internal bool HasCastaway { get; private set; }
        internal bool Perched { get; private set; }

        internal static HuntAdriftScene Create(Transform parent, Player player, Vector3 wreck, int seat)
        {
            var scene = new GameObject("Adrift on Queequeg's coffin").AddComponent<HuntAdriftScene>();
            scene.transform.SetParent(parent, false);
            scene.sailor = player;
            // Seats spread around the wreck: seat 0 lies 32 m along +X, seat 1 at about 2.4 rad
            // and 36 m, seat 2 at 40 m, and seat 3 is back to 32 m.
            float angle = seat * 2.39996f;
            scene.origin = wreck + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (32 + 4 * (seat % 3));
            scene.origin.y = EternalHuntArena.Center.y;
            // Fills the water reference for Float, which falls back to origin height when no water
            // volume is found.
            Floating.GetWaterLevel(scene.origin, ref scene.water);
            scene.coffin = HuntRelicArt.Build(scene.transform, "queequeg-coffin", Vector3.zero, 1f).transform;
            scene.berth = new GameObject("Resting sailor").transform;
            scene.berth.SetParent(scene.coffin, false);
            scene.berth.localPosition = new Vector3(0f, 0.28f, 0f);
            // The coffin is placed before the attach, so the berth is already where the player
            // should lie.
            scene.Float(0f);
            // Any current attachment is cleared before the player is attached to the berth with
            // the bed animation.
            player.AttachStop();
            player.AttachStart(scene.berth, null, false, false, false, "attach_bed", Vector3.zero, null);
            try
            {
                scene.perch = HuntCastawayPose.Create(player, scene.coffin).Perch;
                scene.HasCastaway = true;
                // Only renderers that were not already force-hidden are hidden and recorded, so
                // Release re-enables just these.
                foreach (var renderer in player.GetComponentsInChildren<Renderer>())
                {
                    if (!renderer.forceRenderingOff)
                    {
                        renderer.forceRenderingOff = true;
                        scene.hidden.Add(renderer);
                    }
                }
            }
            catch (Exception reason)
            {
                // HasCastaway stays false here, the real avatar stays visible on the berth, and
                // its chest bone serves as the raven's perch.
                UnityEngine.Debug.LogWarning("[ETERNAL ENDING] Using the native resting pose for this avatar: " + reason);
                scene.perch = Utils.GetBoneTransform(player.m_animator, HumanBodyBones.Chest);
            }
            // Gulls use the game's own seagull model.
            var gull = ZNetScene.instance.GetPrefab("Seagal")?.GetComponent<RandomFlyingBird>();
            if (gull != null)
            {
                for (int i = 0; i < scene.gulls.Length; i++)
                {
                    // Five gulls with animator speeds from 0.91 to 1.17. If the prefab is missing,
                    // every slot stays null and Gulls counts 0.
                    scene.gulls[i] = scene.Bird(gull.m_flyingModel, "Circling gull", out scene.gullFlight[i]);
                    scene.gulls[i].localScale = Vector3.one * 0.72f;
                    var anim = scene.gullFlight[i];
                    if (anim != null)
                    {
                        anim.SetBool("flying", true);
                        anim.speed = 0.91f + i * 0.065f;
                    }
                }
            }
            // The raven comes from the game's own tutorial prefab, falling back to one already in the scene.
            var prefab = Tutorial.instance?.m_ravenPrefab;
            var raven = prefab?.GetComponentsInChildren<Raven>(true).FirstOrDefault(r => !r.m_isMunin) ?? 
                UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).FirstOrDefault(r => !r.m_isMunin);
            if (raven != null)
            {
                scene.raven = scene.Bird(raven.m_visual, "Hugin over the wreck", out scene.ravenAnimator);
                scene.raven.localScale = Vector3.one * 0.53f;
                // The raven stays hidden until Pose reaches the approach time.
                scene.raven.gameObject.SetActive(false);
            }
            return scene;
        }

        /// <summary>
        /// Copies a bird model under an inactive root, so its scripts are destroyed before any of
        /// them can start. Colliders and any child named with "exclamation" are also turned off.
        /// The animator is set to run always, with no events and no root motion.
        /// </summary>
        private Transform Bird(GameObject source, string title, out Animator anim)
        {
            var root = new GameObject(title);
            root.transform.SetParent(transform, false);
            root.SetActive(false);
            var body = UnityEngine.Object.Instantiate(source, root.transform, false);
            foreach (var behaviour in body.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var collider in body.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var child in body.GetComponentsInChildren<Transform>(true))
            {
                if (child.name.IndexOf("exclamation", StringComparison.OrdinalIgnoreCase) >= 0)
                    child.gameObject.SetActive(false);
            }
            body.SetActive(true);
            anim = body.GetComponentInChildren<Animator>(true);
            if (anim != null)
            {
                anim.fireEvents = false;
                anim.applyRootMotion = false;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            root.SetActive(true);
            return root.transform;
        }

        private void Float(float seconds)
        {
            // The coffin drifts 0.11 m/s along X and 0.07 m/s along Z, for example (1.1, 0.7)
            // after 10 s. It bobs between 0.01 and 0.1 above the surface while rolling and
            // pitching gently around a yaw of about 16°.
            var drift = origin + new Vector3(0.11f * seconds, 0f, 0.07f * seconds);
            float surface = water != null ? water.GetWaterSurface(drift, 1f) : origin.y;
            drift.y = surface + 0.055f + 0.045f * Mathf.Sin(seconds * 1.15f);
            coffin.SetPositionAndRotation(drift, Quaternion.Euler(
                2.2f * Mathf.Sin(seconds * 0.9f), 16f + 2f * Mathf.Sin(seconds * 0.32f), 3.8f * Mathf.Sin(seconds * 0.73f)));
        }

        internal void Pose(float age)
        {
            // Subtracting 20 makes age 20 match the Float(0) placement done in Create.
            float t = age - 20f;
            Float(t);
            for (int i = 0; i < gulls.Length; i++)
            {
                if (gulls[i] == null)
                    continue;
                // Gulls start evenly spaced 2π/5 apart, and each flies a slightly wider, higher
                // and faster ellipse, squeezed to 0.76 along Z. The tangent is the derivative of
                // that position with respect to the angle, and the view is banked 14°.
                float angle = (2f * Mathf.PI * i / gulls.Length) + t * (0.44f + 0.025f * i);
                float radius = 3.7f + 0.38f * i;
                var position = new Vector3(radius * Mathf.Cos(angle),
                    2.2f + 0.32f * i + 0.24f * Mathf.Sin(angle * 2f), 0.76f * radius * Mathf.Sin(angle));
                var tangent = new Vector3(-radius * Mathf.Sin(angle),
                    0.48f * Mathf.Cos(angle * 2f), 0.76f * radius * Mathf.Cos(angle));
                gulls[i].SetPositionAndRotation(coffin.position + position, Quaternion.LookRotation(tangent) * Quaternion.Euler(0f, 0f, 14f));
                if (gullFlight[i] != null)
                    gullFlight[i].SetBool("flapping", Mathf.Sin(t * 1.2f + i * 1.8f) > 0.05f);
            }
            if (raven == null || age < HuntFinaleTiming.RavenApproach)
                return;
            // Without a perch, the raven lands on a point above the coffin.
            var target = perch != null ? perch.position : coffin.TransformPoint(0f, 0.6f, 0.35f);
            float arrival = EternalFinale.Smooth(age, HuntFinaleTiming.RavenApproach, HuntFinaleTiming.RavenLanding);
            float distance = 1f - arrival;
            // At arrival 0 the raven hangs 6.2 m out, 2.7 m up and 2.8 m back from the target; at
            // arrival 1 it sits on the target. In between, the sine adds an arc of up to 0.35 m.
            var offset = new Vector3(distance * 6.2f, distance * 2.7f + Mathf.Sin(arrival * Mathf.PI) * 0.35f, distance * -2.8f);
            raven.SetPositionAndRotation(target + offset, Quaternion.LookRotation(new Vector3(-1f, 0f, 0.45f), coffin.up));
            // Activation and the fly-in trigger happen once, on the first call past the approach
            // time.
            if (!arriving)
            {
                arriving = true;
                raven.gameObject.SetActive(true);
                if (ravenAnimator != null)
                {
                    ravenAnimator.Update(0f);
                    ravenAnimator.SetTrigger("flyin");
                }
            }
            Perched = age >= HuntFinaleTiming.RavenLanding;
        }

        internal void Frame(Transform camera, float age)
        {
            // Between ages 23.9 and 30.9 the camera moves from a close, low offset to a wider,
            // higher one, aimed at a point on the coffin that rises from 0.36 to 0.83.
            float reveal = EternalFinale.Smooth(age, 23.9f, 30.9f);
            var target = coffin.position + Vector3.up * Mathf.Lerp(0.36f, 0.83f, reveal);
            var offset = Vector3.Lerp(new Vector3(2.15f, 1.18f, 0.72f), new Vector3(4.65f, 2.7f, 2.55f), reveal);
            camera.SetPositionAndRotation(target + offset, Quaternion.LookRotation(-offset));
        }

        internal void Release()
        {
            // Runs once; later calls, including the one from OnDestroy, do nothing.
            if (released)
                return;
            released = true;
            // The player is detached only if still on this berth, so an attachment made elsewhere
            // is left alone.
            if (Resting)
                sailor.AttachStop();
            foreach (var renderer in hidden)
            {
                if (renderer != null)
                    renderer.forceRenderingOff = false;
            }
            hidden.Clear();
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            Release();
        }
    }
}
