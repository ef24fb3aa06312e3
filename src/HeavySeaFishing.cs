/*
 * Runs a ship-mounted heavy rod fight for shark and swordfish and adds hide-buoy use handling. All
 * fight state lives in keys on the rig's shared ZDO, so every client reads it and the owning
 * client advances it: bait soak, target search, the take, a timed vitality and tension model, then
 * landing, escape or a snapped line. Update drives both halves, owner ticks every 0.3 s and local
 * visuals every frame, while BaitOrMount, Operate and DropGear change the ZDO in response to
 * player actions. A Harmony prefix sends local buoy uses to HideBuoyUse instead of
 * Humanoid.UseItem.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterAngling {
    public sealed class HeavySeaFishing : MonoBehaviour {
        const string RodKey = "BA_searod_item", CastKey = "BA_searod_cast";
        internal const string SpeciesKey = "BA_searod_fish", BaitKey = "BA_searod_bait", FishKey = "BA_searod_target", SoakKey = "BA_searod_soak";
        const string InterestKey = "BA_searod_interest", SideKey = "BA_searod_side", ExpiredKey = "BA_searod_empty";
        /// <summary>
        /// The seen* fields hold the last fish, expiry and escape values this client reported, so
        /// ObserveBait shows each message once; a soak or the latest fish interest times out after
        /// SoakSeconds.
        /// </summary>
        ZDOID seenFish; long seenExpiry, seenEscape; const int SoakSeconds = 75;
        float nextScent, swivelYaw; GameObject rod, hooked; Transform reel; PelagicSpine spine; LineRenderer line; HeavyRodMount fitting; float nextSchool;
        ShipFishingRig rig; static Material cord;
        const string StrengthKey="BA_searod_strength", StrokeKey="BA_searod_stroke", RecoveryKey="BA_searod_recover_from", EscapeTimeKey="BA_searod_escape_time", WindTimeKey="BA_searod_wind_time", WindStepKey="BA_searod_wind_step", TensionKey="BA_searod_tension", StrainTimeKey="BA_searod_strain_time", SnapTimeKey="BA_searod_snap_time";
        const int StepsPerTurn=3; const float WindSeconds=.35f;
        internal const int StartingVitality=75;

        internal bool Mounted => rig?.Data != null && rig.Data.GetString(RodKey) != "";
        internal bool NetHaulHudVisible => rig.HaulHudVisible;
        internal string Species => rig.Data.GetString(SpeciesKey);
        bool Soaking => rig.Data.GetString(BaitKey) != "";
        /// <summary>
        /// Falls back to the integer "BA_searod_vitality" key when no float strength has been
        /// stored.
        /// </summary>
        float StoredVitality => rig.Data.GetFloat(StrengthKey, rig.Data.GetInt("BA_searod_vitality"));
        /// <summary>
        /// Any positive vitality rounds up to at least 1, so 0.3 reports 1 and only a true zero or
        /// less reports 0, which is the landing condition used elsewhere.
        /// </summary>
        internal int Vitality { get { float v=VitalityAt(Now); return v <= 0 ? 0 : Math.Max(1,(int)v); }}
        long Now => ZNet.instance.GetTime().Ticks;
        float Age => (float)((Now - rig.Data.GetLong(CastKey))/1e7);
        int TakeTime => Species=="BA_BorealShark" ? 9 : 6;
        /// <summary>
        /// CheckBait backdates CastKey by the take time, so BiteTime equals the moment the fish
        /// took the bait.
        /// </summary>
        long BiteTime => rig.Data.GetLong(CastKey)+TakeTime*TimeSpan.TicksPerSecond;
        bool Running => HeavyRodRules.FightClock(Now-BiteTime).running;
        /// <summary>
        /// With no recovery stamp, or with vitality already at zero, the stored value is returned
        /// unchanged; otherwise HeavyRodRules works out the recovery using both times measured from
        /// the bite.
        /// </summary>
        float VitalityAt(long now){float v=StoredVitality;long r=rig.Data.GetLong(RecoveryKey);if(r==0||v==0)return v;long b=BiteTime;return HeavyRodRules.RecoveredVitality(v,r-b,now-b);}
        /// <summary>
        /// Tension is the stored value relaxed by the seconds since the last strain stamp, and is
        /// zero when nothing is hooked.
        /// </summary>
        internal float Tension => Species=="" ? 0 : HeavyRodRules.Relax(rig.Data.GetFloat(TensionKey),(Now-rig.Data.GetLong(StrainTimeKey))/1e7);
        internal HeavyRodCue Cue {
            get {
                if (!Mounted) return HeavyRodCue.None;
                if (Soaking) return HeavyRodCue.Waiting;
                // With no fish on the line, an escape or snap from the last five seconds is
                // reported, and an escape is checked before a snap.
                if (Species=="") { long hudSince = Now-5*TimeSpan.TicksPerSecond; long e=rig.Data.GetLong(EscapeTimeKey),s=rig.Data.GetLong(SnapTimeKey); return e>0 && e>hudSince ? HeavyRodCue.Escaped : s>0 && s>hudSince ? HeavyRodCue.Snapped : HeavyRodCue.None; }
                // Checked in order: exhausted fish, still within the take window, running,
                // otherwise ready to reel.
                return Vitality <= 0 ? HeavyRodCue.Land : Age < TakeTime ? HeavyRodCue.Waiting : Running ? HeavyRodCue.Struggling : HeavyRodCue.Reel;
            }
        }


        /// <summary>
        /// Returns the first rig the player may work at the harpoon station that has anything to
        /// show; rigs in the None state are skipped.
        /// </summary>
        internal static HeavySeaFishing ForLocalPlayer(Player player) {
            foreach (ShipFishingRig rig in ShipFishingRig.All)
                if (rig != null && rig.CanOperate(player, false, RigStation.Harpoon) && rig.GetComponent<HeavySeaFishing>() is { } fishing && fishing.Cue != HeavyRodCue.None) return fishing;
            return null;
        }
        /// <summary>
        /// Resets the bait and fight keys only; the mounted rod, cast time, soak time and stored
        /// strength are left as they are.
        /// </summary>
        void ClearFight() {
            rig.Data.Set(BaitKey, ""); rig.Data.Set(FishKey, ZDOID.None); rig.Data.Set(InterestKey, 0L); rig.Data.Set(SpeciesKey, "");
            rig.Data.Set(TensionKey,0f); rig.Data.Set(StrainTimeKey,0L); rig.Data.Set(RecoveryKey,0L);
        }
        /// <summary>
        /// A hooked fish whose current vitality is at or above HeavyRodRules.EscapeVitality ends
        /// the fight and stamps the escape time for the cue and message.
        /// </summary>
        bool TryEscape(long now) {
            if (Species=="" || VitalityAt(now)<HeavyRodRules.EscapeVitality) return false;
            ClearFight(); rig.Data.Set(EscapeTimeKey,now); return true;
        }
        internal static Vector3 Lure(ShipFishingRig boat) {
            // Side is -1 or 1 and picks which beam of the hull the lure hangs off; a built-in
            // holder defaults to -1.
            float side = boat.Data.GetInt(SideKey, boat.BuiltInHolder ? -1 : 1);
            Vector3 point = boat.HarpoonAnchor + boat.transform.right*side*(boat.HullWidth*.55f+6f); point.y = OrcaWildlife.Water(point)-.28f;
            return point;
        }
        void CheckBait() {
            ZDO d = rig.Data;
            string bait = d.GetString(BaitKey);
            long since = d.GetLong(SoakKey);
            Vector3 mouth = Lure(rig);
            ZDOID previous = d.GetZDOID(FishKey);
            GameObject view = previous == ZDOID.None ? null : ZNetScene.instance.FindInstance(previous);
            var current = view ? view.GetComponent<ChummedShark>() : null;
            // On a take, CastKey is set TakeTime seconds in the past (9 for shark, 6 otherwise) so
            // the fight clock starts now, and clearing BaitKey ends the soak.
            if (current && current.Took(d.m_uid, since)) { d.Set(CastKey, Now - (bait=="BA_BorealShark"?9:6) * TimeSpan.TicksPerSecond); d.Set(SpeciesKey, bait); d.Set(BaitKey,""); return; }
            // The timeout counts from whichever is later, the soak start or the last time a fish
            // took interest. A soak started at 0 s with a fish found at 50 s expires at 125 s
            // instead of 75 s.
            if (Now - Math.Max(since, d.GetLong(InterestKey, 0L)) > SoakSeconds * TimeSpan.TicksPerSecond) { ClearFight(); d.Set(ExpiredKey, Now); return; }
            // A fish that is still targeted, still available to this rig and within 120 m of the
            // lure is kept, so the search below runs only once that fish is lost.
            if (current && current.AvailableTo(d.m_uid) && Vector3.Distance(current.transform.position,mouth) < 120) return;
            var next = ChummedShark.Nearest(mouth, bait, 80, d.m_uid);
            // Returning when the id is unchanged also covers the case where no fish was targeted
            // and none is found.
            ZDOID nextId = next ? next.Id : ZDOID.None; if (nextId == previous) return;
            // Only finding a fish refreshes the interest time; losing one leaves the soak timeout
            // counting down.
            d.Set(FishKey, nextId); if (next) d.Set(InterestKey, Now);
        }
        void ObserveBait() {
            // Clients observe replicated fish-found and bait-expired ZDOs rather than duplicating state.
            ZDO d = rig.Data; ZDOID current = d.GetZDOID(FishKey); long expired = d.GetLong(ExpiredKey), escaped=d.GetLong(EscapeTimeKey); Player p = Player.m_localPlayer;
            // Messages go only to a local player aboard this ship, but the seen values below
            // update either way, so boarding later does not replay old news.
            if (p && rig.Ship.IsPlayerInBoat(p)) {
                if (current != ZDOID.None && current != seenFish && Soaking) Tell(p, d.GetString(BaitKey,"")=="BA_BorealShark" ? "A grey fin turns toward the chum." : "A swordfish turns toward the herring.");
                if (expired != seenExpiry && Now - expired < 3 * TimeSpan.TicksPerSecond) Tell(p, "The bait is gone. Try another stretch of water.");
                if (escaped>0 && escaped!=seenEscape && Now-escaped<5*TimeSpan.TicksPerSecond && !Plugin.Instance.HeavyRodVisualAlerts) Tell(p,"The fish got away with the bait!");
            }
            seenFish = current; seenExpiry = expired; seenEscape=escaped;
        }
        void Awake() {
            rig = GetComponent<ShipFishingRig>();
            // The first wild-sighting check comes 25 to 60 s after spawn; later ones follow every
            // 95 s.
            nextSchool = Time.time + UnityEngine.Random.Range(25f, 60f);
        }

        internal static bool FishingGround(Vector3 p) {
            var wg = WorldGenerator.instance;
            if (wg == null) return false;
            Heightmap.Biome b = wg.GetBiome(p);
            // Requires ocean or deep-north biome, the deep north or at least 6000 m from the world
            // origin, and at least 18 m of water below the surface.
            return (b == Heightmap.Biome.Ocean || b == Heightmap.Biome.DeepNorth)
                && (WorldGenerator.IsDeepnorth(p.x, p.z) || new Vector2(p.x, p.z).magnitude >= 6000f)
                && ZoneSystem.instance.m_waterLevel - wg.GetHeight(p) >= 18f;
        }

        internal bool BaitOrMount(Player p, ItemDrop.ItemData item) {
            string id = item.m_dropPrefab.name;
            if (id == "BA_HeavySeaRod") {
                // The rod can be fitted only to a free, empty, unbroken holder.
                if (Mounted || rig.Target != ZDOID.None || rig.Data.GetBool("BA_rig_towBroken")) { Tell(p, "Free and repair the harpoon holder before fitting the rod."); return false; }
                // The rod is encoded before it is removed, and the ZDO key is written only after
                // removal succeeds, so a failed removal leaves both unchanged.
                string packed = EquipmentRecord.Encode(item); if (!p.GetInventory().RemoveItem(item, 1)) return false; rig.Data.Set(RodKey, packed); Tell(p,"Heavy sea rod seated. Use herring chum or a whole silver herring here."); return true; }
            if (!Mounted || (id != "BA_HerringChum" && id != "BA_SilverHerring")) return false;
            if (Soaking || Species != "") { Tell(p, "There is already a line in the water."); return false; }
            if (!FishingGround(transform.position)) { Tell(p, "These hunters feed in deep water far from the world stones. Keep sailing."); return false; }
            if (!p.GetInventory().RemoveItem(item, 1)) return false;
            // Herring chum targets the boreal shark and a whole silver herring targets the
            // swordfish.
            string fish = id == "BA_HerringChum" ? "BA_BorealShark" : "BA_OceanSwordfish";
            var shark = ChummedShark.Nearest(rig.HarpoonAnchor,fish,80,rig.Data.m_uid);
            // If a matching fish is already within 80 m, the lure is put on the beam facing it,
            // judged by the sign of its offset along the ship's right axis.
            int side = rig.BuiltInHolder ? -1 : 1; if (shark) side = Vector3.Dot(shark.transform.position-rig.HarpoonAnchor,transform.right)<0 ? -1:1;
            // Every fight key is reset here so nothing from an earlier fight carries over, and
            // vitality starts at StartingVitality.
            rig.Data.Set(SideKey, side); rig.Data.Set(SoakKey, Now); rig.Data.Set(FishKey, ZDOID.None); rig.Data.Set(InterestKey, 0L);
            rig.Data.Set(StrengthKey,(float)StartingVitality); rig.Data.Set(StrokeKey,0L); rig.Data.Set(RecoveryKey,0L); rig.Data.Set(EscapeTimeKey,0L);
            rig.Data.Set(TensionKey,0f); rig.Data.Set(StrainTimeKey,0L); rig.Data.Set(SnapTimeKey,0L); rig.Data.Set(BaitKey, fish);
            Tell(p, "Bait over the side. Watch the water for a fin.");
            return true;
        }

        internal string Prompt() {
            if (Soaking) return (rig.Data.GetZDOID(FishKey) == ZDOID.None ? "Bait soaking - Watch for a fin" : "A fish is closing on the bait") + "\n[Alternate Use] Cut line";
            if (Species == "") return "Heavy sea rod\nFind a fin. Use chum for shark or whole herring for swordfish.\n[Alternate Use] Pack rod";
            string fish = Species == "BA_BorealShark" ? "Boreal shark" : "Ocean swordfish";
            if (Vitality<=0) return fish+" alongside\n[$KEY_Use] Land catch";
            if (Age < TakeTime) return "Bait in the water\nWatch for the take. [Alternate Use] Cut line";
            string action=Running?"Let the fish run":"Hold [$KEY_Use] to reel"; return fish+"  ·  Strength "+Vitality+" / "+100+"\n"+action+"\n[Alternate Use] Cut line";
        }

        internal bool Operate(Player p, bool hold, bool alt) {
            // Any use while the fish is still strong enough to escape lets it go before the other
            // branches run.
            if (alt && hold) return false; long now=Now; if(TryEscape(now)) return true;
            string species = Species;
            if (Soaking) { if (!alt) return false; ClearFight(); Tell(p, "You cut the bait free."); return true; }
            if (alt && species != "" && Vitality > 0) { ClearFight(); Tell(p, "The line falls slack. The bait is lost."); return true; }
            if (species == "") {
                // A plain press with no fish explains how to bait; a held use stays silent.
                if (!alt) { if (!hold) Tell(p, "Use herring chum or a whole silver herring from your hotbar on the holder."); return false; }
                if (!EquipmentRecord.TryDecode(rig.Data.GetString(RodKey), i => i.m_dropPrefab.name == "BA_HeavySeaRod", out var rod, out string err)) return false;
                // The rod key is cleared only after the rod reaches the inventory, so a full
                // inventory leaves it seated.
                if (!Store(p, rod)) return false; rig.Data.Set(RodKey, ""); return true;
            }
            if (Vitality <= 0) {
                var trophy = EquipmentRecord.Create(species); trophy.m_pickedUp = true;
                if (!Store(p, trophy)) return false;
                // The journal id joins the rig uid and the cast time, so each catch gets its own
                // key; ClearFight runs only after the trophy is stored.
                string id="sea-rod:"+rig.Data.m_uid+":"+rig.Data.GetLong(CastKey); ClearFight(); CatchJournal.Fish(p,trophy,"Heavy rod",id,rig.HarpoonAnchor); p.RaiseSkill(Skills.SkillType.Fishing,2);
                Tell(p, "Landed " + trophy.m_shared.m_name + "!"); return true;
            }
            // last is the fight time since the bite; before the bite reeling does nothing.
            long last=now-BiteTime; if(last<0) return false;
            // Strokes are spaced at least WindSeconds (0.35 s) apart, and each costs 1 stamina.
            if (now-rig.Data.GetLong(StrokeKey)<(double)WindSeconds*TimeSpan.TicksPerSecond) return false;
            if (!p.HaveStamina(1)) return false;
            float held=VitalityAt(now); var clock=HeavyRodRules.FightClock(last); rig.Data.Set(StrokeKey,now); p.UseStamina(1);
            // The wind step cycles 0, 1, 2 and, with WindTimeKey, drives the reel animation in
            // Update on every client.
            rig.Data.Set(WindStepKey,(rig.Data.GetInt(WindStepKey)+1)%StepsPerTurn); rig.Data.Set(WindTimeKey,now);
            // Reeling while the fish is not running takes 4 vitality per stroke, so 20 becomes 16
            // and the floor is 0; a running fish keeps its value. Either way recovery restarts
            // 0.35 s after the stroke.
            if(!clock.running||rig.Data.GetLong(RecoveryKey)!=0){rig.Data.Set(StrengthKey,clock.running?held:Mathf.Max(0,held-4f));rig.Data.Set(RecoveryKey,now+TimeSpan.FromSeconds(WindSeconds).Ticks);}
            // Reeling against a run raises the relaxed tension through PullAgainstRun; reaching 1
            // snaps the line, ending the fight and stamping the snap time.
            if(clock.running){float t=HeavyRodRules.PullAgainstRun(Tension);rig.Data.Set(TensionKey,t);rig.Data.Set(StrainTimeKey,now);
                if(t>=1){ClearFight();rig.Data.Set(SnapTimeKey,now);if(!Plugin.Instance.HeavyRodVisualAlerts)Tell(p,"The line snapped! Fish and bait lost.");}
            } else if(held<=4f){rig.Data.Set(TensionKey,0f);rig.Data.Set(StrainTimeKey,0L);}
            return true;
        }
        /// <summary>
        /// CanAddItem is checked before AddItem; on failure the caller keeps the item stored in the
        /// fitting.
        /// </summary>
        static bool Store(Player p, ItemDrop.ItemData item) {
            if (p.GetInventory().CanAddItem(item, 1) && p.GetInventory().AddItem(item)) return true;
            Tell(p, "Make room aboard. The fitting still holds it."); return false;
        }
        internal static void Tell(Player p, string text) => p.Message(MessageHud.MessageType.Center, $"<size=70%>{text}</size>");

        internal void DropGear() {
            if (!Mounted) return;
            if (EquipmentRecord.TryDecode(rig.Data.GetString(RodKey), i => i.m_dropPrefab.name == "BA_HeavySeaRod", out var rod, out _)) {
                ItemDrop.DropItem(rod, 1, rig.HarpoonAnchor, Quaternion.identity);
                rig.Data.Set(RodKey, "");
            }
            // An exhausted fish still on the line drops as a trophy beside the rod.
            if (Species != "" && Vitality == 0) ItemDrop.DropItem(EquipmentRecord.Create(Species), 1, rig.HarpoonAnchor, Quaternion.identity);
            ClearFight();
        }
        void Update() {
            if (rig?.Data == null) return;
            if (Time.time >= nextSchool)
            {
                nextSchool = Time.time + 95f;
                // Only the ZDO owner with players aboard tries wildlife, and only when marine
                // wildlife is enabled.
                if (rig.View.IsOwner() && rig.Ship.m_players.Count > 0) { if (MarineEncounters.Instance?.WildlifeEnabled.Value==true) { ChummedShark.TryWildSighting(rig); TryRun(); } }
            }
            if (rig.View.IsOwner() && BoatFishing.Instance?.Enabled.Value == true && Time.time >= nextScent)
            {
                nextScent = Time.time + .3f;
                ChummedShark.CheckSlick(rig);
                if (Mounted && Soaking) CheckBait();
                // A fish drained below its starting vitality with no recovery scheduled starts
                // recovering now; escape is then checked every owner tick.
                if(Species!=""){float v=StoredVitality;if(v>0&&v<StartingVitality&&rig.Data.GetLong(RecoveryKey)==0)rig.Data.Set(RecoveryKey,Now);TryEscape(Now);}
            }
            if (!Mounted || BoatFishing.Instance?.Enabled.Value != true) {
                // Resetting visibleSpecies makes the fish model rebuild when the rod next appears.
                if (rod != null) { Destroy(rod); rod = null; hooked = null; visibleSpecies = ""; }
                if (fitting != null) { fitting.Remove(); fitting = null; }
                return;
            }
            ObserveBait();
            if (rod == null) {
                var anchor = rig.BuiltInHolder ? GetComponentInChildren<PequodLineStation>()?.transform : transform.Find("BA_HarpoonAnchor");
                if (!anchor) return;
                // The rod pivots on the built-in station or on the child named BA_HarpoonAnchor,
                // and its resting yaw is -48 or 30 degrees.
                fitting = new HeavyRodMount(anchor); swivelYaw = rig.BuiltInHolder ? -48 : 30; rod = HuntRelicArt.Build(transform, "heavy-sea-rod", Vector3.zero, 1f);
                reel = rod.transform.Find("Reel axle");
                // The cord material is static and shared by all rigs, and is made only once.
                if (!cord) cord = MarineItemArt.Material(new Color(.78f, .73f, .54f));
                line = BowSoundingLine.MakeLine(rod.transform, "Fishing line", cord, .0064f, 5);
            }
            string species = Species;
            // The fish model is rebuilt only when the replicated species changes.
            if (visibleSpecies != species) {
                if (hooked != null) Destroy(hooked);
                visibleSpecies = species;
                if (species != "") {
                    bool shark = species == "BA_BorealShark";
                    hooked = HuntRelicArt.Build(rod.transform, shark ? "boreal-shark" : "ocean-swordfish", Vector3.zero, 1f);
                    spine = PelagicSpine.Bind(hooked, shark ? 2.65f : 1.98f);
                }
            }
            line.enabled = species != "" || Soaking;
            bool running = species != "" && Age >= TakeTime && Vitality>0 && Running;
            // strength is vitality over 75, so a fresh fish gives 1; wake shrinks from 1 to 0
            // across the take window.
            float age = species == "" ? 0 : Age, strength = Vitality / (float)StartingVitality, wake = species != "" && age < TakeTime ? Mathf.Clamp01(1f - age / TakeTime) : 0;
            float cycle = age * .65f; int holdSide=rig.Data.GetInt(SideKey,rig.BuiltInHolder?-1:1);
            Vector3 side = transform.right * holdSide;
            // The fish sits beyond the hull by 1.6 m plus up to 5 m of strength and 7 m of wake,
            // swaying fore and aft by up to 3.8 m. A full-strength fish sits 6.6 m past 0.55 of
            // the hull width.
            Vector3 leadPoint = rig.HarpoonAnchor + side * (rig.HullWidth*.55f+1.6f + strength*5 + wake*7) + transform.forward * (Mathf.Sin(cycle)*strength*3.8f+wake*3);
            float water = line.enabled?OrcaWildlife.Water(leadPoint):0;
            leadPoint.y = water - (species == "BA_BorealShark" ? .26f : .38f) + Mathf.Sin(cycle * 2) * strength * .14f;
            Vector3 lure = line.enabled?Lure(rig):Vector3.zero;
            // Over the first two seconds after the take, the fish eases from the lure out to its
            // fight position.
            if (species != "" && rig.Data.GetLong(SoakKey) > 0) leadPoint = Vector3.Lerp(lure, leadPoint, Mathf.SmoothStep(0, 1, (age - TakeTime) / 2f));
            Vector3 localHold = transform.InverseTransformDirection(((species != "" ? leadPoint : lure) - fitting.Pivot));
            // The aim is the yaw from the rod pivot to the fish or lure in the ship's local space;
            // with no line the rod returns to its resting yaw.
            float aim = line.enabled?Mathf.Atan2(localHold.x, localHold.z) * Mathf.Rad2Deg:(rig.BuiltInHolder?-48:30), dt=Time.deltaTime;
            // The swivel turns toward the aim at no more than 95 degrees per second.
            swivelYaw = Mathf.MoveTowardsAngle(swivelYaw, aim, dt*95);
            Quaternion rodPose = transform.rotation * Quaternion.Euler(running?-16:-31, swivelYaw, 0); fitting.Pose(rod.transform, rodPose);
            long winding=rig.Data.GetLong(WindTimeKey);
            // Each wind step turns the reel 120 degrees, and progress animates that turn over
            // WindSeconds.
            if(winding!=0){float progress=Mathf.Clamp01((float)((Now-winding)/1e7)/WindSeconds);float quarter=rig.Data.GetInt(WindStepKey)-1+progress;reel.localRotation=Quaternion.AngleAxis(-quarter*120f,Vector3.right);}
            if (!line.enabled) return;
            Vector3 viewLead = lure; if (hooked && species != "")
            {
                Vector3 ahead = (rig.HarpoonAnchor-leadPoint).normalized; ahead.y=0; ahead += transform.forward*Mathf.Cos(cycle)*strength*.8f;
                hooked.transform.SetPositionAndRotation(leadPoint, Quaternion.LookRotation(ahead));
                // While age is under TakeTime the line end blends from the fish's mouth toward the
                // lure; after that it sits at the mouth.
                spine.Pose(age*6, Mathf.Sin(cycle)*50, Vitality>0); viewLead = Vector3.Lerp(leadPoint+hooked.transform.forward*(species=="BA_BorealShark"?1.25f:.96f), lure, Mathf.Clamp01((TakeTime-age)*1.5f));
            }
            Vector3 tip = rod.transform.TransformPoint(new(0, 1.0285f, 1.891f));
            // a = i/4 runs from the tip at 0 to the lead at index 4, and the sine sag peaks
            // mid-line: 0.3 m when slack and 0.04 m during a run.
            for (int i = 0; i < line.positionCount; i++) { float a = i/4f; line.SetPosition(i, Vector3.Lerp(tip,viewLead,a)-Vector3.up*Mathf.Sin(a*Mathf.PI)*(running?.04f:.3f)); }
        }


        void TryRun() {
            // Herring schools spawn at most once every 360 s per rig, tracked in the shared ZDO.
            if (Now-rig.Data.GetLong("BA_shoal_last")<360L*TimeSpan.TicksPerSecond) return;
            Vector3 p=transform.position+transform.forward*18+transform.right*UnityEngine.Random.Range(-6f,6f); var wg=WorldGenerator.instance;
            // The spot 18 m ahead must be ocean biome with at least 6 m of water.
            if(wg==null||wg.GetBiome(p)!=Heightmap.Biome.Ocean||OrcaWildlife.Water(p)-wg.GetHeight(p)<6) return;
            if(Fish.Instances.OfType<Fish>().Any(f=>f&&f.m_name=="Silver herring"&&Vector3.Distance(f.transform.position,p)<80)) return;
            // Four points 7 m around the spot must each have 4 m of water, or no school spawns.
            for(int i=0;i<4;i++){Vector3 c=p+Quaternion.Euler(0,i*90,0)*Vector3.forward*7;if(OrcaWildlife.Water(c)-wg.GetHeight(c)<4)return;}
            p.y=OrcaWildlife.Water(p);
            rig.Data.Set("BA_shoal_last",Now);HerringSwimmer.SpawnSchool(p,12);
        }

        /// <summary>
        /// The species whose model is currently built, compared with the ZDO species each frame.
        /// </summary>
        string visibleSpecies = "";
    }
    internal static class HideBuoyUse
    {
        internal static bool Use(Player player, ItemDrop.ItemData buoy)
        {
            // A hovered pot is refitted with the buoy; otherwise holding AltPlace places a marker,
            // and a plain use deploys a pot.
            if(player==null||player.IsDead()||player.IsTeleporting()||!player.GetInventory().ContainsItem(buoy)) return false;
            LobsterPot pot=player.m_hovering!=null?player.m_hovering.GetComponentInParent<LobsterPot>():null;
            if(pot!=null) return pot.Refit(player,buoy);
            return ZInput.GetButton("AltPlace") ? PlaceMarker(player,buoy) : BuoySelection.DeployPot(player,buoy);
        }
        internal static bool PlaceMarker(Player player,ItemDrop.ItemData buoy)
        {
            if(player==null||player.IsDead()||player.IsTeleporting()||!player.GetInventory().ContainsItem(buoy)||!BuoySelection.Usable(buoy)) return false;
            Ship ship=Ship.GetLocalShip(); if(ship==null||!ship.IsPlayerInBoat(player)||!BuoyMarkers.CanTrack(player)) return false;
            Vector3 p=LobsterFishing.DeploymentPoint(player,ship); WaterVolume volume=null;
            float water=Floating.GetWaterLevel(p,ref volume),depth=water-WorldGenerator.instance.GetHeight(p);
            // Markers are only placed in water 2 to 120 m deep.
            if(depth<2||depth>120) {LobsterFishing.Say(player,"Place a sea marker in water 2–120m deep.");return false;}
            HideBuoyDefinition definition=BuoyCatalog.Find(buoy.m_dropPrefab.name);
            // A buoy with a day limit is refused once its wear reaches that many day lengths,
            // using 1200 s when there is no EnvMan.
            if(definition.Days>0&&BuoyCatalog.Wear(buoy)>=definition.Days*(EnvMan.instance?.m_dayLengthSec??1200L)) return false;
            p.y=water+.15f;
            GameObject prefab=Jotunn.Managers.PrefabManager.Instance.GetPrefab("BetterAngling_LobsterPotBuoy");
            GameObject instance=Object.Instantiate(prefab,p,Quaternion.identity);
            LobsterPot pot=instance.GetComponent<LobsterPot>();
            // The spawned buoy is kept only if its ZDO exists and this client owns it.
            if(pot.Data==null||!pot.View.IsOwner()) { Object.Destroy(instance); return false; }
            pot.Initialize(EquipmentRecord.Encode(buoy),depth,long.MaxValue); pot.InitializeHide(buoy,true);
            // The item is removed after the buoy spawns; if removal fails, the networked buoy is
            // destroyed so no free buoy is left behind.
            if(!player.GetInventory().RemoveItem(buoy,1)) { pot.View.Destroy(); return false; }
            BuoyMarkers.Track(player,pot); LobsterFishing.Say(player,definition.Id+" sea marker placed.");return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.UseItem))]
    internal static class HideBuoyUsePatch
    {
        /// <summary>
        /// For the local player using a buoy, the custom handler runs and returning false skips
        /// Humanoid.UseItem; every other use runs normally.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if(__instance!=Player.m_localPlayer||!BuoyCatalog.IsBuoy(item)) return true;
            HideBuoyUse.Use((Player)__instance,item); return false;
        }
    }
}
