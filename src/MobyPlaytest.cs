/*
 * Sets up and runs a keyboard-driven playtest of the White Whale encounter. Prepare, which throws
 * unless both command-line opt-ins are present, records the boat's position and network id,
 * rebuilds the player's inventory, food, health, stamina and skills, and writes an instruction
 * file under the given root. Controls re-reads the local player and the active session on every
 * call and maps function keys to summoning, phase skipping, retreat, god mode and restoring. When
 * no ship is known and no session runs, F10 starts ReturnToBoat, which steps through RestoreBoat
 * to travel back to the recorded origin and wait for the original boat to load.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BetterAngling;

public sealed class MobyPlaytest : MonoBehaviour {
  internal const string Banner = "MOBY TEST   F11 Ishmael | F6 summon | F7 phase | F8 retreat | F9 safety | F10 boat / rescue";
  private Player player;
  private Ship ship;
  private Vector3 origin;
  private ZDOID boatId;
  private bool returningToBoat;

  /// <summary>
  /// True only when the general interactive playtest flag is set and the process was started with
  /// the moby playtest argument.
  /// </summary>
  internal static bool Requested => InteractivePlaytest.Requested &&
    System.Environment.GetCommandLineArgs().Contains("-betterangling-moby-playtest");

  internal void Prepare(Player p, Ship boat, string root, BepInEx.Logging.ManualLogSource log) {
    if (!Requested || !WorldAudit.Requested) throw new System.InvalidOperationException("Isolated Moby test opt-in required");
    player = p;
    ship = boat;
    // Origin and network id are kept so RestoreBoat can find this same boat again later instead of
    // spawning another.
    origin = boat.transform.position;
    boatId = boat.GetComponent<ZNetView>().GetZDO().m_uid;
    p.UnequipAllItems();
    p.GetInventory().RemoveAll();
    Give("BA_BoardingPike", 1, 4);
    Give("BowDraugrFang", 1, 4);
    Give("ArrowNeedle", 100);
    Give("Hammer", 1, 1);
    Give("BA_WhiteWhaleCall", 1, 1);
    Give("BA_WhaleHarpoon", 1, 1);
    Give("KnifeChitin", 1, 4);
    // Armor is equipped right after being added, so it is worn at quality 4.
    foreach(string id in new[]{"ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen"})
      p.EquipItem(Give(id, 1, 4), false);
    foreach(string id in new[]{"MeatPlatter", "MisthareSupreme", "Salad"}) Give(id, 20);
    Give("Wood", 50);
    Give("FineWood", 50);
    Give("BA_CatchJournal", 1, 1);
    // Food is cleared first so exactly these three dishes are active. UpdateFood runs with zero
    // elapsed time before the maximums are read for health and stamina.
    p.ClearFood();
    foreach(string id in new[]{"MeatPlatter", "MisthareSupreme", "Salad"}) p.EatFood(EquipmentRecord.Create(id));
    p.UpdateFood(0f, true);
    p.SetHealth(p.GetMaxHealth());
    p.m_stamina = p.GetMaxStamina();
    foreach(Skills.SkillType skill in new[]{Skills.SkillType.Spears, Skills.SkillType.Polearms, Skills.SkillType.Bows, Skills.SkillType.Swim})
      p.GetSkills().GetSkill(skill).m_level = 60f;
    p.SetGodMode(false);
    p.m_debugFly = false;
    p.GetInventory().Changed(false, false);
    boat.GetComponent<WearNTear>().Repair();
    File.WriteAllText(Path.Combine(root, "moby-playtest.txt"),
      "MOBY TEST   F11 Ishmael | F6 summon | F7 phase | F8 retreat | F9 safety | F10 boat / rescue\n" +
      "Normal damage is ON. Supplied longship, upgraded boarding pike/bow, arrows, armor and food.\n" +
      "F6 uses a real White Whale call from the inventory; the maelstrom carries your boat into the court.\n" +
      "Three health phases: 65% / 30%. Steer across a ram; keep clear of raised flukes and the breach landing circle.\n" +
      "Strike his exposed flank after attacks. Sail near the golden current and press Use to retreat.\n" +
      "F7 advances a phase for animation review only. F9 toggles player safety. F10 repairs/re-equips and returns you aboard.\n" +
      "A destroyed ship returns a wreck raft. Each launch uses a new disposable local world.\n" +
      "No public package, ordinary saves or CW-MINI changes.\n");
    log.LogInfo("[MOBY PLAYTEST] Supplied boat, real weapons and normal player damage ready.");
    File.AppendAllText(Path.Combine(root, "moby-playtest.txt"),
      "\nStart the quest: F11 visits Ishmael's sea shack. Wait for the area to load, then Use to talk. F10 returns to your original boat. F6 summons after that conversation.\nMoby is 25% larger, with 30000 base health. Final phase: three rounds, each requiring three stabs in each of three scars (27 total). Climb the ancient ropes and aim at the old harpoon shafts. Between rounds, brace through his large roll before the wounds reopen. Move uphill or crouch against the slide.\n");
  }

  /// <summary>
  /// Durability is set after quality, so the maximum is read at the final quality. A failed AddItem
  /// throws, so Prepare stops rather than continuing with a partial loadout.
  /// </summary>
  private ItemDrop.ItemData Give(string id, int amount = 1, int quality = 1) {
    ItemDrop.ItemData item = EquipmentRecord.Create(id);
    item.m_quality = quality;
    item.m_durability = item.GetMaxDurability();
    item.m_stack = amount;
    if (!player.GetInventory().AddItem(item)) throw new System.Exception("Moby test inventory full: " + id);
    return item;
  }

  internal void Controls() {
    player = Player.m_localPlayer;
    if (!player || player.IsDead()) return;
    MobySession session = MobyRealm.Active;
    // Prefers the session's boat, then the local ship. If neither exists, ship keeps its previous
    // value.
    if (session?.Boat) ship = session.Boat;
    else if (Ship.GetLocalShip()) ship = Ship.GetLocalShip();

    if (Input.GetKeyDown(KeyCode.F6) && !session) {
      // An existing call item is reused. Only when none is carried does Give create one, which
      // throws if the inventory is full.
      ItemDrop.ItemData call = player.GetInventory().GetAllItems()
        .FirstOrDefault(i => i.m_dropPrefab?.name == "BA_WhiteWhaleCall") ?? Give("BA_WhiteWhaleCall");
      MarineEncounters.Instance.RequestCall(player, call);
    }
    if (Input.GetKeyDown(KeyCode.F11) && !session) {
      if (IshmaelQuest.Site(out Vector3 site, out Quaternion rotation))
        MobySession.MovePlayer(player, site + rotation * new Vector3(0f, 1.5f, 4f),
          rotation * Quaternion.Euler(0f, 180f, 0f));
      else MobyRealm.Say("Finding a safe shoreline for Ishmael's shack. Try again shortly.");
    }
    if (Input.GetKeyDown(KeyCode.F7) && session?.Boss != null) {
      WhiteWhaleBoss boss = session.Boss;
      // Phase 1 sets health to 30000 × 0.6 = 18000 and phase 2 to 30000 × 0.25 = 7500. Both sit
      // below the 65% and 30% marks in the instructions. Phase 3 or higher leaves health
      // unchanged.
      if (boss.Phase < 3) boss.Character.SetHealth(30000f * (boss.Phase == 1 ? .6f : .25f));
      MobyRealm.Say("Test phase: " + boss.Phase);
    }
    if (Input.GetKeyDown(KeyCode.F8) && session) session.Abort();
    if (Input.GetKeyDown(KeyCode.F9)) {
      player.SetGodMode(!player.InGodMode());
      MobyRealm.Say(player.InGodMode() ? "Player safety ON" : "Player safety OFF — normal encounter damage");
    }
    if (Input.GetKeyDown(KeyCode.F10)) {
      // The coroutine starts only with no ship, no session and no return already running. Any
      // other case restores in place, and it still heals the player when a session exists without
      // a ship.
      if (!ship && !session && !returningToBoat) StartCoroutine(ReturnToBoat());
      else {
        if (ship) {
          ship.GetComponent<WearNTear>().Repair();
          MobySession.MovePlayer(player, ship.transform.TransformPoint(0, 1.5f, 0), ship.transform.rotation);
        }
        player.SetHealth(player.GetMaxHealth());
        player.m_stamina = player.GetMaxStamina();
        foreach(ItemDrop.ItemData i in player.GetInventory().GetAllItems()) i.m_durability = i.GetMaxDurability();
        MobyRealm.Say("Test hull, health, stamina and equipment restored.");
      }
    }
  }

  private IEnumerator ReturnToBoat() {
    // Blocks a second ReturnToBoat from F10. The finally block clears it when the iteration ends
    // or throws.
    returningToBoat = true;
    try {
      // RestoreBoat is stepped by hand, passing each yielded value on to Unity, so the flag stays
      // set for its whole run.
      IEnumerator restore = RestoreBoat(player, origin, boatId, boat => ship = boat);
      while (restore.MoveNext()) yield return restore.Current;
      if (ship) {
        ship.GetComponent<WearNTear>().Repair();
        player.SetHealth(player.GetMaxHealth());
        player.m_stamina = player.GetMaxStamina();
      }
    } finally { returningToBoat = false; }
  }

  internal static IEnumerator RestoreBoat(Player p, Vector3 origin, ZDOID boatId, System.Action<Ship> found) {
    // Starts 3 m above the recorded origin so the area around the boat can load. It then polls
    // every 0.2 s of real time for up to 25 s, about 125 checks, for a Ship whose ZDO id matches.
    MobySession.MovePlayer(p, origin + Vector3.up * 3f, Quaternion.identity);
    float until = Time.realtimeSinceStartup + 25f;
    Ship boat = null;
    while (Time.realtimeSinceStartup < until) {
      boat = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)
        .FirstOrDefault(s => s.GetComponent<ZNetView>().GetZDO()?.m_uid == boatId);
      if (boat) break;
      yield return new WaitForSecondsRealtime(.2f);
    }
    // On timeout, found is never called, so the caller's ship stays as it was and no boat is
    // created.
    if (!boat) { MobyRealm.Say("The original boat is still loading or has been lost. No duplicate was created."); yield break; }
    MobySession.MovePlayer(p, boat.transform.TransformPoint(0, 1.5f, 0), boat.transform.rotation);
    found(boat);
  }
}
