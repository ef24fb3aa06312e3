/*
 * Keeps a catch journal for each player as a Base64 string in the player's custom data. Every
 * change reads the whole journal into a JournalState, edits it, and writes it back in full. Two
 * Harmony patches feed it. When a fishing float lands a fish for the local player, a snapshot of
 * the fish is queued by network id for 30 seconds. When that player then picks the object up, the
 * queued or still-hooked fish is recorded under a "rod:" token. Stored tokens stop the same event
 * from being counted twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace BetterAngling
{
    internal static class CatchJournal
    {
        /// <summary>
        /// Read and Record both look up this key, so journals saved under another key are not
        /// found.
        /// </summary>
        internal const string Key = "BetterAngling.Journal.v1";
        /// <summary>
        /// Returns an empty state when nothing is stored. When any check fails, it returns the
        /// partly filled state with Error set and leaves the stored string unchanged.
        /// </summary>
        internal static JournalState Read(Player player)
        {
            JournalState state = new JournalState();
            if (!player.m_customData.TryGetValue(Key, out string raw)) return state;
            try
            {
                // Caps the Base64 text at 2 MiB characters before it is decoded.
                if (raw.Length > 2 * 1024 * 1024) throw new Exception("Journal data too large");
                ZPackage package = new ZPackage(Convert.FromBase64String(raw));
                if (package.ReadInt() != 1111575089) throw new Exception("Unsupported journal format");
                int version = package.ReadInt();
                if (version < 1 || version > 2) throw new Exception("Unsupported journal version");
                int count = package.ReadInt();
                if (count < 0 || count > 128) throw new Exception("Invalid journal species count");
                for (int i = 0; i < count; i++)
                {
                    JournalEntry entry = new JournalEntry { Species = package.ReadString(), Name = package.ReadString(), Biome = package.ReadString(), Count = package.ReadInt(), BestLevel = package.ReadInt(), BestWeight = package.ReadSingle(), Position = package.ReadVector3() };
                    entry.World = version >= 2 ? package.ReadString() : "Unknown world";
                    if (entry.Count < 1 || entry.BestLevel < 1 || entry.BestLevel > 5 || float.IsNaN(entry.BestWeight) || entry.BestWeight < 0f) throw new Exception("Invalid journal record");
                    int methods = package.ReadInt();
                    // A record with no methods is rejected, so every valid entry holds at least
                    // one method.
                    if (methods < 1 || methods > 8) throw new Exception("Invalid journal methods");
                    for (int m = 0; m < methods; m++) if (!entry.Methods.Add(package.ReadString())) throw new Exception("Duplicate journal method");
                    // Dictionary.Add throws on a repeated species, and the catch below treats that
                    // as a failure.
                    state.Entries.Add(entry.Species, entry);
                }
                int events = package.ReadInt();
                if (events < 0 || events > 32768) throw new Exception("Invalid journal event count");
                for (int i = 0; i < events; i++) if (!state.Tokens.Add(package.ReadString())) throw new Exception("Duplicate journal event");
                // Every byte must be consumed, so trailing data counts as corruption.
                if (package.GetPos() != package.Size()) throw new Exception("Unexpected journal data");
            }
            catch (Exception error) { state.Error = error.Message + ". Original journal preserved; updates locked."; }
            return state;
        }
        /// <summary>
        /// Always writes version 2. Species, methods and tokens are sorted, so the same state
        /// always encodes to the same string.
        /// </summary>
        internal static string Encode(JournalState state)
        {
            ZPackage package = new ZPackage();
            package.Write(1111575089); package.Write(2); package.Write(state.Entries.Count);
            foreach (JournalEntry entry in state.Entries.Values.OrderBy(e => e.Species))
            {
                package.Write(entry.Species); package.Write(entry.Name); package.Write(entry.Biome); package.Write(entry.Count); package.Write(entry.BestLevel); package.Write(entry.BestWeight); package.Write(entry.Position); package.Write(entry.World ?? "Unknown world"); package.Write(entry.Methods.Count);
                foreach (string method in entry.Methods.OrderBy(m => m)) package.Write(method);
            }
            package.Write(state.Tokens.Count); foreach (string token in state.Tokens.OrderBy(t => t)) package.Write(token); return Convert.ToBase64String(package.GetArray());
        }
        /// <summary>
        /// Returns false without saving if the caller is not the local player, the token is empty
        /// or already stored, or count is below 1. For example, 3 herring at 0.5 each added to an
        /// entry with Count 4 and BestWeight 0.8 give Count 7 and BestWeight 0.8. Position, biome
        /// and world are overwritten by the latest catch. An overflow in checked throws and is not
        /// caught here.
        /// </summary>
        internal static bool Record(Player player, string species, string name, int level, float weight, int count, string method, string token, Vector3 position)
        {
            if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(token) || count < 1) return false;
            JournalState state = Read(player);
            if (!state.Readable || state.Tokens.Count >= 32768 || !state.Tokens.Add(token)) return false;
            if (!state.Entries.TryGetValue(species, out JournalEntry entry))
            {
                if (state.Entries.Count >= 128) return false;
                entry = new JournalEntry { Species = species, Name = name }; state.Entries.Add(species, entry);
            }
            entry.Count = checked(entry.Count + count); entry.BestLevel = Math.Max(entry.BestLevel, RigRules.Level(level)); entry.BestWeight = Math.Max(entry.BestWeight, Math.Max(0f, weight)); entry.Position = position; entry.Biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position).ToString() : "Unknown waters"; entry.World = ZNet.m_world?.m_name ?? "Unknown world"; entry.Methods.Add(method);
            player.m_customData[Key] = Encode(state); return true;
        }
        /// <summary>
        /// Weight is recorded per fish. A stack of 4 weighing 2.0 records 0.5. Math.Max keeps a
        /// stack of 0 from dividing by zero.
        /// </summary>
        internal static void Fish(Player player, ItemDrop.ItemData fish, string method, string token, Vector3 position)
        {
            if (fish?.m_dropPrefab == null) return;
            Record(player, fish.m_dropPrefab.name, Localization.instance.Localize(fish.m_shared.m_name), fish.m_quality, fish.GetWeight(-1) / Math.Max(1, fish.m_stack), fish.m_stack, method, token, position);
        }
        /// <summary>
        /// Named special species get fixed text, and the white whale's text changes when the hunt
        /// story is enabled. Other species found in the food catalog get their biome, the bait with
        /// the highest chance and the depth range from the Fish prefab.
        /// </summary>
        internal static string Hint(string species)
        {
            if (species == "BA_BorealShark") return "Fit a heavy sea rod to a harpoon holder. Use herring chum in deep northern or far offshore waters.";
            if (species == "BA_OceanSwordfish") return "Fish a whole silver herring on the heavy sea rod in deep northern or far offshore waters.";
            if (species == "BA_SilverHerring") return "Look for silver schools in open water. Take them with a rod or pass the trawl through the shoal.";
            if (species == "BA_Lobster") return "Pot + raw fish bait; Ocean, 15-80m deep.";
            if (species == "BetterAngling_GiantSquid") return "Deep Ocean, at least 25m. Squid can attack nearby boats; keep sea room.";
            if (species == "BetterAngling_GiantWhale") return "Deep Ocean, at least 30m. Whales hunt squid. Provoking one can bring rams, tail strikes and a fifth-attack breach; swimmers are vulnerable too.";
            if (species == "BetterAngling_MobyDick" && (HuntStory.Instance?.Enabled ?? false)) return "A white spout on the horizon. Ishmael knows the tale better than any sailor living.";
            if (species == "BetterAngling_MobyDick") return "White Whale call: rare scrimshaw + whale teeth + squid ink + silver, forge 3. Call from a boat over 40m Ocean water; turn across the telegraphed charge.";
            FoodDefinition food = FoodCatalog.All.FirstOrDefault(f => f.Fish == species);
            if (food == null) return "Observe this creature in its natural waters; see the expedition guide.";
            Fish expert = ObjectDB.instance?.GetItemPrefab(species)?.GetComponent<Fish>();
            string bait = expert?.m_baits.Where(b => b.m_bait != null && b.m_chance > 0).OrderByDescending(b => b.m_chance).FirstOrDefault()?.m_bait.m_itemData.m_shared.m_name;
            string depth = expert != null ? "; swims " + expert.m_minDepth.ToString("0.#") + "-" + expert.m_maxDepth.ToString("0.#") + "m below the surface where water is deep enough" : "";
            return food.Biome + " waters" + (bait != null ? "; preferred bait: " + Localization.instance.Localize(bait) : "") + depth + ".";
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))] internal static class JournalRodPatch
    {
        /// <summary>
        /// Maps a fish's network id to an expiry time and its event.
        /// </summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<float, Event>> Pending = new Dictionary<ZDOID, KeyValuePair<float, Event>>();
        internal sealed class Event { internal ItemDrop.ItemData Item; internal string Token; internal Vector3 Position; }
        /// <summary>
        /// Expired entries are pruned on each call, so the map only holds recent catches. The token
        /// comes from the network id, so the queued path and the hooked path produce the same token
        /// and the journal keeps it once.
        /// </summary>
        internal static void AwaitPickup(Fish fish, Character owner)
        {
            if (owner != Player.m_localPlayer || fish == null || fish.m_itemDrop == null || fish.m_itemDrop.m_itemData.m_pickedUp || fish.m_nview == null || !fish.m_nview.IsValid()) return;
            foreach (ZDOID o in Pending.Where(p => p.Value.Key < Time.time).Select(p => p.Key).ToArray()) Pending.Remove(o);
            ZDOID id = fish.m_nview.GetZDO().m_uid; Pending[id] = new KeyValuePair<float, Event>(Time.time + 30f, new Event { Item = fish.m_itemDrop.m_itemData.Clone(), Token = "rod:" + id.ToString(), Position = fish.transform.position });
        }
        /// <summary>
        /// Sets __state for Postfix. A queued, unexpired event is used first. Otherwise the fish is
        /// only logged if it is still hooked.
        /// </summary>
        private static void Prefix(Humanoid __instance, GameObject go, out Event __state)
        {
            __state = null; if (__instance != Player.m_localPlayer || go == null) return;
            Fish fish = go.GetComponent<Fish>(); ItemDrop drop = go.GetComponent<ItemDrop>(); ZNetView nview = go.GetComponent<ZNetView>(); if (drop == null || drop.m_itemData.m_pickedUp || nview == null || !nview.IsValid()) return;
            if (Pending.TryGetValue(nview.GetZDO().m_uid, out KeyValuePair<float, Event> queued) && queued.Key >= Time.time) { __state = queued.Value; return; }
            if (fish == null || !fish.IsHooked()) return; ZDOID id = nview.GetZDO().m_uid; __state = new Event { Item = drop.m_itemData.Clone(), Token = "rod:" + id.ToString(), Position = go.transform.position };
        }
        /// <summary>
        /// Records only when Pickup returned true. Pending entries stay until they expire, and a
        /// repeat pickup is rejected by its token.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result, Event __state) { if (__result && __state != null) CatchJournal.Fish(__instance as Player, __state.Item, "Rod", __state.Token, __state.Position); }
    }
    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))] internal static class JournalLandingPatch
    {
        /// <summary>
        /// Runs before FishingFloat.Catch, while the fish is still hooked to the float and not yet
        /// picked up.
        /// </summary>
        private static void Prefix(Fish fish, Character owner) { JournalRodPatch.AwaitPickup(fish, owner); }
    }
}
