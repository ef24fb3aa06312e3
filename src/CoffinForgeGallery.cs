/*
 * Stages a harpoon crafting scene beside a streamed coffin as a coroutine. It waits for the
 * coffin, the hunt story and the sailor's identity, then refuses any save where the coffin or hunt
 * was already touched. It marks three clues discovered and builds a plank landing in the coffin's
 * frame, with a crafting station and two extensions. It packs the recipe materials, waits for the
 * station level and the clue to settle, and places the sailor on the landing. Any timeout or
 * failed check throws; otherwise it logs one ready line.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    internal static class CoffinForgeGallery
    {
        internal static IEnumerator Prepare(Player sailor, ZDOID exhibit, Material wood, ManualLogSource log)
        {
            var origin = Vector3.zero;
            var rotation = Quaternion.identity;
            Transform platform = null;
            Inventory pack = null;
            // Maps an offset in the coffin's frame to world space, so it is only meaningful after
            // origin and rotation are set from the coffin ZDO.
            Vector3 At(float x, float y, float z) => origin + rotation * new Vector3(x, y, z);
            void Block(string name, Vector3 point, Vector3 size)
            {
                var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                block.name = name; block.layer = LayerMask.NameToLayer("static_solid");
                // Passing false keeps localPosition relative to the platform, which must exist
                // before any Block call.
                block.transform.SetParent(platform, false); block.transform.localPosition = point;
                block.transform.localScale = size;
                block.GetComponent<Renderer>().sharedMaterial = wood;
            }
            // Reads pack, so it works only after the inventory is fetched further down.
            string Materials(Piece.Requirement r) => pack.CountItems(r.m_resItem.m_itemData.m_shared.m_name) + " " + r.m_resItem.name;
            var story = HuntStory.Instance;
            string who = null;
            var deadline = Time.realtimeSinceStartup + 45f;
            CoffinFlotation coffin;
            // Polls once per frame. The short-circuit means story is refreshed and the identity
            // looked up only once the coffin instance exists.
            while ((coffin = ZNetScene.instance.FindInstance(exhibit)?.GetComponentInChildren<CoffinFlotation>()) == null ||
                (story = HuntStory.Instance)?.State is null || !EternalHunt.Instance.Identity(ZDOMan.GetSessionID(), sailor.GetZDOID(), out who))
            {
                if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Streaming the gallery coffin and sailor");
                yield return null;
            }

            var coffinZdo = ZDOMan.instance.GetZDO(exhibit);
            // An open lid, any met clue or an existing receipt on the sailor each count as a used
            // save.
            if (coffinZdo.GetBool("eh_coffinLidOpen") ||
                story.State.Clue(who) != HuntClue.Unmet ||
                sailor.m_customData.ContainsKey(CoffinHarpoon.Receipt(ZNet.instance.GetWorldUID())))
                throw new InvalidOperationException("Use a fresh restoration gallery save.");
            // Discover returning false for any of the three clues aborts before anything is built.
            foreach (var clue in new[] { HuntClue.Warning, HuntClue.Wreck, HuntClue.SpiritSpout })
                if (!story.State.Discover(who, clue)) throw new InvalidOperationException("Cannot stage " + clue);
            story.Send("status");
            origin = coffinZdo.GetPosition(); rotation = coffinZdo.GetRotation();

            platform = new GameObject("Coffin restoration landing").transform;
            platform.SetPositionAndRotation(origin, rotation);
            // The z offset is (i - 6.5) * .39, running from -2.535 for i = 0 to 2.535 for i = 13,
            // so the planks are centred on the coffin.
            for (var i = 0; i < 14; i++) Block("Landing plank", new(3.67f, 0.14f, (i - 6.5f) * .39f), new(6.04f, .3f, .386f));
            // Four pilings, each 6 tall and centred at y = -3, so their tops sit at the platform's
            // level.
            foreach (var x in new[] { .9f, 6.4f }) foreach (var z in new[] { -2.35f, 2.35f }) Block("Landing piling", new(x, -3f, z), new(.27f, 6f, .27f));
            // Makes the new colliders visible to later physics queries in the same frame.
            Physics.SyncTransforms();
            var recipe = ObjectDB.instance.GetRecipe(EquipmentRecord.Create("BA_AhabsHarpoon"));
            // The station is turned 90 degrees about the vertical axis relative to the coffin.
            var forge = UnityEngine.Object.Instantiate(recipe.m_craftingStation.gameObject, At(4.55f, .295f, 0),
                rotation * Quaternion.Euler(0, 90, 0)).GetComponent<CraftingStation>();
            forge.m_craftRequireRoof = false;
            foreach (var (prefab, z) in new[] { ("forge_ext1", -1.85f), ("forge_ext2", 1.85f) })
                UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(prefab), At(5.25f, .295f, z), rotation);
            pack = sailor.GetInventory();
            // The broken harpoon is left out, and the readiness check below requires it to be
            // absent from the pack.
            foreach (var requirement in recipe.m_resources.Where(r => r.m_resItem.name != "BA_AhabsBrokenHarpoon"))
            {
                var item = EquipmentRecord.Create(requirement.m_resItem.name);
                item.m_stack = requirement.m_amount;
                if (!pack.AddItem(item)) throw new InvalidOperationException("No room for " + item.m_dropPrefab.name);
                sailor.m_knownMaterial.Add(item.m_shared.m_name);
            }
            pack.Changed();
            deadline = Time.realtimeSinceStartup + 20f;
            // The extensions must register for the station level to reach the recipe minimum; the
            // local clue must also sync to SpiritSpout.
            while (forge.GetLevel() < recipe.m_minStationLevel || story.Local.Clue != HuntClue.SpiritSpout)
            {
                if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Staging forge level and Spirit-Spout clue");
                yield return null;
            }

            // With flying off, the sailor rests on the planks, which the floor ray below checks
            // within .55.
            sailor.m_debugFly = false;
            var ashore = At(1.35f, .34f, .15f);
            MobySession.MovePlayer(sailor, ashore, Quaternion.LookRotation(rotation * Vector3.left));
            yield return new WaitForSecondsRealtime(.5f);

            var aim = coffin.transform.TransformPoint(.04f, .25f, .1f) - sailor.GetEyePoint();
            sailor.SetLookDir(aim.normalized);
            Physics.SyncTransforms();
            // The sailor must look at the coffin's clue scene and stand on a plank of this
            // platform. The forge must be usable and the pack needs a free slot and no harpoon of
            // either kind.
            if (!Physics.Raycast(sailor.GetEyePoint(), aim, out var target, sailor.m_maxInteractDistance, sailor.m_interactMask, QueryTriggerInteraction.Ignore) ||
                target.collider.GetComponentInParent<HuntClueScene>() != coffin.GetComponentInParent<HuntClueScene>() ||
                !forge.CheckUsable(sailor, false) || !pack.HaveEmptySlot() ||
                pack.GetAllItems().Any(i => i.m_dropPrefab?.name is "BA_AhabsHarpoon" or "BA_AhabsBrokenHarpoon") ||
                !Physics.Raycast(sailor.transform.position + Vector3.up * .2f, Vector3.down, out var floor, .55f) ||
                floor.collider.transform.parent != platform)
                throw new InvalidOperationException($"Coffin landing not ready: target={target.collider?.name}, forge={forge.CheckUsable(sailor, false)}, feet={sailor.transform.position}");
            log.LogInfo($"[COFFIN FORGE READY] Aimed at {target.collider.name}; unclaimed coffin, supported landing, Spirit-Spout clue, usable level {forge.GetLevel()} forge. Packed " + string.Join(", ", recipe.m_resources.Where(r => r.m_resItem.name != "BA_AhabsBrokenHarpoon").Select(Materials)));
        }
    }
}
