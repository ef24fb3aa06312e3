/*
 * Writes a JSON layout of the stock VikingShip prefab, then drives a coroutine through the Pequod
 * doubloon relic's life cycle and checks the coffin relic model. The layout lists renderers,
 * colliders and sail, rudder, mast or control transforms, positioned relative to the prefab root.
 * The audit spawns the hunt ship, holds the player on deck, and takes, remounts, saves, fills,
 * retakes and destroys the coin in a fixed order, because each step leaves the coin either on the
 * mast or in the inventory for the next. Every assertion goes through Check, which throws on
 * failure, and each state change is awaited through Wait.
 */
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace BetterAngling;

internal static partial class HuntRelicAudit
{
    /// <summary>
    /// Flattens a vector to an [x, y, z] float array so the JSON holds plain numbers.
    /// </summary>
    internal static float[] V(Vector3 v)
    {
        return new[] { v.x, v.y, v.z };
    }

    internal static IEnumerator Run(
        string root,
        Player p,
        ManualLogSource log
    )
    {
        GameObject native = PrefabManager.Instance.GetPrefab("VikingShip");
        // Recurses up parents until the prefab root, which yields "", so a child "Mast" under
        // "ship" becomes "/ship/Mast"; it is only called on transforms found beneath the prefab.
        string PathOf(Transform t)
        {
            return t == native.transform
                ? ""
                : $"{PathOf(t.parent)}/{t.name}";
        }
        // The queries pass true to include inactive children; sizes are world-space bounds,
        // non-box colliders report zero center and size, and socket names are matched
        // case-insensitively through ToLower.
        File.WriteAllText(
            Path.Combine(root, "native-longship-layout.json"),
            JsonConvert.SerializeObject(
                new
                {
                    Renderers = native
                        .GetComponentsInChildren<Renderer>(true)
                        .Select(r => new
                        {
                            path = PathOf(r.transform),
                            center = V(native.transform.InverseTransformPoint(r.bounds.center)),
                            size = V(r.bounds.size)
                        }),
                    Colliders = native
                        .GetComponentsInChildren<Collider>(true)
                        .Select(c => new
                        {
                            path = PathOf(c.transform),
                            type = c.GetType().Name,
                            position = V(native.transform.InverseTransformPoint(c.transform.position)),
                            scale = V(c.transform.lossyScale),
                            isTrigger = c.isTrigger,
                            center = V(c is BoxCollider b ? b.center : Vector3.zero),
                            size = V(c is BoxCollider bb ? bb.size : Vector3.zero)
                        }),
                    Sockets = native
                        .GetComponentsInChildren<Transform>(true)
                        .Where(t => t.name.ToLower().Contains("sail") ||
                            t.name.ToLower().Contains("rudder") ||
                            t.name.ToLower().Contains("mast") ||
                            t.name.ToLower().Contains("control"))
                        .Select(t => new { path = PathOf(t), position = V(native.transform.InverseTransformPoint(t.position)), rotation = V(t.localEulerAngles), scale = V(t.localScale) })
                },
                Formatting.Indented
            )
        );
        // God mode, flying and an empty inventory let later checks expect exactly one coin and
        // then zero items.
        p.SetGodMode(true);
        p.m_debugFly = true;
        p.GetInventory().RemoveAll();
        ItemArtAudit.Validate(log, root);
        Vector3 spawn = (
            p.transform.position + Vector3.up * 30f
        );
        // The ship hangs 30 units above the player, kinematic and without gravity, so physics
        // cannot move it during the audit.
        Ship ship = UnityEngine.Object.Instantiate(
            HuntStoryAssets.ShipPrefab,
            spawn,
            Quaternion.identity
        ).GetComponent<Ship>();
        ship.m_body.isKinematic = true;
        ship.m_body.useGravity = false;
        // For 3 real seconds the player is placed every frame at ship-local (0, 1.8, 0.55) on the
        // deck, so IsPlayerInBoat holds at the first check.
        float settle = Time.realtimeSinceStartup + 3f;
        while (Time.realtimeSinceStartup < settle)
        {
            MobySession.MovePlayer(
                p,
                ship.transform.TransformPoint(
                    0f,
                    1.8f,
                    0.55f
                ),
                Quaternion.identity
            );
            yield return null;
        }
        PequodDoubloon mount = ship
            .GetComponentInChildren<PequodDoubloon>();
        // The && chain short-circuits, so a missing mount fails here rather than at the next call.
        Check(
            mount != null
                && mount.Mounted
                && ship.IsPlayerInBoat(p),
            "Pequod has a reachable mounted coin and separate nail",
            log
        );
        Check(
            mount.Interact(p, false, false),
            "Native interaction queues coin removal",
            log
        );
        // The helper iterator is stepped by hand and each yield forwarded, so it runs inside this
        // coroutine and its timeout exception surfaces here.
        IEnumerator wait = Wait(() => !mount.Mounted);
        while (wait.MoveNext())
        {
            yield return wait.Current;
        }
        // Single fails unless the inventory holds exactly one item from the doubloon drop prefab.
        ItemDrop.ItemData coin = p.GetInventory()
            .GetAllItems()
            .Single(i =>
                i.m_dropPrefab.name == "BA_PequodDoubloon"
            );
        // The custom data tag marks this item so later steps can tell the same item data survived
        // save, reload, remount and retake.
        coin.m_customData["relic_audit"] = "retained";
        Check(
            !mount.Take(p) && p.GetInventory().GetAllItems().Count == 1,
            "Repeated take cannot duplicate the removed coin",
            log
        );
        // The inventory is saved to a package, cleared, and loaded from a fresh package built on
        // the saved bytes, so the only item afterwards comes from the serialized data.
        var inventory = new ZPackage();
        p.GetInventory().Save(inventory);
        p.GetInventory().RemoveAll();
        p.GetInventory().Load(new ZPackage(inventory.GetArray()));
        coin = p.GetInventory().GetAllItems().Single();
        Check(
            coin.m_dropPrefab.name == "BA_PequodDoubloon"
                && coin.m_customData["relic_audit"] == "retained",
            "Native inventory save/reload retains coin and metadata",
            log
        );
        Check(
            mount.UseItem(p, coin),
            "Coin can be used on the empty mast nail",
            log
        );
        wait = Wait(() => mount.Mounted);
        while (wait.MoveNext())
        {
            yield return wait.Current;
        }
        Check(
            p.GetInventory().GetAllItems().Count == 0,
            "Remount consumes precisely one inventory coin",
            log
        );
        ZNetView view = ship.GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO();
        // The ship ZDO is captured and applied back; the mounted-item key must stay non-empty and
        // the removed flag false.
        ZPackage state = AuthoritySnapshot.Capture(zdo);
        Check(
            AuthoritySnapshot.Apply(zdo, state, out string reason)
                && zdo.GetString("BA_doubloon_item", "").Length > 0
                && !zdo.GetBool("BA_doubloon_removed", false),
            "Native ship state roundtrip preserves mounted item record",
            log
        );
        // A legitimate full inventory must cancel before losing its working coin.
        for (int i = 0;
            i < p.GetInventory().GetWidth() * p.GetInventory().GetHeight();
            i++)
        {
            ItemDrop.ItemData filler = EquipmentRecord.Create("Stone");
            // Each slot gets a full stack of Stone, so no room remains for the coin.
            filler.m_stack = filler.m_shared.m_maxStackSize;
            Check(
                p.GetInventory().AddItem(filler),
                $"Fill inventory slot {i}",
                log
            );
        }
        Check(
            mount.Interact(p, false, false),
            "Full inventory removal attempt uses native interaction",
            log
        );
        // A fixed half-second pause is used instead of Wait, because the expected outcome is that
        // the coin stays mounted.
        yield return new WaitForSecondsRealtime(0.5f);
        Check(
            mount.Mounted
                && !p.GetInventory()
                    .GetAllItems()
                    .Any(i => i.m_dropPrefab.name == "BA_PequodDoubloon"),
            "Full inventory leaves coin on mast",
            log
        );
        // The cleared inventory lets the coin come off again, checking that remounting kept the
        // tag set before the save.
        p.GetInventory().RemoveAll();
        mount.Interact(p, false, false);
        IEnumerator relic = Wait(() => !mount.Mounted);
        while (relic.MoveNext())
        {
            yield return relic.Current;
        }
        coin = p.GetInventory().GetAllItems().Single();
        Check(
            coin.m_customData["relic_audit"] == "retained",
            "Taking the remounted coin preserves its original metadata",
            log
        );
        // The coin is remounted so the destruction step has a mounted coin to release.
        mount.UseItem(p, coin);
        relic = Wait(() => mount.Mounted);
        while (relic.MoveNext())
        {
            yield return relic.Current;
        }
        // StartsWith also matches instantiated drops whose names carry a suffix; two destruction
        // callbacks must add exactly one drop and leave the mount empty.
        int before = UnityEngine.Object
            .FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Count(i => i.name.StartsWith("BA_PequodDoubloon"));
        mount.DropOnDestruction();
        mount.DropOnDestruction();
        Check(
            UnityEngine.Object
                .FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(i => i.name.StartsWith("BA_PequodDoubloon"))
                == before + 1
                && !mount.Mounted,
            "Destroyed ship releases one coin; repeated callbacks cannot duplicate it",
            log
        );
        GameObject coffin = UnityEngine.Object.Instantiate(
            PrefabManager.Instance.GetPrefab(
                "BA_QueequegCoffin"
            ),
            spawn + Vector3.right * 5f,
            Quaternion.identity
        );
        // One frame passes before the spawned coffin's children are inspected; the
        // null-conditional and ?? false skip filters without a mesh.
        yield return null;
        Check(
            coffin.GetComponentsInChildren<MeshFilter>().Any(m =>
                m.sharedMesh?.name.StartsWith(
                    "BA_Relic_queequeg-coffin"
                ) ?? false)
                && coffin.GetComponentsInChildren<TextMesh>().Length == 0,
            "Carved coffin replaces primitive block and floating name label",
            log
        );
        // At least one enabled collider must remain on the remodeled coffin.
        Check(
            coffin.GetComponentsInChildren<Collider>()
                .Any(c => c.enabled),
            "Remodeled coffin remains interactable",
            log
        );
        log.LogInfo(
            "[WORLD AUDIT PASS] Norse relic models, sprites, inventory save, remount, capacity and destruction checks passed."
        );
    }
}
