/*
 * Captures how the custom pikes and two native polearms sit in the player's hands and how the pike
 * models look. ExportArt and Run both call RenderModels. RenderModels places a copy of each pike's
 * art object far above the world, takes four stills and dumps its material properties. Run is a
 * coroutine that fixes the time, weather and player on a ship. For each weapon it then equips the
 * item and samples hand bones in the weapon's local space at rest and over five thrust frames. It
 * also writes the weapon's mesh vertices and screenshots. The grip table is written only after all
 * four weapons are done.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// Captures hand positions, mesh vertices and renders of native polearms and
/// the custom pikes while equipped, and renders the pike models on their own.
/// </summary>
internal static class PikeGripAudit {
    /// <summary>
    /// Not a coroutine: it renders both pike models and their icons in one call and needs ObjectDB
    /// to hold the pike prefabs.
    /// </summary>
    internal static void ExportArt(string root, ManualLogSource log) {
        RenderModels(root);
        foreach (var id in new[] { "BA_AbyssalBoardingPike", "BA_BoardingPike" })
            TackleTierAudit.RenderIcon(root, id, "pike-icons");
        log.LogInfo("[PIKE ART PASS] Both native weapon models and icons rendered.");
    }
    internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log) {
        RenderModels(root);
        // A fixed debug time of day and the Clear environment keep the lighting the same across
        // captures.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = .5f;
        EnvMan.instance.m_debugEnv = "Clear";
        // God mode, debug fly and frozen rigidbody constraints keep the player still during the
        // capture.
        player.SetGodMode(true);
        player.m_debugFly = true;
        player.m_body.constraints = RigidbodyConstraints.FreezeAll;
        player.transform.position = ship.transform.TransformPoint(new Vector3(0, 1.2f, 2.5f));
        // The rigidbody position is set as well as the transform, so physics does not pull the
        // player back.
        player.m_body.position = player.transform.position;
        player.SetLookDir(Vector3.forward, 0f);
        player.transform.rotation = Quaternion.identity;
        var animator = player.GetComponentInChildren<Animator>();
        // AlwaysAnimate keeps the bones updating even when the renderer is culled, so the hand
        // samples follow the animation.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        var left = Utils.GetBoneTransform(animator, HumanBodyBones.LeftHand);
        var right = Utils.GetBoneTransform(animator, HumanBodyBones.RightHand);
        var rows = new System.Collections.Generic.List<string>
            { "Item\tPose\tLeft hand in attach\tRight hand in attach\tLeft middle base in attach" };
        foreach (var id in new[] { "AtgeirBronze", "AtgeirBlackmetal",
                                   "BA_AbyssalBoardingPike", "BA_BoardingPike" }) {
            // The inventory is emptied first, so only the weapon under test can be equipped.
            player.GetInventory().RemoveAll();
            var item = EquipmentRecord.Create(id);
            player.GetInventory().AddItem(item);
            player.EquipItem(item, false);
            // Real-time waits are not affected by the game's time scale.
            yield return new WaitForSecondsRealtime(1.3f);
            var attach = player.m_visEquipment.m_rightItemInstance?.transform;
            if (attach == null) {
                throw new Exception("Missing equipped weapon: " + id);
            }
            // Some rigs may lack this bone, so a null is logged as "none" rather than failing.
            var middle = Utils.GetBoneTransform(animator, HumanBodyBones.LeftMiddleProximal);
            // Each row gives the left hand, right hand and left middle finger base in the weapon
            // attach's local space, with four decimals.
            System.Action<string> sample = pose =>
                rows.Add(id + "\t" + pose + "\t" + attach.InverseTransformPoint(left.position).ToString("F4") + "\t" +
                         attach.InverseTransformPoint(right.position).ToString("F4") + "\t" +
                         (middle == null ? "none" : attach.InverseTransformPoint(middle.position).ToString("F4")));
            sample("idle");
            // Each vertex goes from mesh space to world space and then into attach space; "R" with
            // the invariant culture gives round-trippable values with a dot decimal.
            var inverse = new System.Collections.Generic.List<string> { "mesh,x,y,z" };
            foreach (var f in attach.GetComponentsInChildren<MeshFilter>(true))
            foreach (var v in f.sharedMesh.vertices) {
                var p = attach.InverseTransformPoint(f.transform.TransformPoint(v));
                inverse.Add(f.name + "," + p.x.ToString("R", CultureInfo.InvariantCulture) + "," +
                            p.y.ToString("R", CultureInfo.InvariantCulture) + "," +
                            p.z.ToString("R", CultureInfo.InvariantCulture));
            }
            File.WriteAllLines(Path.Combine(root, id + "-vertices.csv"), inverse);
            using (var camera = new SquidCapture(root, false, false)) {
                camera.Still("pike-grip/" + id + "-idle.png",
                    player.transform.position + Vector3.up * 1.1f,
                    new Vector3(1.6f, .5f, 2.6f), 10);
                // Stamina is refilled before the attack, and a refused attack throws and ends the
                // capture.
                player.m_stamina = player.GetMaxStamina();
                if (!player.StartAttack(null, false)) {
                    throw new Exception("Cannot start equipped pike animation: " + id);
                }
                // The five frames are taken at about 0.1 to 0.5 s after the thrust starts.
                for (var frame = 0; frame < 5; frame++) {
                    yield return new WaitForSecondsRealtime(.1f);
                    sample("thrust-" + frame);
                    camera.Still("pike-grip/" + id + "-thrust-" + frame + ".png",
                        player.transform.position + Vector3.up * 1.1f,
                        new Vector3(1.6f, .5f, 2.6f), 10);
                }
            }
            // The 0.6 s pause lets the unequip finish before the next weapon is added.
            player.UnequipItem(item, false);
            yield return new WaitForSecondsRealtime(.6f);
        }
        // The table is written only after all four weapons succeed, so an exception above leaves
        // no grip file.
        File.WriteAllLines(Path.Combine(root, "pike-grip-points.tsv"), rows);
        log.LogInfo("[PIKE GRIP CAPTURE] Native polearms and both custom pikes captured " +
                    "at rest and through a real thrust.");
    }
    internal static void RenderModels(string root) {
        using var camera = new SquidCapture(root, true, true);
        camera.StudioLighting(1.6f, .85f, .55f);
        foreach (var id in new[] { "BA_AbyssalBoardingPike", "BA_BoardingPike" }) {
            // Single throws unless the prefab has exactly one child named BA_ItemArt.
            var source = ObjectDB.instance.GetItemPrefab(id).GetComponentsInChildren<Transform>(true)
                                 .Single(t => t.name == "BA_ItemArt");
            var renderer = UnityEngine.Object.Instantiate(source.gameObject);
            // The copy is placed 5000 m up and all its children are put on layer 31, so the whole
            // model sits on one layer.
            renderer.transform.SetPositionAndRotation(new Vector3(0, 5000, 0), Quaternion.identity);
            renderer.SetActive(true);
            try {
                foreach (var t in renderer.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = 31;
                // The target point is 2.25 m along the model's local Z, just above its axis.
                var target = renderer.transform.TransformPoint(new Vector3(0, .055f, 2.25f));
                camera.Still("pike-models/" + id + "-head.png",
                    target, new Vector3(2.4f, 1.5f, .8f), .9f);
                camera.Still("pike-models/" + id + "-profile.png",
                    target, new Vector3(3, .45f, 0), .9f);
                camera.Still("pike-models/" + id + "-whole.png",
                    renderer.transform.TransformPoint(new Vector3(0, 0, .85f)),
                    new Vector3(3, 2, .2f), 1.55f);
                camera.Still("pike-models/" + id + "-bindings.png",
                    renderer.transform.TransformPoint(new Vector3(0, 0, 1.62f)),
                    new Vector3(2.4f, 1.5f, .8f), .65f);
                // Record the material's shader, keywords and float and color properties.
                var material = renderer.GetComponentInChildren<MeshRenderer>().sharedMaterial;
                var rowsOut = new System.Collections.Generic.List<string>
                    { "Shader: " + material.shader.name, "Keywords: " + string.Join(", ", material.shaderKeywords) };
                // Only Float, Range and Color properties are written; texture and vector
                // properties are skipped.
                for (var p = 0; p < material.shader.GetPropertyCount(); p++) {
                    var name = material.shader.GetPropertyName(p);
                    var type = material.shader.GetPropertyType(p);
                    if (type == UnityEngine.Rendering.ShaderPropertyType.Float ||
                        type == UnityEngine.Rendering.ShaderPropertyType.Range)
                        rowsOut.Add(name + " = " +
                                    material.GetFloat(name).ToString("R", CultureInfo.InvariantCulture));
                    else if (type == UnityEngine.Rendering.ShaderPropertyType.Color)
                        rowsOut.Add(name + " = " + material.GetColor(name));
                }
                File.WriteAllLines(Path.Combine(root, "pike-models/" + id + "-material.txt"), rowsOut);
            } finally {
                // The finally block hides and destroys the copy even when a still or a file write
                // throws, so no model is left behind.
                renderer.SetActive(false);
                UnityEngine.Object.Destroy(renderer);
            }
        }
    }
}
