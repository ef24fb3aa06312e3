/*
 * Places and runs the Ishmael side quest. On the world's server it picks one shoreline site
 * through a random search seeded from the world, stores that site as a global key, and later
 * spawns the persistent shack prefab there. Update drives placement and the proximity check.
 * TrySite tests candidate terrain, Create writes the site and Site reads it back, so every other
 * reader goes through that one key. Talk advances the player's quest stage in their custom data,
 * or hands off to HuntStory when that story is enabled. Register must run on the prefab event
 * before any Instantiate call can find the shack prefab.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace BetterAngling;

internal sealed class IshmaelQuest : IDisposable
{
    internal const string Prefab = "BetterAngling_IshmaelsShack";
    /// <summary>
    /// Holds the last constructed instance; Dispose clears it only while it still points at itself,
    /// so a newer instance is not unset.
    /// </summary>
    internal static IshmaelQuest? Instance;
    readonly BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// Update seeds this for each world before first use; it is null until then.
    /// </summary>
    System.Random random = null!;
    long world;
    /// <summary>
    /// True once a site is stored in the global key; reset whenever the world UID changes.
    /// </summary>
    bool placed;
    /// <summary>
    /// Update skips the proximity checks until Time.time reaches this value, which gives one check
    /// every three seconds.
    /// </summary>
    float nextCheck;
    Minimap.PinData? pin;
    /// <summary>
    /// Time.time when the player first came within range of the site; -1 means not currently near,
    /// so the six-second wait starts over.
    /// </summary>
    float nearSince = -1f;
    /// <summary>
    /// Key into the player's custom data, tied to the world, so one character has a separate quest
    /// stage in each world; the suffix is 0 when no ZNet exists.
    /// </summary>
    internal static string QuestKey => "BA_ishmael_" + (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0);
    internal IshmaelQuest(BepInEx.Logging.ManualLogSource logger)
    {
        Instance = this;
        log = logger;
        // Registration waits for the vanilla prefab event before building the shack prefab through
        // Jotunn's prefab manager.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    void Register()
    {
        // Returns early if a prefab with this name is already registered, so a repeated event does
        // not add a duplicate.
        if (PrefabManager.Instance.GetPrefab(Prefab) != null) return;
        GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(Prefab, true);
        // The empty prefab's renderer and collider are switched off, so the networked object
        // carries no visible or solid body of its own.
        prefab.GetComponent<Renderer>().enabled = false;
        prefab.GetComponent<Collider>().enabled = false;
        // Persistent so the shack's ZDO is saved with the world, which is what lets Record find it
        // after a restart.
        prefab.GetComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<IshmaelShack>();
        PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
    }

    /// <summary>
    /// True for any stored stage, including hunt, victory and complete.
    /// </summary>
    internal static bool Started(Player? p) => p != null && p.m_customData.ContainsKey(QuestKey);
    internal static void MarkVictory(Player? p)
    {
        // Talk turns this victory stage into complete the next time the player speaks to Ishmael.
        if (p != null) p.m_customData[QuestKey] = "victory";
    }

    /// <summary>
    /// Scans every ZDO the manager holds for the first one with the shack prefab hash. It is null
    /// when none exists or ZDOMan is not ready, which Update and Talk treat as the shack not yet
    /// spawned.
    /// </summary>
    internal static ZDO? Record => ZDOMan.instance?.m_objectsByID.Values.FirstOrDefault(z => z.GetPrefab() == Prefab.GetStableHashCode());

    internal static bool Site(out Vector3 point, out Quaternion rotation)
    {
        point = Vector3.zero;
        rotation = Quaternion.identity;
        // The site is kept as a global key whose value follows the key name after a space, written
        // by Create as x,y,z,yaw.
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey("ba_ishmael_site", out string value)) return false;
        var p = value.Split(',');
        if (p.Length != 4) return false;
        var v = new float[4];
        for (int i = 0; i < 4; i++)
        {
            // Rejects the whole site on any unparsable, NaN or infinite part, leaving the outputs
            // at zero and identity.
            if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) ||
                float.IsNaN(v[i]) || float.IsInfinity(v[i])) return false;
        }
        point = new Vector3(v[0], v[1], v[2]);
        // Only the yaw is stored, so the rotation is always upright about the vertical axis.
        rotation = Quaternion.Euler(0f, v[3], 0f);
        return true;
    }
    internal void Update()
    {
        bool mainStory = HuntStory.Instance?.Enabled ?? false;
        // Runs only on the server. With the main story off it also needs a local single-player
        // session: not dedicated, no connected peers and a local player present.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || WorldGenerator.instance == null ||
            ZNetScene.instance == null || (!mainStory &&
            (ZNet.instance.IsDedicated() || ZNet.instance.GetPeers().Count > 0 || Player.m_localPlayer == null))) return;
        long id = ZNet.instance.GetWorldUID();
        // A new world UID resets placement and the pin and reseeds the generator from the UID, so
        // the same world always tries the same sequence of candidate spots.
        if (world != id) { world = id; placed = false; random = new System.Random(unchecked((int)(id ^ (id >> 32) ^ 0x19411851))); pin = null; }
        if (!placed)
        {
            Vector3 stored; Quaternion storedRotation;
            if (!Site(out stored, out storedRotation))
            {
                // Tries up to 24 random candidates per call; if all fail, placed stays false and
                // the next Update draws fresh ones from the same generator.
                for (int i = 0; i < 24; i++)
                {
                    // Candidates lie 1300 to 5600 metres from the world origin at a uniform random
                    // angle.
                    float angle = (float)(random.NextDouble() * Math.PI * 2), distance = 1300f + (float)random.NextDouble() * 4300f;
                    Vector3 approx = new Vector3(Mathf.Sin(angle) * distance, 0f, Mathf.Cos(angle) * distance);
                    // A candidate is skipped if the terrain test fails, if its zone has already
                    // been generated, if any location instance lies within 100 m horizontally, or
                    // if any ZDO lies within 90 m.
                    if (!TrySite(approx, out Vector3 point, out Quaternion rotation) ||
                        ZoneSystem.instance.m_generatedZones.Contains(ZoneSystem.GetZone(point)) ||
                        ZoneSystem.instance.m_locationInstances.Values.Any(location => Vector3.ProjectOnPlane(location.m_position - point, Vector3.up).sqrMagnitude < 100f * 100f) ||
                        ZDOMan.instance.m_objectsByID.Values.Any(z => Vector3.SqrMagnitude(z.GetPosition() - point) < 90f * 90f)) continue;
                    Create(point, rotation);
                    placed = true;
                    break;
                }
            }
            else placed = true;
        }
        // Everything below runs at most once every three seconds.
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 3f;
        Player? player = Player.m_localPlayer;
        if (!Site(out Vector3 site, out Quaternion shackRotation)) return;
        // With the main story on, the shack is spawned as soon as a site exists and no record is
        // found, without waiting for a player to approach.
        if (mainStory)
        {
            if (Record == null) UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Prefab), site,
                shackRotation);
            return;
        }
        // The guard above guarantees a local player whenever the main story is off, which is the
        // only way to reach this line.
        bool near = Vector3.Distance(player!.transform.position, site) < 140f;
        // The shack is built only after the player has stayed within 140 m of a loaded site zone
        // for more than six seconds. The ba_ishmael_built key makes this happen only once per
        // world, and the world is then saved.
        if (near && ZoneSystem.instance.IsZoneLoaded(site))
        {
            if (nearSince < 0f) nearSince = Time.time;
            if (Time.time - nearSince > 6f && !ZoneSystem.instance.GetGlobalKey("ba_ishmael_built"))
            {
                if (Record == null) UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Prefab), site,
                    shackRotation);
                ZoneSystem.instance.SetGlobalKey("ba_ishmael_built");
                ZNet.instance.Save(true, false, false);
            }
        }
        else nearSince = -1f;
        // Once per world session, this reuses a matching pin within 5 m of the site or adds a new
        // one, and shows the arrival message.
        if (near && Minimap.instance != null && pin == null)
        {
            pin = Minimap.instance.m_pins.FirstOrDefault(x => x.m_name == "Ishmael's sea shack" && Vector3.Distance(x.m_pos, site) < 5f) ?? Minimap.instance.AddPin(site, Minimap.PinType.Icon3, "Ishmael's sea shack", true, false);
            player.Message(MessageHud.MessageType.Center, "A lantern on the shore. Someone is watching the sea.");
        }
    }

    /// <summary>
    /// Tests whether a candidate spot can host the shack and, if so, moves it seaward onto a lower
    /// shelf. The spot must be Meadows or Black Forest at a height of 32 to 35, and level within
    /// 1.5 m on a 7 m ring.
    /// </summary>
    internal static bool TrySite(Vector3 candidate, out Vector3 point, out Quaternion rotation)
    {
        point = candidate;
        rotation = Quaternion.identity;
        var wg = WorldGenerator.instance;
        Heightmap.Biome biome = wg.GetBiome(candidate);
        if (biome is not (Heightmap.Biome.Meadows or Heightmap.Biome.BlackForest)) return false;
        float baseHeight = wg.GetHeight(candidate);
        if (baseHeight < 32f || baseHeight > 35f) return false;
        const int footprintSteps = 8;
        for (int i = 0; i < footprintSteps; i++)
        {
            // i * PI / (steps / 2) spreads the samples evenly round the circle, 45 degrees apart
            // for eight steps.
            float angle = i * Mathf.PI / (footprintSteps * 0.5f);
            float height = wg.GetHeight(candidate + new Vector3(Mathf.Sin(angle) * 7f, 0f, Mathf.Cos(angle) * 7f));
            if (Mathf.Abs(height - baseHeight) > 1.5f) return false;
        }
        // Sixteen directions are tried in order, and the first one that passes wins.
        const int directions = 16;
        for (int direction = 0; direction < directions; direction++)
        {
            float angle = direction * Mathf.PI / (directions * 0.5f);
            var toSea = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            // A direction counts as seaward only if the ground 45 m out is at most 28 high.
            if (wg.GetHeight(candidate + toSea * 45f) > 28f) continue;
            // Steps outward at 12, 16, 20, 24 and 28 m, looking for ground between 25 and 29 high
            // whose 6 m ring stays between 20 and 31.
            for (float step = 12f; step <= 28f; step += 4f)
            {
                Vector3 samplePoint = candidate + toSea * step;
                float sampleHeight = wg.GetHeight(samplePoint);
                if (sampleHeight < 25f || sampleHeight > 29f) continue;
                bool flat = true;
                for (int i = 0; i < footprintSteps; i++)
                {
                    float around = i * Mathf.PI / (footprintSteps * 0.5f);
                    float height = wg.GetHeight(samplePoint + new Vector3(Mathf.Sin(around) * 6f, 0f, Mathf.Cos(around) * 6f));
                    flat &= height >= 20f && height <= 31f;
                }
                if (!flat) continue;
                point = samplePoint;
                // The height is set to 32 whatever the sampled ground height.
                point.y = 32f;
                // The shack faces the chosen sea direction; direction 4 gives an angle of PI/2, so
                // it faces +x.
                rotation = Quaternion.LookRotation(toSea);
                return true;
            }
        }
        return false;
    }
    internal void Create(Vector3 point, Quaternion rotation)
    {
        // Writes the site only when none is stored yet, so a second call never moves the shack.
        if (Site(out _, out _)) return;
        // The R format round-trips each float, so Site parses back the same values.
        string value = string.Join(",", new[] { point.x, point.y, point.z, rotation.eulerAngles.y }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
        ZoneSystem.instance.SetGlobalKey("ba_ishmael_site " + value);
        log.LogInfo("[ISHMAEL] One persistent shoreline shack reserved at " + point);
    }
    /// <summary>
    /// Runs one conversation and returns whether it went through. It returns false only for a
    /// missing or dead player, or for a full inventory when the call item must be handed out.
    /// </summary>
    internal static bool Talk(Player? p, bool show = true)
    {
        if (p == null || p.IsDead()) return false;
        if (HuntStory.Instance?.Enabled == true)
        {
            IshmaelShack? local = p.GetHoverObject()?.GetComponentInParent<IshmaelShack>();
            // Prefers the shack under the player's cursor, falling back to the first shack record
            // in the world.
            ZDO? record = local != null ? local.GetComponent<ZNetView>().GetZDO() : Record;
            // Sends harpoon while the local clue is Prophecy and talk otherwise; the method
            // returns true even if no record was found and nothing was sent.
            if (record != null) HuntStory.Instance.Send(
                HuntStory.Instance.Local.Clue == HuntClue.Prophecy ? "harpoon" : "talk", record.m_uid, show);
            return true;
        }
        // A missing stage reads as empty, which falls into the hunt branch.
        string stage = p.m_customData.TryGetValue(QuestKey, out string old) ? old : "";
        if (stage is "victory" or "complete")
        {
            p.m_customData[QuestKey] = "complete";
            if (show) TextViewer.instance.ShowText(TextViewer.Style.Raven,
                "Ishmael — The sea remembers",
                "You came back. Sit. Let me look at you.\n\nFor years I counted the harpoons in his hide. Tonight I shall count the living instead.\n\nThe White Whale is gone. The sea is still the sea. Keep his trophy, sailor. You earned the silence.");
        }
        else
        {
            // A new whalebone call is given only if the player carries none and no MobyRealm is
            // active.
            if (!p.GetInventory().GetAllItems().Any(i => i.m_dropPrefab?.name == "BA_WhiteWhaleCall") && MobyRealm.Active == null)
            {
                var receipt = EquipmentRecord.Create("BA_WhiteWhaleCall");
                if (!p.GetInventory().AddItem(receipt))
                {
                    p.Message(MessageHud.MessageType.Center, "Make room for Ishmael's whalebone call, then speak to him again.");
                    // Fails before the stage is written, so the player can retry after freeing
                    // space.
                    return false;
                }
            }
            p.m_customData[QuestKey] = "hunt";
            if (show) TextViewer.instance.ShowText(TextViewer.Style.Raven,
                "Ishmael — The Last Harpoon",
                "Call me Ishmael. No, don't watch the door. Watch the water.\n\nI saw a white mountain turn beneath our keel. The others called him a beast. I called him the end.\n\nTake my whalebone call aboard a sturdy ship, far out where the Ocean is at least forty metres deep. Sound it. The maelstrom will carry you to his court.\n\nFirst weather his charges. Then survive the storm and his leaps. When he tires, climb the ropes hanging from his hide. Three old wounds. Three good stabs in each. A pike, spear or knife. Finish what we could not.\n\nReturn to me alive. If the sea takes your call, I can make another.");
        }
        // Saves the profile so the new stage in custom data persists.
        Game.instance.SavePlayerProfile(true);
        return true;
    }
    public void Dispose()
    {
        // Unhooks Register so a disposed instance no longer responds to the prefab event.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        if (Instance == this) Instance = null;
    }
}
