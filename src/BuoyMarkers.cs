/*
 * Keeps a per-world list of tracked lobster-pot buoys in the player's custom data and shows each
 * one as a minimap pin. Track and Forget edit the stored list. Refresh matches each record with
 * the loaded world objects, rebinds a record by its token when the object id has changed, and
 * adds, renames or removes pins. On clients, Refresh also asks the server, at most every ten
 * seconds, for the state of each buoy by token; the reply updates ids, positions and a short-lived
 * status cache. Pin names carry a bracketed tag used for matching, and the Harmony patch hides
 * that tag from the shown label.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// A stored buoy: its last seen object id, its map position and a pot token that survives id
    /// changes. Token is empty for entries read from version-1 data.
    /// </summary>
    internal sealed class BuoyRecord
    {
        internal ZDOID Id;
        internal Vector3 Position;
        internal string Token;
    }

    internal static class BuoyMarkers
    {
        /// <summary>
        /// Start of every pin-name tag. Pins are found again by prefix match on the full tag, and
        /// the label patch strips the tag for display.
        /// </summary>
        internal const string Prefix = "[BA Pot ";
        private const string QueryRpc = "BA_BuoyQuery", ReplyRpc = "BA_BuoyReply";
        /// <summary>
        /// Server answers keyed by token, for the current world only. Refresh uses an entry for up
        /// to 20 seconds while the buoy's object is not loaded locally.
        /// </summary>
        private static readonly Dictionary<string, Known> ServerKnown = new();
        private static ZRoutedRpc _rpc;
        /// <summary>
        /// Earliest Time.time at which Sync may send its next query.
        /// </summary>
        private static float _queryAt;
        /// <summary>
        /// World uid the cache belongs to; when it differs from World, UpdateNetwork clears the
        /// cache.
        /// </summary>
        private static long _cacheWorld;

        private sealed class Known
        {
            internal ZDOID Id;
            internal Vector3 Position;
            internal long Ready;
            internal bool Marker;
            internal string Status;
            internal float At;
        }

        private static long World => ZNet.m_world?.m_uid ?? 0L;
        /// <summary>
        /// One custom-data key per world uid, so each world keeps its own list; with no world
        /// loaded the uid part is 0.
        /// </summary>
        private static string Key => "BetterAngling.Buoys.v1." + (ZNet.m_world?.m_uid ?? 0L);

        /// <summary>
        /// Tracking is allowed only when the stored list decodes and has room below the 256-entry
        /// cap.
        /// </summary>
        internal static bool CanTrack(Player player) =>
            player != null && Read(player, out List<BuoyRecord> r) && r.Count < 256;

        /// <summary>
        /// Returns true with an empty list when nothing is stored, and false when the stored text
        /// is oversized or malformed. Each caller in this class returns early on false rather than
        /// overwriting the data.
        /// </summary>
        internal static bool Read(Player player, out List<BuoyRecord> records)
        {
            records = new List<BuoyRecord>();
            if (!player.m_customData.TryGetValue(Key, out string text)) return true;
            try
            {
                if (text.Length > 262144) return false;
                ZPackage package = new ZPackage(Convert.FromBase64String(text));
                int version = package.ReadInt();
                // Version 1 entries have no token string; version 2 adds one after the position.
                if (version is < 1 or > 2) return false;
                int count = package.ReadInt();
                if (count is < 0 or > 256) return false;
                HashSet<ZDOID> ids = new();
                for (int i = 0; i < count; i++)
                {
                    BuoyRecord record = new()
                    {
                        Id = new ZDOID(package.ReadLong(), package.ReadUInt()),
                        Position = package.ReadVector3()
                    };
                    record.Token = version >= 2 ? package.ReadString() : "";
                    // A None id or a repeated id rejects the whole list rather than dropping that
                    // one entry.
                    if (record.Id == ZDOID.None || !ids.Add(record.Id)) return false;
                    records.Add(record);
                }
                // Trailing bytes after the last entry also count as corruption.
                return package.GetPos() == package.Size();
            }
            catch
            {
                // On failure the list is emptied, so a partial list is never handed back.
                records.Clear();
                return false;
            }
        }

        /// <summary>
        /// Always writes version 2, so reading a version-1 list and saving it upgrades the format.
        /// Each entry is written as user id, id, position, token.
        /// </summary>
        private static void Save(Player player, List<BuoyRecord> records)
        {
            ZPackage package = new();
            package.Write(2);
            package.Write(records.Count);
            foreach (BuoyRecord record in records) { package.Write(record.Id.UserID); package.Write(record.Id.ID); package.Write(record.Position); package.Write(record.Token ?? ""); }
            player.m_customData[Key] = Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// A pot already listed by id, or by a non-empty matching token, is not added twice; once
        /// 256 entries exist the call does nothing.
        /// </summary>
        internal static void Track(Player player, LobsterPot pot)
        {
            if (player == null || pot?.Data == null || !Read(player, out List<BuoyRecord> records)) return;
            string token = pot.Data.GetString("BA_pot_token", "");
            if (records.Any(r => r.Id == pot.Data.m_uid || (!string.IsNullOrEmpty(token) && r.Token == token)) || records.Count >= 256) return;
            records.Add(new BuoyRecord { Id = pot.Data.m_uid, Position = pot.transform.position, Token = token });
            Save(player, records);
        }

        /// <summary>
        /// Removes every record with this id, plus any pin whose name starts with one of their
        /// tags, so the pin disappears without waiting for Refresh.
        /// </summary>
        internal static void Forget(Player player, ZDOID id)
        {
            if (player == null || !Read(player, out List<BuoyRecord> records)) return;
            BuoyRecord[] removed = records.Where(r => r.Id == id).ToArray();
            records.RemoveAll(r => r.Id == id);
            Save(player, records);
            if (Minimap.instance != null)
                foreach (var pin in Minimap.instance.m_pins.Where(p => p.m_name != null && removed.Any(r => p.m_name.StartsWith(Tag(r), StringComparison.Ordinal))).ToArray())
                    Minimap.instance.RemovePin(pin);
        }

        /// <summary>
        /// Example: user id 255 and id 7 give "[BA Pot FF:7]".
        /// </summary>
        internal static string Tag(ZDOID id) => Prefix + id.UserID.ToString("X") + ":" + id.ID + "]";
        /// <summary>
        /// A token-based tag stays the same when the pot's object id changes, so its pin can still
        /// be matched after rebinding.
        /// </summary>
        internal static string Tag(BuoyRecord record) => string.IsNullOrEmpty(record.Token) ? Tag(record.Id) : Prefix + record.Token + "]";
        /// <summary>
        /// Strips everything up to the first "] " that falls after the prefix, so "[BA Pot FF:7]
        /// Lobster pot — Ready to haul" becomes "Lobster pot — Ready to haul". A name with no such
        /// "] " is returned unchanged.
        /// </summary>
        internal static string DisplayName(string name)
        {
            if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal)) return name;
            int end = name.IndexOf("] ", StringComparison.Ordinal);
            return end > Prefix.Length ? name.Substring(end + 2) : name;
        }
        internal static string Status(ZDO data)
        {
            if (data == null) return "Unloaded / last known position";
            if (data.GetBool("BA_pot_redeemed")) return "Recovered";
            if (data.GetBool("BA_buoy_sunken") || data.GetBool("BA_buoy_marker")) return LobsterPot.BuoyStatus(data);
            // Remaining soak time in whole seconds, clamped at 0; a ready time 30 seconds after
            // now gives "Soaking 30s". A missing ready time defaults to long.MaxValue, so such a
            // pot reads as still soaking.
            long seconds = Math.Max(0, (data.GetLong("BA_pot_ready", long.MaxValue) - ZNet.instance.GetTime().Ticks) / TimeSpan.TicksPerSecond);
            return seconds > 0 ? "Soaking " + seconds + "s" : "Ready to haul";
        }

        /// <summary>
        /// Loops over a copy of the list because finished records are removed during the loop.
        /// Saves only if an id, token or the list itself changed.
        /// </summary>
        internal static void Refresh(Player player)
        {
            if (player == null || Minimap.instance == null || ZDOMan.instance == null || !Read(player, out List<BuoyRecord> records)) return;
            // May send a server query; its reply arrives later and calls Refresh again.
            Sync(records);
            bool changed = false;
            foreach (BuoyRecord record in records.ToArray())
            {
                ZDO data = ZDOMan.instance.GetZDO(record.Id);
                string oldTag = Tag(record);
                // When a token's object is missing, or now carries a different token, all known
                // objects of the buoy prefab are scanned for that token; a hit rebinds the record
                // to the new id.
                if (!string.IsNullOrEmpty(record.Token) && (data == null || data.GetString("BA_pot_token", "") != record.Token))
                {
                    data = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z =>
                        z.GetPrefab() == "BetterAngling_LobsterPotBuoy".GetStableHashCode()
                        && z.GetString("BA_pot_token", "") == record.Token);
                    if (data != null)
                    {
                        record.Id = data.m_uid;
                        changed = true;
                    }
                }
                else if (data != null && string.IsNullOrEmpty(record.Token))
                {
                    // Records without a token pick one up from the live object once it is loaded.
                    record.Token = data.GetString("BA_pot_token", "");
                    changed |= !string.IsNullOrEmpty(record.Token);
                }
                // A missing object ends tracking only on the server. A client keeps the record,
                // since its object may simply not be loaded there.
                bool done = data?.GetBool("BA_pot_redeemed") == true
                    || (data == null && ZNet.instance.IsServer());
                // Matches pins by both the tag from before this pass and the current one, so a pin
                // created under the id tag is still found after a token is adopted.
                Minimap.PinData[] pins = Minimap.instance.m_pins.Where(p => p.m_name != null
                    && (p.m_name.StartsWith(oldTag, StringComparison.Ordinal) || p.m_name.StartsWith(Tag(record), StringComparison.Ordinal))).ToArray();
                if (done)
                {
                    foreach (Minimap.PinData pin in pins) Minimap.instance.RemovePin(pin);
                    records.Remove(record);
                    changed = true;
                    continue;
                }
                string status = Status(data);
                bool marker = data?.GetBool("BA_buoy_marker") == true;
                // For an unloaded buoy, a cached server answer for this world that is under 20
                // seconds old supplies the status and marker flag.
                if (data == null && _cacheWorld == World && !string.IsNullOrEmpty(record.Token)
                    && ServerKnown.TryGetValue(record.Token, out Known cached) && Time.time - cached.At < 20f)
                {
                    status = cached.Status;
                    marker = cached.Marker;
                }
                string label = Tag(record) + (marker ? " Sea marker — " : " Lobster pot — ") + status;
                // Keeps one pin per record: the first match stays and any duplicates are removed.
                Minimap.PinData pin2 = pins.FirstOrDefault();
                foreach (Minimap.PinData extra in pins.Skip(1)) Minimap.instance.RemovePin(extra);
                if (pin2 == null) pin2 = Minimap.instance.AddPin(record.Position, Minimap.PinType.Icon3, label, true, false);
                // Renaming destroys the name marker and flags the map for an update, so the label
                // is rebuilt with the new text.
                if (pin2.m_name != label) { pin2.m_name = label; pin2.m_NamePinData?.DestroyMapMarker(); Minimap.instance.m_pinUpdateRequired = true; }
                pin2.m_pos = record.Position;
            }
            if (changed) Save(player, records);
        }

        /// <summary>
        /// Registers the query and reply handlers once per routed-RPC instance, dropping the old
        /// registration first. It also resets the cache whenever the world uid changes.
        /// </summary>
        internal static void UpdateNetwork()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            if (!ReferenceEquals(_rpc, ZRoutedRpc.instance))
            {
                Dispose();
                _rpc = ZRoutedRpc.instance;
                _rpc.Register<ZPackage>(QueryRpc, OnQuery);
                _rpc.Register<ZPackage>(ReplyRpc, OnReply);
            }
            if (_cacheWorld != World)
            {
                ServerKnown.Clear();
                _cacheWorld = World;
                _queryAt = 0f;
            }
        }

        private static void Sync(List<BuoyRecord> records)
        {
            UpdateNetwork();
            // Only clients query, at most once per ten seconds, and only when something is
            // tracked.
            if (_rpc == null || ZNet.instance.IsServer() || Time.time < _queryAt || records.Count == 0) return;
            _queryAt = Time.time + 10f;
            ZPackage package = new();
            package.Write(World);
            // Records without a token cannot be asked about; repeated tokens are sent once.
            string[] tokens = records.Where(r => !string.IsNullOrEmpty(r.Token)).Select(r => r.Token).Distinct().ToArray();
            package.Write(tokens.Length);
            foreach (string token in tokens) package.Write(token);
            _rpc.InvokeRoutedRPC(QueryRpc, package);
        }

        /// <summary>
        /// Runs on the server. It rejects packets over 16 KB, for another world, with more than 256
        /// tokens, with a token that is not exactly 32 characters, with repeats, or with trailing
        /// bytes. Otherwise it replies to the sender alone.
        /// </summary>
        private static void OnQuery(long sender, ZPackage packet)
        {
            if (!ZNet.instance.IsServer() || packet.Size() > 16384) return;
            try
            {
                if (packet.ReadLong() != World) return;
                int count = packet.ReadInt();
                if (count is < 0 or > 256) return;
                HashSet<string> tokens = new();
                for (int i = 0; i < count; i++)
                {
                    string token = packet.ReadString();
                    if (token.Length != 32 || !tokens.Add(token)) return;
                }
                if (packet.GetPos() != packet.Size()) return;
                _rpc.InvokeRoutedRPC(sender, ReplyRpc, BuildServerSnapshot(tokens));
            }
            catch (Exception error) { Plugin.Instance?.WarnOnce("buoy status request", error); }
        }

        /// <summary>
        /// Writes each requested token and a flag. When an unredeemed buoy with that token exists,
        /// the flag is followed by its id, position, ready time, marker flag and status text. A
        /// token with no such buoy gets a false flag; when several buoys match, the first found is
        /// used.
        /// </summary>
        internal static ZPackage BuildServerSnapshot(IEnumerable<string> tokens)
        {
            var objects = ZDOMan.instance.m_objectsByID.Values.Where(z =>
                z.GetPrefab() == "BetterAngling_LobsterPotBuoy".GetStableHashCode()
                && !z.GetBool("BA_pot_redeemed")).ToLookup(z => z.GetString("BA_pot_token", ""));
            string[] requested = tokens.ToArray();
            ZPackage packet = new();
            packet.Write(World);
            packet.Write(requested.Length);
            foreach (string token in requested)
            {
                packet.Write(token);
                // Indexing a lookup with an absent key yields an empty sequence, so data is null
                // in that case.
                ZDO data = objects[token].FirstOrDefault();
                packet.Write(data != null);
                if (data == null) continue;
                packet.Write(data.m_uid);
                packet.Write(data.GetPosition());
                packet.Write(data.GetLong("BA_pot_ready"));
                packet.Write(data.GetBool("BA_buoy_marker"));
                packet.Write(Status(data));
            }
            return packet;
        }

        /// <summary>
        /// Accepts replies only from the server peer and only while a local player exists, then
        /// redraws the pins if the snapshot was applied.
        /// </summary>
        private static void OnReply(long sender, ZPackage packet)
        {
            if (sender != _rpc.GetServerPeerID() || Player.m_localPlayer == null) return;
            if (ApplyServerSnapshot(Player.m_localPlayer, packet)) Refresh(Player.m_localPlayer);
        }
        internal static bool ApplyServerSnapshot(Player player, ZPackage packet)
        {
            // The whole packet is parsed into a separate dictionary first, so a malformed reply
            // changes nothing.
            if (packet.Size() > 65536 || !Read(player, out List<BuoyRecord> records)) return false;
            Dictionary<string, Known> snapshot = new();
            try
            {
                packet.SetPos(0);
                if (packet.ReadLong() != World) return false;
                int count = packet.ReadInt();
                if (count is < 0 or > 256) return false;
                for (int i = 0; i < count; i++)
                {
                    string token = packet.ReadString();
                    if (token.Length != 32 || snapshot.ContainsKey(token)) return false;
                    // A false flag stores null, meaning the server reports no unredeemed buoy for
                    // that token.
                    snapshot.Add(token, packet.ReadBool() ? new Known
                    {
                        Id = packet.ReadZDOID(), Position = packet.ReadVector3(),
                        Ready = packet.ReadLong(), Marker = packet.ReadBool(),
                        Status = packet.ReadString(), At = Time.time
                    } : null);
                }
                if (packet.GetPos() != packet.Size()) return false;
            }
            catch { return false; }
            // Marks the cache as belonging to this world, so Refresh will use it.
            _cacheWorld = World;
            foreach (BuoyRecord record in records.ToArray())
            {
                // Records without a token, or whose token is absent from the reply, are left
                // unchanged.
                if (!snapshot.TryGetValue(record.Token ?? "", out Known known)) continue;
                if (known == null)
                {
                    // Forget saves and removes pins using its own freshly read list. Removing the
                    // record from this list as well keeps the final Save from writing it back.
                    Forget(player, record.Id); records.Remove(record); ServerKnown.Remove(record.Token);
                    continue;
                }
                // Adopts the server's id and position, so the pin moves to the buoy's current
                // place even while it is not loaded here.
                record.Id = known.Id; record.Position = known.Position; ServerKnown[record.Token] = known;
            }
            Save(player, records); return true;
        }

        /// <summary>
        /// Unregisters both handlers by removing their hashed names from the routed-RPC table, then
        /// resets the throttle and the cache.
        /// </summary>
        internal static void Dispose()
        {
            if (_rpc != null)
            {
                _rpc.m_functions.Remove(QueryRpc.GetStableHashCode());
                _rpc.m_functions.Remove(ReplyRpc.GetStableHashCode());
            }
            _rpc = null; _queryAt = 0f; ServerKnown.Clear();
        }
    }

    /// <summary>
    /// Runs after the game sets a pin's label text. For pins whose stored name starts with the buoy
    /// prefix, the shown text becomes the localized name without its tag, while m_name keeps the
    /// tag for matching.
    /// </summary>
    [HarmonyPatch(typeof(Minimap.PinNameData), "SetTextAndGameObject")]
    internal static class BuoyPinLabelPatch
    {
        private static void Postfix(Minimap.PinNameData __instance)
        {
            string backing = __instance.ParentPin.m_name;
            if (__instance.PinNameText != null && backing != null && backing.StartsWith(BuoyMarkers.Prefix, StringComparison.Ordinal))
                __instance.PinNameText.text = Localization.instance.Localize(BuoyMarkers.DisplayName(backing));
        }
    }
}
