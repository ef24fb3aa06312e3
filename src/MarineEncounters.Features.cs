/*
 * Harmony patches change base-game behaviour for characters that carry a MarineCreature component:
 * their MonsterAI update is skipped, Moby takes extra damage while recovering, one call item is
 * intercepted before normal use, and one boss-kill registration is rewritten. MarineItemArt
 * replaces the visuals of six item prefabs with built shapes. Apply hides the native renderers
 * through Replace, fills three Shape layers with geometry chosen by prefab name, then finishes
 * each layer with a flat material from Material. Tooth and Beak chain tapered segments into curved
 * forms.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static BetterAngling.FittingItemArt;

namespace BetterAngling
{
    [HarmonyPatch(typeof(MonsterAI))]
    internal static class MarineAIPatch
    {
        [HarmonyPatch("UpdateAI"), HarmonyPrefix]
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // Characters without a MarineCreature return true, so the original UpdateAI still runs
            // for them.
            if (!__instance.GetComponent<MarineCreature>()) return true;
            // Returning false skips the native UpdateAI entirely and reports false as its result.
            __result = false; return false;
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class MobyDamagePatch
    {
        private static void Prefix(HitData hit, Character __instance)
        {
            var whale = __instance.GetComponent<MarineCreature>();
            // The null-conditional makes a missing MarineCreature compare unequal to Moby, so the
            // method returns early. Only the owner of a Moby without a WhiteWhaleBoss component
            // gets past this guard.
            if (whale?.Kind != MarineKind.Moby || whale.View == null || !whale.View.IsOwner() || __instance.GetComponent<WhiteWhaleBoss>() != null) return;
            // In Recovery the incoming damage is scaled by 1.5, so a hit of 100 arrives as 150.
            if (whale.Phase == MobyPhase.Recovery) hit.m_damage.Modify(1.5f);
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class WhaleCallPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // A null item or drop prefab fails the name check and falls through to the native
            // UseItem. Other players' use also falls through.
            if (__instance != Player.m_localPlayer || item?.m_dropPrefab?.name != "BA_WhiteWhaleCall") return true;
            MarineEncounters.Instance.RequestCall(Player.m_localPlayer, item);
            // Returning false stops the native UseItem after the call request has been made.
            return false;
        }
    }
    [HarmonyPatch(typeof(Game), nameof(Game.RPC_RegisterKill))]
    internal static class MobyProgressPatch
    {
        private static void Prefix(string enemyName, ref int bossNumber)
        {
            // Only the pair of boss number 99 and the Moby name is rewritten to -1. Every other
            // kill passes through unchanged.
            if (bossNumber == 99 && enemyName == MarineEncounters.Name(MarineKind.Moby)) bossNumber = -1;
        }
    }
    internal static class MarineItemArt
    {
        internal static bool HasArt(string name)
        {
            return name == "BA_WhaleMeat" || name == "BA_SquidMeat" || name == "BA_WhaleTooth" ||
                name == "BA_WhaleBlubber" || name == "BA_SquidBeak" || name == "BA_CatchJournal";
        }
        internal static Material Material(Color color)
        {
            // The clone is then stripped of texture maps and keywords so that only the flat tint
            // below shows.
            var material = RigVisual.CloneNativeMaterial(null, RigMaterialKind.Rope);
            material.name = "BA_MarineItem";
            material.color = color;
            material.mainTexture = Texture2D.whiteTexture;
            // Maps are cleared only where the shader declares them, so shaders lacking a property
            // are left alone.
            foreach (var map in new[] { "_MetallicGlossMap", "_SpecGlossMap", "_BumpMap" }) if (material.HasProperty(map)) material.SetTexture(map, null);
            foreach (var keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_SPECGLOSSMAP", "_EMISSION" }) material.DisableKeyword(keyword);
            // Low smoothness with zero metallic and a dark specular colour gives a matte surface.
            foreach (var property in new[] { "_Glossiness", "_Smoothness", "_GlossMapScale" }) if (material.HasProperty(property)) material.SetFloat(property, 0.12f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", new Color(0.08f, 0.08f, 0.08f));
            return material;
        }
        internal static Transform Replace(GameObject prefab)
        {
            // Passing true includes inactive children, so no original mesh or LOD level can
            // reappear.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
            // Without an "attach" child the art hangs from the prefab root.
            var attach = prefab.transform.Find("attach") ?? prefab.transform;
            var art = new GameObject("BA_ItemArt").transform;
            // With worldPositionStays false, the shape coordinates below are read as local offsets
            // from the attach point.
            art.SetParent(attach, false);
            art.gameObject.layer = prefab.layer;
            return art;
        }
        internal static void Apply(GameObject prefab)
        {
            // The icon list is replaced by a single icon loaded under the prefab's name.
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { LoadIcon(prefab.name) };
            var root = Replace(prefab);
            // Each layer later gets one material: outer uses main, middle uses dark, inner uses
            // accent, and the branches below may recolour them.
            var outer = new Shape();
            var middle = new Shape();
            var inner = new Shape();
            var main = new Color(0.85f, 0.76f, 0.58f);
            var dark = new Color(0.16f, 0.14f, 0.13f);
            var accent = new Color(0.55f, 0.23f, 0.15f);
            if (prefab.name == "BA_WhaleTooth")
            {
                Tooth(outer, new Vector3(0f, 0.1f, -0.25f), Vector3.forward, 0.55f, 0.13f);
                for (var index = 0; index < 3; index++) inner.Loop(new Vector3(0f, 0.11f, -0.25f + index * 0.025f), 0.125f, 0.035f, 0.008f);
                accent = new Color(0.62f, 0.46f, 0.28f);
            }
            else if (prefab.name == "BA_SquidBeak")
            {
                Beak(middle, Vector3.zero, Vector3.forward, 0.55f);
                inner.Box(new Vector3(0f, 0.09f, -0.18f), new Vector3(0.22f, 0.13f, 0.13f));
            }
            else if (prefab.name == "BA_CatchJournal")
            {
                outer.Box(new Vector3(0f, 0.065f, 0f), new Vector3(0.32f, 0.09f, 0.44f));
                foreach (var height in new[] { 0.012f, 0.12f }) middle.Box(new Vector3(0f, height, 0f), new Vector3(0.36f, 0.025f, 0.48f));
                middle.Box(new Vector3(-0.17f, 0.065f, 0f), new Vector3(0.04f, 0.13f, 0.48f));
                inner.Box(new Vector3(0.15f, 0.145f, 0f), new Vector3(0.09f, 0.02f, 0.07f));
                inner.Taper(new Vector3(-0.07f, 0.141f, 0f), new Vector3(0.07f, 0.141f, 0f), 0.045f, 0.01f);
                inner.Taper(new Vector3(0.1f, 0.141f, 0f), new Vector3(0.07f, 0.141f, 0f), 0.04f, 0.01f);
                dark = new Color(0.3f, 0.12f, 0.055f);
                accent = new Color(0.69f, 0.43f, 0.15f);
            }
            else if (prefab.name == "BA_SquidMeat")
            {
                outer.Rod(new Vector3(-0.08f, 0.16f, -0.17f), new Vector3(-0.08f, 0.16f, 0.2f), 0.16f);
                inner.Rod(new Vector3(-0.08f, 0.2f, -0.1f), new Vector3(-0.08f, 0.2f, 0.19f), 0.135f);
                outer.Taper(new Vector3(0.2f, 0.09f, -0.23f), new Vector3(0.24f, 0.12f, 0.22f), 0.075f, 0.045f);
                for (var index = 0; index < 5; index++) outer.Loop(new Vector3(0.25f, 0.14f, -0.18f + index * 0.08f), 0.035f, 0.027f, 0.012f);
            }
            else
            {
                // This branch takes every name not matched above. When the name is
                // BA_WhaleBlubber, main keeps its pale default; any other name gets dark red with
                // a pale accent.
                var meat = prefab.name == "BA_WhaleBlubber";
                outer.Box(new Vector3(0f, 0.12f, 0f), new Vector3(0.47f, 0.22f, 0.34f));
                middle.Box(new Vector3(0f, 0.245f, 0f), new Vector3(0.48f, 0.025f, 0.35f));
                inner.Box(new Vector3(0f, 0.218f, 0f), new Vector3(0.475f, 0.045f, 0.345f));
                if (!meat)
                {
                    main = new Color(0.43f, 0.045f, 0.065f);
                    accent = new Color(0.86f, 0.74f, 0.56f);
                }
                else accent = new Color(0.76f, 0.52f, 0.42f);
            }
            // A layer that received no geometry in the chosen branch is still finished with its
            // material.
            outer.Finish(root, "Flesh and ivory", Material(main));
            middle.Finish(root, "Skin and horn", Material(dark));
            inner.Finish(root, "Natural accents", Material(accent));
        }
        internal static void Tooth(Shape shape, Vector3 start, Vector3 direction, float length, float radius)
        {
            // For a forward direction the cross product with right is up. For a direction parallel
            // to right it is near zero, so up is used instead.
            var sideways = Vector3.Cross(direction, Vector3.right).normalized;
            if (sideways.sqrMagnitude < 0.1f) sideways = Vector3.up;
            // Five segments sit at fractions 0.2 apart. The sideways offset grows as the square of
            // the fraction, which bends the tooth, and the radius shrinks to 6% at the tip. With
            // length 0.55 and radius 0.13, the last segment ends 0.55 along and 0.09 sideways with
            // radius about 0.008.
            for (var step = 0; step < 5; step++)
            {
                var a = step / 5f;
                var b = (step + 1) / 5f;
                shape.Taper(start + direction * (length * a) + sideways * (a * a * 0.09f), start + direction * (length * b) + sideways * (b * b * 0.09f), radius * (1f - a * 0.94f), radius * (1f - b * 0.94f));
            }
        }
        internal static void Beak(Shape shape, Vector3 start, Vector3 direction, float size)
        {
            // The two halves are mirrored on the up axis by sign. Each is a root-to-bend taper
            // followed by a bend-to-tip taper. With size 0.55 the radii run 0.121, then 0.0825,
            // then 0.006.
            for (var side = 0; side < 2; side++)
            {
                var sign = side == 0 ? 1 : -1;
                var root = start + Vector3.up * sign * size * 0.17f - direction * size * 0.3f;
                var bend = start + Vector3.up * sign * size * 0.28f + direction * size * 0.12f;
                var tip = start + Vector3.up * sign * size * 0.04f + direction * size * 0.5f;
                shape.Taper(root, bend, size * 0.22f, size * 0.15f);
                shape.Taper(bend, tip, size * 0.15f, 0.006f);
            }
        }
    }
}
