/*
 * Handles server-side wild spawning of squid and whales. Admin-only settings set the spawn chances
 * and star levels. Each spawn attempt checks the server role, habitat, population caps and a
 * probability roll, then places the prefab below the water surface. Both species use one
 * SquidEcology model that combines flat distance from the starting stones, night and an
 * eight-direction open-water score; the whale path uses fixed multipliers where the squid path
 * reads its own settings. A shared encounter pairs an existing whale or squid with a spawned
 * partner, gated by a world cooldown stored on the ledger ZDO, and then sets the whale on the
 * squid.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    internal sealed partial class MarineEncounters
    {
        /// <summary>
        /// Bound in ConfigureSquid. Each entry is clamped by its acceptable range and only admins
        /// may change it.
        /// </summary>
        internal ConfigEntry<float> SquidSpawnBase, SquidSpawnMaximum, SquidNightMultiplier, SquidFarMultiplier, SquidOpenMultiplier, SquidFarDistance, SquidOneStar, SquidTwoStar;
        internal ConfigEntry<bool> WhaleDuels;
        /// <summary>
        /// Bound in ConfigureWhales under the Giant sperm whales section.
        /// </summary>
        internal ConfigEntry<float> WhaleDamage, WhaleSpawnBase, WhaleSpawnCap, WhaleOneStar, WhaleTwoStar, WhaleDuelChance;

        private void ConfigureSquid(ConfigFile config)
        {
            SquidSpawnBase = SquidSetting(config, "Base spawn chance", 0.12f, 0f, 1f, "Chance per eligible squid check before ocean conditions. A server checks wildlife every 90 seconds and selects squid 45% of the time.");
            SquidSpawnMaximum = SquidSetting(config, "Maximum spawn chance", 0.50f, 0f, 1f, "Caps the adjusted chance per eligible squid check. Existing global population cap still applies.");
            SquidNightMultiplier = SquidSetting(config, "Night multiplier", 1.6f, 1f, 4f, "Encounter multiplier at night.");
            SquidFarMultiplier = SquidSetting(config, "Far ocean multiplier", 2.0f, 0.5f, 4f, "Encounter multiplier at the configured distance from the starting stones. Near the start it is 0.5.");
            SquidFarDistance = SquidSetting(config, "Far ocean distance", 6000f, 500f, 10000f, "Metres from the starting stones at which distance reaches maximum influence.");
            SquidOpenMultiplier = SquidSetting(config, "Open ocean multiplier", 1.5f, 0.5f, 4f, "Encounter multiplier with clear deep Ocean in all sampled directions. Enclosed water starts at 0.5.");
            SquidOneStar = SquidSetting(config, "Maximum one star chance", 0.28f, 0f, 0.6f, "One-star probability at highest risk; one quarter of this near the calmest waters. Separate from two-star chance.");
            SquidTwoStar = SquidSetting(config, "Maximum two star chance", 0.10f, 0f, 0.4f, "Two-star probability at highest risk; one quarter of this near the calmest waters. No natural levels above two stars.");
        }

        /// <summary>
        /// Binds one float under the Colossal squid section. The AcceptableValueRange limits what
        /// can be stored; for example, Night multiplier accepts only 1 to 4.
        /// </summary>
        private static ConfigEntry<float> SquidSetting(ConfigFile config, string name, float value, float minimum, float maximum, string description)
        {
            return config.Bind("Colossal squid", name, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(minimum, maximum), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Scores how open the water around a point is, from 0 to 1. Eight rays at 45 degree steps
        /// each probe up to six points 100 m apart and stop at the first point that fails the squid
        /// habitat test; every passing point adds one to a total out of 48. Example: four rays
        /// clear to 600 m and four blocked at 100 m give 24/48 = 0.5. A centre that is not squid
        /// habitat scores 0 outright.
        /// </summary>
        internal static float OpenOceanScore(Vector3 point)
        {
            if (!EstimatedOceanHabitat(MarineKind.Squid, point)) return 0f;
            int clear = 0;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (int step = 1; step <= 6; step++)
                {
                    // Breaking here means water beyond a shoal or island is not counted, so open
                    // water must be unbroken along each ray.
                    if (!EstimatedOceanHabitat(MarineKind.Squid, point + direction * (step * 100))) break;
                    clear++;
                }
            }
            return clear / 48f;
        }

        /// <summary>
        /// A cheaper habitat estimate. Depth is the zone's flat water level (30 when no ZoneSystem
        /// exists) minus terrain height, so waves are ignored, unlike ValidHabitat, which samples
        /// the live water surface. Returns false before the world generator exists.
        /// </summary>
        internal static bool EstimatedOceanHabitat(MarineKind kind, Vector3 point)
        {
            var world = WorldGenerator.instance;
            if (world == null) return false;
            float water = ZoneSystem.instance?.m_waterLevel ?? 30f;
            return MarineRules.Habitat(kind, world.GetBiome(point) == Heightmap.Biome.Ocean, water - world.GetHeight(point));
        }

        /// <summary>
        /// Computes the chance for one squid check and hands back risk, so the same conditions can
        /// also pick the star level. Distance is measured flat from the StartTemple icon (the world
        /// origin if there is no ZoneSystem) and scaled against the Far ocean distance setting.
        /// </summary>
        internal float SquidSpawnProbability(Vector3 point, bool night, out float risk)
        {
            Vector3 start = Vector3.zero;
            if (ZoneSystem.instance != null) ZoneSystem.instance.GetLocationIcon("StartTemple", out start);
            Vector3 offset = point - start;
            // The height difference is dropped so only horizontal distance counts.
            offset.y = 0f;
            float distance = SquidEcology.DistanceFactor(offset.magnitude, SquidFarDistance.Value);
            float open = OpenOceanScore(point);
            risk = SquidEcology.Risk(distance, night, open);
            return SquidEcology.SpawnChance(distance, night, open, SquidSpawnBase.Value, SquidSpawnMaximum.Value,
                SquidNightMultiplier.Value, SquidFarMultiplier.Value, SquidOpenMultiplier.Value);
        }

        /// <summary>
        /// Maps a uniform roll to a level using the one- and two-star settings; SquidEcology
        /// applies the risk scaling.
        /// </summary>
        internal int RollSquidLevel(float roll, float risk)
        {
            return SquidEcology.RollLevel(roll, risk, SquidOneStar.Value, SquidTwoStar.Value);
        }

        /// <summary>
        /// Server only, and returns null on any refusal. Refuses when four squid or whale ZDOs
        /// already exist worldwide, or when two squid are within 250 m of the point. Otherwise it
        /// spawns only if chanceRoll falls below the computed chance, so a chanceRoll of 0 spawns
        /// whenever the chance is above zero.
        /// </summary>
        internal MarineCreature TrySpawnSquid(Vector3 point, bool night, float chanceRoll, float starRoll)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !WildlifeEnabled.Value || !ValidHabitat(MarineKind.Squid, point)) return null;
            // Counting ZDOs rather than loaded objects includes creatures in unloaded areas, which
            // makes the cap world-wide; Moby is not counted.
            var marine = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == Squid.GetStableHashCode() || z.GetPrefab() == Whale.GetStableHashCode()).ToArray();
            if (marine.Length >= 4 || marine.Count(z => z.GetPrefab() == Squid.GetStableHashCode() && Vector3.Distance(z.GetPosition(), point) < 250f) >= 2) return null;
            float risk;
            float chance = SquidSpawnProbability(point, night, out risk);
            if (chanceRoll >= chance) return null;
            WaterVolume volume = null;
            // Places the squid 3 m below the water surface sampled at that point, waves included.
            point.y = Floating.GetWaterLevel(point, ref volume) - 3f;
            var squid = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Squid), point, Quaternion.Euler(0f, UnityEngine.Random.Range(0,360), 0f)).GetComponent<MarineCreature>();
            InitializeSquidLevel(squid.Character, RollSquidLevel(starRoll, risk));
            return squid;
        }

        /// <summary>
        /// Used for both species. The level is set before health, so the refill reads the maximum
        /// health after the level change.
        /// </summary>
        internal static void InitializeSquidLevel(Character character, int level)
        {
            character.SetLevel(SquidEcology.Level(level));
            character.SetHealth(character.GetMaxHealth());
        }

        private void ConfigureWhales(ConfigFile config)
        {
            // A plain toggle with no range, admin-only like the rest.
            WhaleDuels = config.Bind("Giant sperm whales", "Fight squid", true, new ConfigDescription("Ordinary whales hunt nearby squid; squid retaliate. Other factions are unchanged.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WhaleDamage = WhaleSetting(config, "Damage multiplier", 1f, 0.25f, 3f, "Scale head65, tail45 and bite35 base hull damage; creature damage is1.7 times hull damage, then native star multipliers apply.");
            WhaleSpawnBase = WhaleSetting(config, "Base spawn chance", 0.09f, 0f, 1f, "Chance per eligible whale check (wildlife checks every90 seconds; whales selected55 percent), adjusted for distance, night and open ocean.");
            WhaleSpawnCap = WhaleSetting(config, "Maximum spawn chance", 0.30f, 0f, 1f, "Maximum whale chance per eligible check; global wildlife4 and local whale1 caps also apply.");
            WhaleOneStar = WhaleSetting(config, "Maximum one star chance", 0.24f, 0f, 0.6f, "One-star chance at highest ocean risk; lower near spawn and in enclosed water.");
            WhaleTwoStar = WhaleSetting(config, "Maximum two star chance", 0.08f, 0f, 0.4f, "Two-star chance at highest ocean risk. White remains reserved for Moby.");
            WhaleDuelChance = WhaleSetting(config, "Shared encounter chance", 0.04f, 0f, 0.2f, "Rare chance per eligible wildlife check to pair an existing solitary whale/squid with the other species. Requires broad deep Ocean, local/global caps, and a20-minute world cooldown.");
        }

        /// <summary>
        /// Same pattern as SquidSetting, under the whale section.
        /// </summary>
        private static ConfigEntry<float> WhaleSetting(ConfigFile config, string name, float value, float min, float max, string description)
        {
            return config.Bind("Giant sperm whales", name, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// The whale twin of SquidSpawnProbability with fixed values: far distance 6000 m, night
        /// 1.3, far 1.7, open 1.5. Only the base chance and the cap come from settings.
        /// </summary>
        internal float WhaleSpawnProbability(Vector3 point, bool night, out float risk)
        {
            Vector3 start = Vector3.zero; ZoneSystem.instance?.GetLocationIcon("StartTemple", out start);
            Vector3 offset = point - start; offset.y = 0f;
            float distance = SquidEcology.DistanceFactor(offset.magnitude, 6000f);
            float open = OpenOceanScore(point);
            risk = SquidEcology.Risk(distance, night, open);
            return SquidEcology.SpawnChance(distance, night, open, WhaleSpawnBase.Value, WhaleSpawnCap.Value, 1.3f, 1.7f, 1.5f);
        }

        /// <summary>
        /// Works like TrySpawnSquid, but the local rule is stricter: any whale within 300 m blocks
        /// the spawn. The whale is placed 3.5 m below the surface and levelled with the whale star
        /// settings.
        /// </summary>
        internal MarineCreature TrySpawnWhale(Vector3 point, bool night, float chanceRoll, float starRoll)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !WildlifeEnabled.Value || !ValidHabitat(MarineKind.Whale, point)) return null;
            var marine = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == Squid.GetStableHashCode() || z.GetPrefab() == Whale.GetStableHashCode()).ToArray();
            if (marine.Length >= 4 || marine.Any(z => z.GetPrefab() == Whale.GetStableHashCode() && Vector3.Distance(z.GetPosition(), point) < 300f)) return null;
            float risk;
            float chance = WhaleSpawnProbability(point, night, out risk);
            if (chanceRoll >= chance) return null;
            WaterVolume volume=null; point.y=Floating.GetWaterLevel(point,ref volume)-3.5f;
            var whale=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Whale),point,Quaternion.Euler(0f,UnityEngine.Random.Range(0,360),0f)).GetComponent<MarineCreature>();
            InitializeSquidLevel(whale.Character,SquidEcology.RollLevel(starRoll,risk,WhaleOneStar.Value,WhaleTwoStar.Value));
            return whale;
        }

        /// <summary>
        /// Makes a rare pairing on a wildlife check. It needs the duel toggle, the server role, a
        /// roll below Shared encounter chance, an open-water score of at least 0.45 (22 of 48
        /// probes), whale habitat at the centre and an expired ledger cooldown. It returns true
        /// only when a whale and a squid both exist and the whale has been given the squid as its
        /// target.
        /// </summary>
        internal bool TrySharedEncounter(Vector3 center, float roll)
        {
            if (!WhaleDuels.Value || !WildlifeEnabled.Value || !ZNet.instance.IsServer() || roll >= WhaleDuelChance.Value || OpenOceanScore(center) < 0.45f || !ValidHabitat(MarineKind.Whale,center)) return false;
            ZDO ledger=LedgerData();
            // Game time in ticks, the same unit as the cooldown stored below.
            long now=ZNet.instance.GetTime().Ticks;
            if (ledger.GetLong("BA_nextWildDuel",0L)>now) return false;
            // Only loaded, living, non-Moby marine creatures that have ZDO data and lie within 130
            // m are considered.
            var marine=Character.GetAllCharacters().Select(c=>c!=null?c.GetComponent<MarineCreature>():null).Where(c=>c!=null && c.Data!=null && !c.Character.IsDead() && c.Kind!=MarineKind.Moby && Vector3.Distance(c.transform.position,center)<130f).ToArray();
            if (marine.Length==0)return false;
            // When several of one kind are nearby, the first in the list is used.
            MarineCreature whale=marine.FirstOrDefault(c=>c.Kind==MarineKind.Whale),squid=marine.FirstOrDefault(c=>c.Kind==MarineKind.Squid);
            // The attempt ends if the whale already has a target or the squid is already duelling.
            if(whale!=null && whale.Data.GetZDOID("BA_whale_target")!=ZDOID.None || squid!=null && squid.SquidDuelling)return false;
            // The missing partner is spawned 48 m to the side of the existing one with chanceRoll
            // 0, so only habitat and the population caps can stop it; its star level is still
            // rolled.
            if(whale==null)
            {
                Vector3 point=squid.transform.position+squid.transform.right*48f;whale=TrySpawnWhale(point,EnvMan.IsNight(),0f,UnityEngine.Random.value);
            }
            else if(squid==null)
            {
                Vector3 point=whale.transform.position+whale.transform.right*48f;squid=TrySpawnSquid(point,EnvMan.IsNight(),0f,UnityEngine.Random.value);
            }
            // This also covers the case where the partner spawn was refused.
            if(whale==null||squid==null)return false;
            // The cooldown is written only after a pair exists, so a failed attempt leaves the
            // next check free to try again.
            ledger.Set("BA_nextWildDuel",ZNet.instance.GetTime().AddMinutes(20d).Ticks);
            whale.CommitWhaleTarget(squid.gameObject);
            return true;
        }
    }
}
