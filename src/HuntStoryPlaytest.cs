/*
 * Stages a scripted playtest of the hunt story. Prepare is a coroutine that waits for the quest
 * and three hunt sites, flies the player to the shore camp, builds and stocks a forge camp, bed,
 * workbench and Karve, equips the player and saves the world. PreviewEncounter spawns a Pequod,
 * boards the sailor and enters the hunt. It then either hands over control at the start of the
 * Leviathan fight or scripts the boarding phase up to one final live strike. Prepare attaches this
 * component to the player, and its Update keeps the camp forge usable without a roof and forces
 * night while the Wreck clue is active. Every wait has a real-time deadline and throws a
 * TimeoutException when it passes.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BetterAngling
{
    public sealed class HuntStoryPlaytest : MonoBehaviour
    {
        /// <summary>
        /// ZDO id of the camp forge, set by Prepare right after the component is added, so Update
        /// can find the forge again by id each time it runs.
        /// </summary>
        ZDOID forgeId;
        /// <summary>
        /// Unscaled time before which Update does nothing, giving at most one check per second.
        /// </summary>
        float nextCheck;
        /// <summary>
        /// Whether the forced-night override is currently applied; Update acts only when the wanted
        /// state differs from this.
        /// </summary>
        bool nightOverride;
        /// <summary>
        /// Environment debug settings saved when night is forced, and written back when the Wreck
        /// clue ends.
        /// </summary>
        bool originalOverride;
        float originalTime;

        /// <summary>
        /// True only when the interactive playtest is requested and the hunt flag is also on the
        /// command line.
        /// </summary>
        internal static bool Requested => InteractivePlaytest.Requested && Environment.GetCommandLineArgs().Contains("-betterangling-hunt-playtest");

        /// <summary>
        /// Instantiates a registered prefab at the given pose, throwing instead of returning null
        /// when the name is unknown.
        /// </summary>
        static GameObject Place(string prefab, Vector3 position, Quaternion rotation)
        {
            var value = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab);
            return value == null ? throw new InvalidOperationException("Missing hunt camp prefab " + prefab) : UnityEngine.Object.Instantiate(value, position, rotation);
        }

        /// <summary>
        /// Puts amount copies of a prefab at full durability into an inventory through a planned
        /// insert. It throws before anything is applied if the plan finds no room, so an inventory
        /// is never half-stocked by one call.
        /// </summary>
        static void Stock(Inventory inventory, string prefab, int amount, int quality = 1)
        {
            var item = EquipmentRecord.Create(prefab);
            item.m_quality = quality;
            item.m_durability = item.GetMaxDurability();
            var plan = TackleStorage.PlanInsert(inventory, item, amount);
            _ = plan != null ? true : throw new InvalidOperationException("Hunt camp has no room for " + prefab);
            plan.Apply(inventory);
            inventory.Changed();
        }

        /// <summary>
        /// Turns a camp-local offset into a world point: x and z are rotated by the camp facing and
        /// added to the shore. Y is replaced by the terrain height plus 0.04 so pieces sit just on
        /// the ground.
        /// </summary>
        static Vector3 Ground(float x, float z, ref (Vector3 shore, Quaternion facing) camp)
        {
            var value = camp.shore + (camp.facing * new Vector3(x, 0f, z));
            value.y = ZoneSystem.instance.GetGroundHeight(value) + .04f;
            return value;
        }

        internal static IEnumerator Prepare(Player player, ManualLogSource log)
        {
            var st = HuntStory.Instance;
            // Waits up to 120 real seconds, one frame at a time, for the Ishmael record and
            // exactly three hunt sites.
            var deadline = Time.realtimeSinceStartup + 120f;
            while (IshmaelQuest.Record == null || st.State?.Ledger.Sites.Count != 3)
            {
                if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Waiting for Ishmael and three hunt sites");
                yield return null;
            }
            (Vector3 shore, Quaternion facing) cw = default;
            if (!IshmaelQuest.Site(out cw.shore, out cw.facing)) throw new InvalidOperationException("Missing shore position");

            // Approach point is 1 unit up and 1.3 forward of the shore in camp space; arrival
            // turns the player 180 degrees from the camp facing.
            var approach = cw.shore + (cw.facing * new Vector3(0f, 1f, 1.3f));
            var arrival = cw.facing * Quaternion.Euler(0f, 180f, 0f);
            player.SetGodMode(true);
            player.m_debugFly = true;
            IshmaelShack shack = null;
            deadline = Time.realtimeSinceStartup + 75f;
            // Each frame the player is moved back to the approach point so the zone keeps loading,
            // until a shack with a resident exists and the shore zone is loaded.
            while (true)
            {
                MobySession.MovePlayer(player, approach, arrival);
                yield return null;
                shack = UnityEngine.Object.FindObjectsByType<IshmaelShack>(FindObjectsSortMode.None).FirstOrDefault(s => s.Resident != null);
                if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Loading Ishmael's camp");
                if (shack != null && ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(cw.shore)))
                {
                    var built = Ground(6f, -20f, ref cw);
                    // Steps the forge 2 units further back along -z until the ground is at least
                    // 31.5 high or z reaches 50. For example, ground below 31.5 at z 20 and 22 but
                    // not at 24 stops at z 24.
                    var z = 20f;
                    while (built.y < 31.5f && z < 50f)
                    {
                        z += 2f;
                        built = Ground(6f, -z, ref cw);
                    }
                    var forge = Place("forge", built, cw.facing).GetComponent<CraftingStation>();
                    // The tracking component goes on the player so Update keeps running after this
                    // coroutine ends.
                    player.gameObject.AddComponent<HuntStoryPlaytest>().forgeId = forge.GetComponent<ZNetView>().GetZDO().m_uid;
                    forge.m_craftRequireRoof = false;
                    // Extensions and chest share the forge's final z, so they stay beside it on
                    // the same terrain row.
                    Place("forge_ext2", Ground(3.8f, -z, ref cw), cw.facing);
                    Place("forge_ext3", Ground(6f, -z - 2.4f, ref cw), cw.facing);
                    var chest = Place("piece_chest_wood", Ground(9f, -z, ref cw), cw.facing).GetComponent<Container>().GetInventory();
                    // The chest gets the full material list of the harpoon recipe and of the ship
                    // piece.
                    foreach (var requirement in HuntStoryAssets.HarpoonRecipe.m_resources) Stock(chest, requirement.m_resItem.name, requirement.m_amount);
                    foreach (var requirement in HuntStoryAssets.ShipPrefab.GetComponent<Piece>().m_resources) Stock(chest, requirement.m_resItem.name, requirement.m_amount);
                    var bed = Place("bed", Ground(10f, -z - 3f, ref cw), cw.facing).GetComponent<Bed>();
                    bed.SetOwner(player.GetPlayerID(), player.GetPlayerName());
                    // The bed is claimed and made the profile's spawn point, so a respawn lands in
                    // the camp.
                    Game.instance.GetPlayerProfile().SetCustomSpawnPoint(bed.GetSpawnPoint());
                    Place("piece_workbench", shack.transform.TransformPoint(-2f, 0.78f, 1.6f), cw.facing);
                    var karvePoint = shack.transform.TransformPoint(7.2f, 0f, 4f);
                    // The Karve's height is fixed at 30.5 rather than taken from the terrain.
                    karvePoint.y = 30.5f;
                    var karve = Place("Karve", karvePoint, cw.facing).GetComponent<Ship>();
                    EquipCrew(player);
                    deadline = Time.realtimeSinceStartup + 35f;
                    // Polls every 0.3 real seconds for up to 35 seconds until the forge reports
                    // level 3, holding the player at the approach point meanwhile.
                    while (forge.GetLevel() < 3)
                    {
                        if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Camp forge extensions did not connect");
                        MobySession.MovePlayer(player, approach, arrival);
                        yield return new WaitForSecondsRealtime(.3f);
                    }
                    MobySession.MovePlayer(player, approach, arrival);
                    player.m_debugFly = false;
                    player.SetGodMode(false);
                    // Handoff check: no clue taken yet, the Karve exists, and the player stands
                    // within 4 units of Ishmael.
                    if (st.Local.Clue != HuntClue.None || karve == null || Vector3.Distance(player.transform.position, shack.Resident.transform.position) > 4f) throw new InvalidOperationException("Incomplete playtest handoff");
                    // The hunt profile data and the world are both saved, so the staged camp
                    // survives a reload.
                    HuntProfileSavePatch.Save();
                    ZNet.instance.Save(true, false, false);
                    log.LogInfo("[HUNT PLAYTEST READY] Unmet Ishmael at " + cw.shore + ", three clue sites, Karve, forge level " + forge.GetLevel() + ", materials chest, claimed bed and equipped sailor. Voyage days: 60 sailing seconds.");
                    yield break;
                }
            }
        }

        /// <summary>
        /// Gives the player a combat loadout: pike and bow at quality 4, 300 arrows, hammer,
        /// journal, four armor pieces at quality 4, three foods eaten, and four skills at 75.
        /// </summary>
        static void EquipCrew(Player player)
        {
            var inventory = player.GetInventory();
            Stock(inventory, "BA_BoardingPike", 1, 4);
            Stock(inventory, "BowDraugrFang", 1, 4);
            Stock(inventory, "ArrowNeedle", 300);
            Stock(inventory, "Hammer");
            Stock(inventory, "BA_CatchJournal");
            foreach (var armor in new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" })
            {
                Stock(inventory, armor, 1, 4);
                // Equips the first inventory item whose drop prefab matches the armor name; First
                // throws if none is found.
                player.EquipItem(inventory.GetAllItems().First(i => i.m_dropPrefab.name == armor), false);
            }

            foreach (var food in new[] { "MeatPlatter", "MisthareSupreme", "Salad" })
            {
                Stock(inventory, food, 10);
                // The food eaten is a fresh record, not the stack just stocked, so all 10 stay in
                // the inventory.
                player.EatFood(EquipmentRecord.Create(food));
            }
            foreach (var skill in new[] { Skills.SkillType.Bows, Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Swim })
                player.GetSkills().GetSkill(skill).m_level = 75f;

            player.m_maxCarryWeight = 2500f;
            // Food is applied before health and stamina are set, so the maxima read afterwards
            // include the food bonuses.
            player.UpdateFood(0f, true);
            player.SetHealth(player.GetMaxHealth());
            player.m_stamina = player.GetMaxStamina();
        }

        internal static IEnumerator PreviewEncounter(Player sailor, Ship support, ManualLogSource log, Vector3? embarkPoint = null, bool fightStart = false)
        {
            var hunt = EternalHunt.Instance;
            // The Pequod goes at the given embark point or 40 units along world x from the support
            // ship, with the support ship's rotation or identity.
            var ship = Place("BA_Pequod", embarkPoint ?? support.transform.position + Vector3.right * 40f, support != null ? support.transform.rotation : Quaternion.identity).GetComponent<Ship>();
            sailor.m_debugFly = false;
            MobySession.MovePlayer(sailor, ship.transform.TransformPoint(0f, 2.2f, 0f), ship.transform.rotation);
            var reference = ship.GetComponent<ZNetView>().GetZDO();
            if (fightStart)
            {
                EquipCrew(sailor);
                Stock(sailor.GetInventory(), "BA_AhabsHarpoon");
                sailor.SetGodMode(false);
                // For a fight preview the sailor is armed, mortal and given the harpoon, and the
                // ship's workbench flag is set in its ZDO.
                reference.Set("BA_pequod_workbench", true);
            }

            var entry = Time.realtimeSinceStartup + 20f;
            var retry = Time.realtimeSinceStartup + 1f;
            // Up to 20 seconds for the sailor to be aboard, the crew at this ship to be exactly
            // one, and hunt state to exist. In a fight preview the sailor is re-placed on deck at
            // most once per second while not aboard.
            while (!ship.IsPlayerInBoat(sailor) || hunt.CrewAt(reference.m_uid).Count != 1 || hunt.State == null)
            {
                if (Time.realtimeSinceStartup > entry) throw new TimeoutException("Boarding the preview Pequod");
                if (fightStart && !ship.IsPlayerInBoat(sailor) && Time.realtimeSinceStartup >= retry)
                {
                    MobySession.MovePlayer(sailor, ship.transform.TransformPoint(0f, 1.7f, 2.2f), ship.transform.rotation);
                    retry = Time.realtimeSinceStartup + 1f;
                }
                yield return null;
            }

            var encounter = hunt.BeginPequod(hunt.CrewAt(reference.m_uid), reference);
            if (encounter == null) throw new InvalidOperationException("The preview Pequod could not enter the hunt");
            log.LogInfo((fightStart ? "[FIGHT PREVIEW]" : "[ENDING PREVIEW]") + " Sailing into the hunt arena.");
            entry = Time.realtimeSinceStartup + 90f;
            WhiteWhaleBoss boss = null;
            // Up to 90 seconds for the arena stage, a resolved boss and Leviathan combat. The boss
            // is looked up again each frame from the encounter actor's ZDO.
            while (hunt.Recovery?.Stage != "arena" || boss == null || hunt.State.Find(encounter).Combat != HuntCombat.Leviathan)
            {
                if (Time.realtimeSinceStartup > entry) throw new TimeoutException("Waiting for the preview crew and Moby");
                yield return null;
                var actor = EternalHuntCombat.Actor(encounter, false);
                if (actor != null) boss = ZNetScene.instance.FindInstance(actor.m_uid)?.GetComponent<WhiteWhaleBoss>();
            }

            var arena = EternalHuntCombat.Ship(encounter);
            var encounterState = hunt.State;
            if (fightStart)
            {
                // Faces the sailor toward the boss along the horizontal plane only, ignoring
                // height difference.
                var bow = Quaternion.LookRotation(Vector3.ProjectOnPlane(boss.transform.position - arena.transform.position, Vector3.up));
                MobySession.MovePlayer(sailor, arena.transform.TransformPoint(0f, 1.7f, 2.2f), bow);
                var bow2 = sailor.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "BowDraugrFang");
                sailor.EquipItem(bow2, false);
                var music = boss.GetComponent<HuntBattleMusic>();
                entry = Time.realtimeSinceStartup + 15f;
                // Up to 15 seconds for the sailor to stand on the arena deck and the boss's battle
                // music to play, fetching the music component again while it is missing.
                while (!arena.IsPlayerInBoat(sailor) || !sailor.IsOnGround() || music == null || !music.Playing)
                {
                    if (Time.realtimeSinceStartup > entry) throw new TimeoutException("Confirming the sailor and music on the arena Pequod");
                    yield return null;
                    if (music == null) music = boss.GetComponent<HuntBattleMusic>();
                }
                // Raises a muted master music volume to 0.65 so the battle music can be heard.
                if (MusicMan.m_masterMusicVolume <= .001f) MusicMan.m_masterMusicVolume = .65f;
                log.LogInfo("[FIGHT PREVIEW READY] On the Pequod deck; phase=" + boss.Phase + "; boss HP=" + boss.Character.GetHealth() + "/" + boss.Character.GetMaxHealth() + "; Soundings in the Dark playing; music gain=" + MusicMan.m_masterMusicVolume + "; player has control.");
                sailor.Message(MessageHud.MessageType.Center, "THE ETERNAL HUNT · Moby off the bow");
                yield break;
            }

            // Boarding is staged 90 seconds in the past, clamped at zero, and each wound then
            // advances this clock by one second.
            var now = Math.Max(0d, MobySession.Now - 90d);
            // The combat is advanced through Wrath and BoardingReady before boarding starts; any
            // refused step throws.
            if (!encounterState.AdvanceCombat(encounter, HuntCombat.Wrath)
                || !encounterState.AdvanceCombat(encounter, HuntCombat.BoardingReady)
                || !encounterState.StartBoarding(encounter, now))
                throw new InvalidOperationException("Could not stage the boarding phase");
            // Single throws unless the encounter has exactly one crew member.
            var player = encounterState.Find(encounter).Crew.Single().Key;
            // Three rounds of three targets times three stabs would make 27 wounds. The last stab
            // of the last round on target 2 is skipped, leaving 26 scripted wounds and one for the
            // live strike.
            for (var round = 0; round < 3; round++)
            {
                for (var target = 0; target < 3; target++)
                    for (var stab = 0; stab < 3; stab++)
                    {
                        if (round == 2 && target == 2 && stab == 2) break;
                        if (!encounterState.StabWound(encounter, player, target, now += 1)) throw new InvalidOperationException("Could not stage boarding wounds");
                    }
                // After rounds 0 and 1 the clock jumps to the round's end time before the next
                // round opens.
                if (round < 2)
                {
                    now = encounterState.Find(encounter).Boarding.RoundUntil;
                    if (!encounterState.OpenBoardingRound(encounter, now)) throw new InvalidOperationException("Could not stage the next round");
                }
            }

            MobySession.MovePlayer(sailor, arena.transform.TransformPoint(0f, 2.2f, 0f), arena.transform.rotation);
            var inventory = sailor.GetInventory();
            // Reuses a pike already in the inventory, or adds a fresh one, throwing if there is no
            // room.
            var pike = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "BA_BoardingPike");
            if (pike == null)
            {
                pike = EquipmentRecord.Create("BA_BoardingPike");
                if (!inventory.AddItem(pike)) throw new InvalidOperationException("No space for the finale boarding pike");
            }
            sailor.EquipItem(pike, false);

            entry = Time.realtimeSinceStartup + 120f;
            // Up to 120 seconds for the boss to reach its boarding move while the sailor is not
            // teleporting.
            while (boss.Move != WhiteWhaleMove.Boarding || sailor.IsTeleporting())
            {
                if (Time.realtimeSinceStartup > entry) throw new TimeoutException("Waiting for Moby to settle alongside the Pequod");
                yield return null;
            }
            log.LogInfo("[ENDING PREVIEW] Moby alongside. Starting the last strike in five seconds.");
            sailor.Message(MessageHud.MessageType.Center, "Moby Dick · The final leap");
            yield return new WaitForSecondsRealtime(5f);
            // The sailor is placed 0.15 units along the boss's up vector from wound 2 and strikes
            // there, using the pike's pierce damage.
            var wound = boss.Boarding.WoundWorld(2);
            MobySession.MovePlayer(sailor, wound + boss.transform.up * .15f, boss.transform.rotation);
            var hit = new HitData { m_point = wound, m_skill = Skills.SkillType.Polearms };
            hit.SetAttacker(sailor);
            hit.m_damage.m_pierce = pike.m_shared.m_damages.m_pierce;
            // The strike is credited to the owner of the sailor's ZDO; afterwards the finale must
            // report ready or the preview throws.
            boss.GetComponent<EternalBoarding>().Strike(hit, sailor.GetComponent<ZNetView>().GetZDO().GetOwner());
            if (!encounterState.Find(encounter).Boarding.FinaleReady)
                throw new InvalidOperationException("The preview sailor's last strike did not land");
            log.LogInfo("[ENDING PREVIEW] Playing the live finale.");
        }

        void Update()
        {
            // Runs at most once per unscaled second, and only once the environment manager exists.
            if (Time.unscaledTime < nextCheck || EnvMan.instance == null) return;
            nextCheck = Time.unscaledTime + 1f;
            var forge = ZNetScene.instance?.FindInstance(forgeId)?.GetComponent<CraftingStation>();
            // The roof requirement is cleared again on each check whenever the forge instance is
            // found.
            if (forge != null) forge.m_craftRequireRoof = false;
            var night = HuntStory.Instance?.Local.Clue == HuntClue.Wreck;
            if (night == nightOverride) return;
            var environments = EnvMan.instance;
            // On entering night the current debug settings are saved first, then time of day is
            // pinned to 0; leaving restores them.
            if (night)
            {
                originalOverride = environments.m_debugTimeOfDay;
                originalTime = environments.m_debugTime;
                environments.m_debugTimeOfDay = true;
                environments.m_debugTime = 0f;
            }
            else
            {
                environments.m_debugTimeOfDay = originalOverride;
                environments.m_debugTime = originalTime;
            }
            nightOverride = night;
            // Forces an immediate environment switch so the time change shows without a blend.
            environments.ForceInstantEnvironmentSwitch();
        }
    }
}
