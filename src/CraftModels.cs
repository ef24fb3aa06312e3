/*
 * These enums list the states, cues, attacks, sounds, scar inks and materials for fishing, rigs,
 * voyages, hunts and sea creatures. IHuntStore sets the storage contract for hunt ledgers. No enum
 * gives explicit values, so declaration order fixes each member's underlying integer.
 */
using UnityEngine;

namespace BetterAngling;
internal enum HuntPhase {Preparing,Arena,Returning,Closed}
internal enum HuntClue {Unmet,Warning,Wreck,SpiritSpout,Prophecy,Harpoon}
/// <summary>
/// Load fetches a HuntLedger by a long world identifier; Save writes a ledger back.
/// </summary>
internal interface IHuntStore {HuntLedger Load(long world);void Save(HuntLedger ledger);}
internal enum FishingCue {None,Bite,Calm,Struggling}
internal enum HeavyRodCue {None,Waiting,Reel,Struggling,Land,Snapped,Escaped}
internal enum MarineKind {Squid,Whale,Moby}
internal enum MobyPhase {Arrival,Circling,Sounding,Warning,Charge,Recovery,Retreat}
internal enum OrcaAttack {Bite,Tail,Breach,IceGrab}
internal enum OrcaSound {Warning,Impact,Breath,Hurt,Death,Splash}
internal enum OrcaState {Cruise,Pursue,Windup,Strike,Recover,Dive,Dying}
internal enum RigMaterialKind {Wood,Metal,Rope}
internal enum RigStation {Harpoon,Net}
internal enum ScarInk {Rose,Pale,Shadow,Flushed,Nick,Split,Scuff,Wood,Grain,Splinter,Iron,Rust}
internal enum SquidDiveResult {Allowed,Waiting,Held}
internal enum SquidPose {Hover,Swim,Windup,Strike,Recover,Escape,Dying}
internal enum SquidSound {Engage,ArmSweep,ImpactA,ImpactB,Retreat,Struggle,CrushingGrip}
internal enum SquidStage {Roam,Dive,Cross,Rise,Surface,Retreat,Cooldown,Approach,Turn,Grip}
internal enum VoyageStatus {Sailing,Admission,Interrupted,Finished}
internal enum WhaleAttack {Ram,Tail,Bite,Breach}
internal enum WhaleStage {Cruise,Surface,Dive,Stalk,Attack,Recovery,Withdraw}
/// <summary>
/// WhiteWhaleBoss.Move holds one of these, and the damage patch passes it to
/// MobyRealmRules.Weakness.
/// </summary>
internal enum WhiteWhaleMove {Circle,Ram,Jaw,Tail,Dive,Breach,Recover,Dead,BoardingApproach,Boarding}
