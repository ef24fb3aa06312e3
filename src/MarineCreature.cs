/*
 * Runs three kinds of sea creature from one component: a phase-timed Moby boss, a squid, and a
 * whale. Nearly all of their state is kept under named keys in the creature's shared ZDO, so
 * whichever peer owns the view can carry the behaviour on. FixedUpdate first does collision and
 * pitch upkeep on every peer. On the owner it then gathers about 0.2 s of time and hands it to
 * Boss, to the squid's duel, swimmer-hunt and ship-ambush stages, or to the whale's stalk, attack
 * and recovery stages. Turns are eased through QueueTurn, StepTurn and ApplyTurn. A harpooned
 * squid asks the line holder's machine for leave to dive through a request and reply RPC pair.
 */
using System;
using System.Linq;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// One component serves all three creature kinds. Kind decides which blocks run, so most methods
/// below belong to one kind and assume the caller has already checked it.
/// </summary>
public sealed class MarineCreature : MonoBehaviour
{
    /// <summary>
    /// Stored as an int and cast to MarineKind by Kind. A value with no matching enum member passes
    /// the cast unchanged and matches none of the kind checks below.
    /// </summary>
    public int Species;
    internal MarineKind Kind => (MarineKind)Species;
    /// <summary>
    /// These key strings name fields in the creature's ZDO. Every peer reads the same names, so a
    /// renamed key leaves stored creatures reading the GetX default instead of their saved value.
    /// </summary>
    internal const string PhaseKey = "BA_moby_phase";
    internal const string EndKey = "BA_moby_phaseEnd";
    internal const string TargetKey = "BA_moby_ship";
    internal const string ArenaKey = "BA_moby_arena";
    internal const string CycleKey = "BA_moby_cycle";
    internal Character Character;
    internal ZNetView View;
    /// <summary>
    /// Gathers fixed-step time so the owner logic runs in steps of about 0.2 s rather than on every
    /// physics step.
    /// </summary>
    private float _tick;
    /// <summary>
    /// Local Time.time before which Update skips the journal check. This keeps the check to once
    /// every 5 s.
    /// </summary>
    private float _observeAt;
    /// <summary>
    /// The handlers are kept in fields so that OnDestroy removes the same delegates that Start
    /// added.
    /// </summary>
    private Action<float, Character> _damaged;
    private Action _died;
    /// <summary>
    /// Null when the view is missing or invalid. Nearly every accessor below reads null as having
    /// no state and returns a default.
    /// </summary>
    internal ZDO Data => View != null && View.IsValid() ? View.GetZDO() : null;
    /// <summary>
    /// With no ZDO this reports Arrival. With a ZDO but no stored phase, GetInt gives 0 and the
    /// cast returns whichever MobyPhase has that value.
    /// </summary>
    internal MobyPhase Phase => Data == null ? MobyPhase.Arrival : (MobyPhase)Data.GetInt(PhaseKey);
    /// <summary>
    /// Checked in order: Moby depth by phase, then whale depth by stage, then a duelling squid,
    /// then a squid chasing a swimmer at a fixed 0.9, then the squid's stage depth. FixedUpdate
    /// writes the result into m_swimDepth on every owner step.
    /// </summary>
    internal float CurrentDepth => Kind == MarineKind.Moby ? MarineRules.Depth(Phase)
                                 : Kind == MarineKind.Whale ? WhaleDepth
                                 : SquidDuelling ? SquidDuelDepth
                                 : SquidHuntingSwimmer ? 0.9f
                                 : SquidDepth;

    /// <summary>
    /// Caches the components that later code uses. Most paths dereference Character and View
    /// without a null check, so this must run before them.
    /// </summary>
    internal void Awake()
    {
        Character = GetComponent<Character>();
        View = GetComponent<ZNetView>();
    }

    /// <summary>
    /// RPCs are bound before anything else so that dive requests can be received at once. The audio
    /// components are not added in batch mode, where no one listens.
    /// </summary>
    private void Start()
    {
        BindSquidDive();
        if (Kind != MarineKind.Moby)
            gameObject.AddComponent<MarineTurnDriver>();
        if (Kind == MarineKind.Squid && !Application.isBatchMode)
            gameObject.AddComponent<SquidAudio>();
        if (Kind == MarineKind.Whale && !Application.isBatchMode)
            gameObject.AddComponent<WhaleAudio>();
        _damaged = OnDamaged;
        _died = OnDeath;
        Character.m_onDamaged += _damaged;
        Character.m_onDeath += _died;
        // Only the owner starts a Moby encounter, and only when there is no WhiteWhaleBoss and no
        // end time is stored yet. A creature whose encounter is already running keeps its phase
        // when it is loaded again.
        if (GetComponent<WhiteWhaleBoss>() == null && Data != null && View.IsOwner() && Kind == MarineKind.Moby && Data.GetLong(EndKey, 0) == 0)
        {
            // The nearest crewed ship becomes the target. With no crewed ship the target is
            // ZDOID.None and the arena is the creature's own position.
            var nearest = Ships().OrderBy(s => Vector3.Distance(s.transform.position, transform.position)).FirstOrDefault();
            Data.Set("BA_moby_development", true);
            InitializeEncounter(nearest != null ? nearest.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None, nearest != null ? nearest.transform.position : transform.position);
        }
    }

    /// <summary>
    /// Lists ships that have a live fishing rig with data and at least one living player aboard.
    /// Distinct removes repeats when several rigs belong to one ship.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<Ship> Ships() =>
        ShipFishingRig.All.Where(r => r != null && r.Ship != null && r.Data != null && r.Ship.m_players.Any(p => p != null && !p.IsDead()))
            .Select(r => r.Ship).Distinct();

    /// <summary>
    /// Stamps lastCrew with the present time so the 60 s absence timer in Boss starts fresh.
    /// SetPhase then writes a nonzero end time, which stops Start from starting the encounter
    /// again.
    /// </summary>
    internal void InitializeEncounter(ZDOID ship, Vector3 arena)
    {
        Data.Set(TargetKey, ship);
        Data.Set(ArenaKey, arena);
        Data.Set("BA_moby_lastCrew", Now);
        SetPhase(MobyPhase.Arrival);
    }

    /// <summary>
    /// This is network time in DateTime ticks, 10,000,000 to the second. Every "/ 10000000.0" in
    /// this class turns a tick difference into seconds.
    /// </summary>
    private static long Now => ZNet.instance.GetTime().Ticks;
    /// <summary>
    /// Math.Max keeps a zero max health from dividing by zero. With no Character the fraction
    /// counts as full health.
    /// </summary>
    private float HealthFraction => Character == null ? 1 : Character.GetHealth() / Math.Max(1, Character.GetMaxHealth());

    /// <summary>
    /// A Moby run by WhiteWhaleBoss gets no work here at all. Duel collisions and travel pitch come
    /// before the owner check because they change local physics and presentation on every peer.
    /// </summary>
    private void FixedUpdate()
    {
        if (Kind == MarineKind.Moby && GetComponent<WhiteWhaleBoss>() != null)
            return;
        UpdateDuelBodyContacts();
        UpdateTravelPitch(Time.fixedDeltaTime);
        if (Data == null || !View.IsOwner() || Character == null || Character.IsDead()) return;
        // Squid and whale are kept at level 3 or below, and the health fraction is kept across the
        // change. Example: 600 of 1000 health is 0.6. If max health falls to 400 at level 3,
        // health is set to 240.
        if (Kind != MarineKind.Moby && Character.GetLevel() > 3)
        {
            float fraction = Character.GetHealth() / Mathf.Max(1, Character.GetMaxHealth());
            Character.SetLevel(3);
            Character.SetHealth(Character.GetMaxHealth() * fraction);
        }
        // Nothing runs until 0.2 s has gathered. The step passed on is then capped at 0.3 s, so a
        // long hitch of 0.5 s is handled as a 0.3 s step.
        _tick += Time.fixedDeltaTime;
        if (_tick < 0.2f) return;
        float dt = Math.Min(_tick, 0.3f); _tick = 0; Character.m_swimDepth = CurrentDepth;
        // A squid tries the duel first. SquidDuel returns true when it used the step, which
        // includes the step where the duel ends, so the ambush and wander logic run only when
        // there is no duel.
        if (Kind == MarineKind.Moby) Boss(dt);
        else if (Kind == MarineKind.Squid ? !SquidDuel(dt) : true) { if (Kind == MarineKind.Squid) SquidTick(dt); else WhaleTick(dt); }
    }

    // Records a sighting in the local player's journal while they are near the creature.
    private void Update()
    {
        // This runs only on the client that has a local player, within 75 m of the creature and at
        // most every 5 s. Only the first sighting of each kind's journal entry is written, and it
        // is tagged with this creature's ZDO id.
        var player = Player.m_localPlayer;
        if (Data == null || player == null || player.IsDead() || Time.time < _observeAt ||
            Vector3.Distance(player.transform.position, transform.position) > 75) return;
        _observeAt = Time.time + 5;
        var record = CatchJournal.Read(player);
        var entry = MarineEncounters.Prefab(Kind);
        if (record.Readable && !record.Entries.ContainsKey(entry))
            CatchJournal.Record(player, entry, MarineEncounters.Name(Kind), 1, 0f, 1, "Sighting",
                "sighting:" + Data.m_uid, transform.position);
    }

    /// <summary>
    /// Writes the phase and its end time, which MarineRules.Duration gives from the current health.
    /// At Warning the charge point is fixed to where the target ship is at that moment. Each Charge
    /// adds one to the cycle counter, so Boss can hit each ship once per charge.
    /// </summary>
    internal void SetPhase(MobyPhase phase)
    {
        Data.Set(PhaseKey, (int)phase);
        Data.Set(EndKey, (ZNet.instance.GetTime().AddSeconds(MarineRules.Duration(phase, HealthFraction))).Ticks);
        if (phase == MobyPhase.Warning)
        {
            var ship = TargetShip();
            Data.Set("BA_moby_chargePoint", ship != null ? ship.transform.position : Data.GetVec3(ArenaKey, transform.position));
        }
        if (phase == MobyPhase.Charge)
            Data.Set(CycleKey, Data.GetInt(CycleKey, 0) + 1);
        MarineEncounters.Instance?.WarnNearby(transform.position, MarineRules.Warning(phase));
    }

    /// <summary>
    /// Keeps the stored target while it is loaded and has a living player aboard. Otherwise it
    /// takes the nearest crewed ship within 180 m of the arena and stores it. When there is none it
    /// returns null and leaves the stored id as it was.
    /// </summary>
    private Ship TargetShip()
    {
        Ship ship = ZNetScene.instance?.FindInstance(Data.GetZDOID(TargetKey))?.GetComponent<Ship>();
        if (ship != null && ship.m_players.Any(p => p != null && !p.IsDead())) return ship;
        ship = Ships().Where(s => Vector3.Distance(s.transform.position, Data.GetVec3(ArenaKey, transform.position)) < 180)
            .OrderBy(s => Vector3.Distance(s.transform.position, transform.position)).FirstOrDefault();
        if (ship != null) Data.Set(TargetKey, ship.GetComponent<ZNetView>().GetZDO().m_uid);
        return ship;
    }

    private void Boss(float dt)
    {
        // lastCrew stays fresh while the target ship is within 220 m of the arena. After
        // 600,000,000 ticks, that is 60 s, without crew the boss retreats. The retreat check runs
        // before the end-time check, so a retreat started here already has its own end time.
        var arena = Data.GetVec3(ArenaKey, transform.position); var ship = TargetShip();
        if (ship != null && Vector3.Distance(ship.transform.position, arena) < 220) Data.Set("BA_moby_lastCrew", Now);
        if (Phase != MobyPhase.Retreat && Now - Data.GetLong("BA_moby_lastCrew", Now) > 600000000) SetPhase(MobyPhase.Retreat);
        // When no end time is stored, GetLong returns Now and the phase moves on at once. When a
        // Retreat runs out, the object is destroyed and the step ends there.
        if (Now >= Data.GetLong(EndKey, Now)) { if (Phase == MobyPhase.Retreat) { View.Destroy(); return; } SetPhase(MarineRules.Next(Phase)); }
        Character.m_swimSpeed = MarineRules.Speed(Phase, HealthFraction);
        Character.m_swimTurnSpeed = Phase == MobyPhase.Charge ? 18 : 30;
        Vector3 destination;
        // Retreat sets a point 80 m further out from the arena on every step, so the boss keeps
        // swimming away until the phase ends.
        if (Phase == MobyPhase.Retreat) destination = transform.position + (transform.position - arena).normalized * 80;
        else if (Phase == MobyPhase.Warning || Phase == MobyPhase.Charge) destination = Data.GetVec3("BA_moby_chargePoint", arena);
        else if (Phase == MobyPhase.Recovery) { Character.SetMoveDir(Vector3.zero); return; }
        else
        {
            // The circling angle rises by 0.12 rad for each second of network time, one full
            // circle in about 52 s. The boss circles the ship, or the arena when there is none, at
            // 45 m while Sounding and at 35 m in the other circling phases.
            float angle = (float)(Now / 1e7 % 10000d) * 0.12f;
            destination = (ship != null ? ship.transform.position : arena) + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (Phase == MobyPhase.Sounding ? 45 : 35);
        }
        // During Warning the boss turns toward the charge point but holds still, and the Charge
        // phase then runs at it.
        if (Phase == MobyPhase.Warning) { Face(destination); Character.SetMoveDir(Vector3.zero); }
        else Move(destination);
        // The list is copied with ToArray before the loop. A ship is struck when it lies within 12
        // m of a point 8 m ahead of the boss. A per-ship key holds the last cycle that hit it, so
        // each ship takes one hit per charge: 90 blunt at half health or less, 65 above it.
        if (MarineRules.CanDamage(Phase)) foreach (var other in Ships().ToArray())
        {
            if (Vector3.Distance(other.transform.position, transform.position + transform.forward * 8) > 12) continue;
            var victim = other.GetComponent<ZNetView>().GetZDO();
            int cycle = Data.GetInt(CycleKey, 0); var key = "BA_moby_victim_" + victim.m_uid;
            if (Data.GetInt(key, -1) == cycle) continue;
            Data.Set(key, cycle);
            DamageBoat(other, HealthFraction <= 0.5f ? 90 : 65, 40);
        }
    }

    /// <summary>
    /// A new wander point is picked every 20 s, or when the creature is within 8 m of the old one.
    /// It is 45 m away in a random direction, or 30 m behind the current facing if that spot is not
    /// valid habitat. A whale keeps the swim speed set by WhaleTick. Only other kinds are set to 2.
    /// </summary>
    private void Ambient(float dt)
    {
        if (Kind != MarineKind.Whale) Character.m_swimSpeed = 2;
        Vector3 target = Data.GetVec3("BA_marine_destination", transform.position);
        if (Now >= Data.GetLong("BA_marine_wanderUntil", 0) || Vector3.Distance(target, transform.position) < 8)
        {
            var angle = UnityEngine.Random.insideUnitCircle.normalized * 45f;
            var candidate = transform.position + new Vector3(angle.x, 0, angle.y);
            target = MarineEncounters.ValidHabitat(Kind, candidate) ? candidate : transform.position - transform.forward * 30f;
            Data.Set("BA_marine_destination", target);
            Data.Set("BA_marine_wanderUntil", ZNet.instance.GetTime().AddSeconds(20).Ticks);
        }
        if (Kind == MarineKind.Squid) SwimSquidMantleFirst(target, dt, 2f);
        else if (Kind == MarineKind.Whale) SwimWhaleToward(target, Character.m_swimSpeed);
        else Move(target);
    }

    /// <summary>
    /// Turns only on the horizontal plane. Offsets under 0.1 m are ignored so a zero vector is
    /// never normalized.
    /// </summary>
    private void Face(Vector3 target)
    {
        var direction = target - transform.position; direction.y = 0;
        if (direction.sqrMagnitude > .01f) Character.SetLookDir(direction.normalized);
    }
    /// <summary>
    /// Stops moving within 1 m of the target, since sqrMagnitude 1 means 1 m, but still turns to
    /// face it.
    /// </summary>
    private void Move(Vector3 target)
    {
        var delta = target - transform.position; delta.y = 0; Face(target);
        Character.SetMoveDir(delta.sqrMagnitude > 1 ? delta.normalized : Vector3.zero);
    }
    /// <summary>
    /// The hull takes the full blunt damage through WearNTear. It is skipped when the ship has no
    /// WearNTear. Each living crew member takes 30 % of the damage and push, and can dodge or block
    /// it. Example: a 65 hit does 19.5 to each player.
    /// </summary>
    private void DamageBoat(Ship ship, float damage, float push)
    {
        var hit = new HitData { m_point = ship.transform.position, m_dir = (ship.transform.position - transform.position).normalized, m_pushForce = push, m_hitType = HitData.HitType.EnemyHit };
        hit.m_damage.m_blunt = damage; hit.SetAttacker(Character);
        ship.GetComponent<WearNTear>()?.Damage(hit);
        foreach (var player in ship.m_players.Where(p => p != null && !p.IsDead()).ToArray())
        {
            var personal = new HitData { m_point = player.GetCenterPoint(), m_dir = hit.m_dir, m_pushForce = push * .3f, m_dodgeable = true, m_blockable = true, m_hitType = HitData.HitType.EnemyHit };
            personal.m_damage.m_blunt = damage * .3f; personal.SetAttacker(Character);
            player.Damage(personal);
        }
    }

    private void OnDamaged(float amount, Character attacker)
    {
        // Only the owner reacts, and only to positive damage. A hit also sets a 45 s flee
        // deadline.
        if (Data == null || !View.IsOwner() || amount <= 0) return;
        Data.Set("BA_marine_fleeUntil", ZNet.instance.GetTime().AddSeconds(45).Ticks);
        // On a squid a hit starts the recoil and may count toward breaking a grip. On a whale the
        // attacker may become its target. A squid struck by a whale takes that whale as its duel
        // opponent.
        if (Kind == MarineKind.Squid) SquidHurt();
        if (Kind == MarineKind.Squid) DamageSquidGrip(attacker, amount);
        if (Kind == MarineKind.Whale) WhaleProvoked(attacker);
        if (Kind == MarineKind.Squid && attacker != null &&
            attacker.GetComponent<MarineCreature>()?.Kind == MarineKind.Whale)
            AcceptWhaleOpponent(attacker.GetComponent<MarineCreature>());
        // Up to 16 distinct player IDs are kept as a comma-joined list. They are handed on in the
        // kill notice in OnDeath.
        if (attacker is Player player)
        {
            var attackers = Data.GetString("BA_marine_attackers", "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            var id = player.GetPlayerID().ToString();
            if (!attackers.Contains(id) && attackers.Count < 16) { attackers.Add(id); Data.Set("BA_marine_attackers", string.Join(",", attackers)); }
        }
    }

    private void OnDeath()
    {
        // The rewarded flag lives in the ZDO, so the kill notice goes out at most once for this
        // ZDO.
        if (Data == null || !View.IsOwner() || Data.GetBool("BA_marine_rewarded")) return;
        Data.Set("BA_marine_rewarded", true);
        MarineEncounters.Instance?.NotifyKill(Kind, transform.position, Data.m_uid, Data.GetString("BA_marine_attackers", ""));
    }

    private void OnDestroy()
    {
        // Turns back on any collision pairs this squid turned off, then removes the handlers added
        // in Start.
        RestoreDuelBodyContacts();
        if (Character != null)
        { Character.m_onDamaged -= _damaged; Character.m_onDeath -= _died; }
    }

    // While duelling a whale the squid's body ignores the whale's capsule; each exemption
    // is lifted once the two bodies no longer overlap.
    private readonly System.Collections.Generic.List<Collider> _unsupportedDuelBodies = new();
    /// <summary>
    /// Looked up once, on the first call that needs it. A squid without a CapsuleCollider skips the
    /// contact upkeep.
    /// </summary>
    private CapsuleCollider _duelBody;
    /// <summary>
    /// Runs on every peer because collision pairs are set on each machine. While both animals live,
    /// the whale's capsule is ignored. Pairs already ignored are remembered so they are turned back
    /// on later. The loop runs backward so RemoveAt keeps the indices right.
    /// </summary>
    private void UpdateDuelBodyContacts()
    {
        if (Kind != MarineKind.Squid) return;
        if (_duelBody == null) _duelBody = GetComponent<CapsuleCollider>();
        if (_duelBody == null) return;
        var whale = SquidWhaleOpponent;
        var target = Character != null && !Character.IsDead() && whale != null && !whale.Character.IsDead() ? whale.GetComponent<CapsuleCollider>() : null;
        if (target != null && !Physics.GetIgnoreCollision(_duelBody, target))
        { Physics.IgnoreCollision(_duelBody, target, true); if (!_unsupportedDuelBodies.Contains(target)) _unsupportedDuelBodies.Add(target); }
        for (int i = _unsupportedDuelBodies.Count - 1; i >= 0; i--)
        {
            var other = _unsupportedDuelBodies[i];
            if (other == null) { _unsupportedDuelBodies.RemoveAt(i); continue; }
            // An ignored pair is turned back on only once the bodies no longer overlap, because
            // ComputePenetration reports the overlap that would otherwise remain.
            if (other == target || Physics.ComputePenetration(_duelBody, _duelBody.transform.position, _duelBody.transform.rotation, other, other.transform.position, other.transform.rotation, out _, out _)) continue;
            Physics.IgnoreCollision(_duelBody, other, false);
            _unsupportedDuelBodies.RemoveAt(i);
        }
    }
    private void RestoreDuelBodyContacts()
    {
        // Turns every remembered pair back on at once, with no overlap check, and empties the
        // list.
        if (_duelBody != null) foreach (var other in _unsupportedDuelBodies) if (other != null) Physics.IgnoreCollision(_duelBody, other, false);
        _unsupportedDuelBodies.Clear();
    }

    // Stamps a periodic struggle time while the duelling pair stay close together.
    // It does not alter either animal's behaviour or damage.
    private void DuelStruggleTick(MarineCreature opponent)
    {
        // Nothing is stamped when the opponent is gone or dead, during a duel break, or when the
        // pair is more than 32 m apart.
        if (opponent == null || opponent.Character.IsDead() || DuelBreaking ||
            Vector3.Distance(transform.position, opponent.transform.position) > 32) return;
        long last = Data.GetLong(StruggleKey, 0);
        // The whale stamps every 3.9 s and the squid every 3.1 s, so each side keeps its own
        // rhythm in its own ZDO.
        double period = Kind == MarineKind.Whale ? 3.9 : 3.1;
        if ((Now - last) / 10000000.0 < period) return;
        Data.Set(StruggleKey, Now);
    }

    // --- squid and whale duel -----------------------------------------------------------
    private const string OpponentKey = "BA_squid_whaleOpponent";
    /// <summary>
    /// Only the whale's ZDO stores the break start. DuelBreakAge reads it from the whale on both
    /// sides.
    /// </summary>
    internal const string DuelBreakKey = "BA_duel_breakStart";
    internal const string StruggleKey = "BA_marine_struggle";
    internal const string SwimmerKey = "BA_squid_swimmer";
    /// <summary>
    /// Resolves the stored opponent id to a loaded instance. It is null when no ZDO or scene
    /// exists, or when the whale is not loaded here.
    /// </summary>
    internal MarineCreature SquidWhaleOpponent =>
        Data != null && ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(Data.GetZDOID(OpponentKey))?.GetComponent<MarineCreature>()
            : null;
    /// <summary>
    /// Gives seconds since the whale began its duel break, or -1 when no break is stored.
    /// CommitWhaleTarget clears it to 0, which also reads as -1.
    /// </summary>
    internal double DuelBreakAge
    {
        get
        {
            var owner = Kind == MarineKind.Whale ? this : SquidWhaleOpponent;
            long started = owner?.Data?.GetLong(DuelBreakKey, 0) ?? 0;
            return started <= 0 ? -1 : (Now - started) / 10000000.0;
        }
    }
    /// <summary>
    /// True only inside the window from the break start up to WhaleMotion.DuelBreakSeconds. Both
    /// animals follow their break paths during this window.
    /// </summary>
    internal bool DuelBreaking => DuelBreakAge >= 0 && DuelBreakAge < WhaleMotion.DuelBreakSeconds;
    internal float SquidDuelDepth => DuelBreaking ? WhaleMotion.DuelSquidDepth(DuelBreakAge) : 1.1f;
    // Find open water between the start and the desired point, nearest the desired point first.
    private static Vector3 SafeDuelPoint(MarineKind kind, Vector3 start, Vector3 desired)
    {
        for (float ratio = 1; ratio >= .2f; ratio -= .2f)
        {
            var point = Vector3.Lerp(start, desired, ratio);
            if (MarineEncounters.ValidHabitat(kind, point)) return point;
        }
        return start;
    }
    /// <summary>
    /// Called on the whale. The away direction runs from the squid to the whale on the horizontal
    /// plane, or backward from the whale when they are stacked. The lateral axis is at right angles
    /// to it.
    /// </summary>
    private void BeginDuelBreak(MarineCreature squid)
    {
        var away = transform.position - squid.transform.position; away.y = 0;
        away = away.sqrMagnitude > .1f ? away.normalized : -transform.forward;
        var lateral = Vector3.Cross(Vector3.up, away);
        Data.Set(DuelBreakKey, Now);
        // The hit count is saved here so that Recovery counts only the hits made since this break.
        // Clearing the attack start stops a strike that was under way.
        Data.Set("BA_duel_previousHits", Data.GetInt("BA_whale_hitCount", 0));
        // The whale heads out 20 m and the squid 22 m the other way, each with a 5 m sidestep. The
        // return points sit 15 m on either side of their midpoint. All four are checked for
        // habitat.
        Data.Set("BA_duel_whaleOut", SafeDuelPoint(MarineKind.Whale, transform.position, transform.position + away * 20f + lateral * 5f));
        Data.Set("BA_duel_squidOut", SafeDuelPoint(MarineKind.Squid, squid.transform.position, squid.transform.position - away * 22f - lateral * 5f));
        var middle = (transform.position + squid.transform.position) * .5f;
        Data.Set("BA_duel_whaleReturn", SafeDuelPoint(MarineKind.Whale, transform.position, middle + away * 15f - lateral * 4f));
        Data.Set("BA_duel_squidReturn", SafeDuelPoint(MarineKind.Squid, squid.transform.position, middle - away * 15f + lateral * 4f));
        // The clash clock is set to the end of the break, so the 24 s and 19 s clash limits in
        // WhaleTick count from then.
        Data.Set("BA_duel_clashStart", ZNet.instance.GetTime().AddSeconds(WhaleMotion.DuelBreakSeconds).Ticks);
        Data.Set(WhaleAttackKey, 0L);
    }
    /// <summary>
    /// During the break the whale swims to its out point for the first 9 s and then to its return
    /// point. Speed is 0.9 × distance, clamped to 3.5–5.3. At 4 m that gives 3.6, and at 10 m it is
    /// capped at 5.3.
    /// </summary>
    private bool WhaleDuelBreak(MarineCreature squid, float dt)
    {
        if (!DuelBreaking) return false;
        var destination = Data.GetVec3(DuelBreakAge < 9 ? "BA_duel_whaleOut" : "BA_duel_whaleReturn", transform.position);
        var offset = destination - transform.position; offset.y = 0;
        // Turn speed is set to zero because SwimWhaleToward steers through QueueTurn.
        Character.m_swimDepth = 0.9f; Character.m_swimTurnSpeed = 0;
        SwimWhaleToward(destination, Mathf.Clamp(offset.magnitude * .9f, 3.5f, 5.3f));
        return true;
    }

    internal void AcceptWhaleOpponent(MarineCreature whale)
    {
        // Only the owning, living squid accepts, and only a whale. The first opponent holds until
        // the duel is cleared. A call made on a peer that does not own the squid does nothing.
        if (Kind != MarineKind.Squid || Data == null || !View.IsOwner() || Character.IsDead() || whale?.Kind != MarineKind.Whale) return;
        if (Data.GetZDOID(OpponentKey) != ZDOID.None) return;
        Data.Set(OpponentKey, whale.Data.m_uid);
        // Sets the duel deadline, the origin used for the 200 m leash, and a first strike that is
        // allowed at once. Setting Roam drops any ambush that was under way.
        Data.Set("BA_squid_duelUntil", ZNet.instance.GetTime().AddSeconds(WhaleMotion.DuelCommitmentSeconds).Ticks);
        Data.Set("BA_squid_duelOrigin", transform.position);
        Data.Set("BA_squid_duelNext", Now);
        SetSquidStage(SquidStage.Roam);
        Data.Set("BA_squid_click", Now);
    }
    internal bool SquidDuelling => Data != null && Data.GetZDOID(OpponentKey) != ZDOID.None;
    /// <summary>
    /// Ends the duel and still returns true when the whale is gone or dead, the deadline has
    /// passed, the pair is over 140 m apart, or the squid is over 200 m from where the duel began.
    /// It then waits 30 s before the next ambush and retreats.
    /// </summary>
    private bool SquidDuel(float dt)
    {
        if (!SquidDuelling) return false;
        var whaleObject = ZNetScene.instance.FindInstance(Data.GetZDOID(OpponentKey));
        var whale = whaleObject != null ? whaleObject.GetComponent<MarineCreature>() : null;
        if (whale == null || whale.Kind != MarineKind.Whale || whale.Character.IsDead() ||
            Now > Data.GetLong("BA_squid_duelUntil", 0) || Vector3.Distance(transform.position, whale.transform.position) > 140 ||
            Vector3.Distance(transform.position, Data.GetVec3("BA_squid_duelOrigin", transform.position)) > 200)
        {
            Data.Set(OpponentKey, ZDOID.None);
            Data.Set("BA_marine_nextAttack", ZNet.instance.GetTime().AddSeconds(30).Ticks);
            Data.Set(SquidAttackKey, 0L); SetSquidStage(SquidStage.Retreat); return true;
        }
        if (DuelBreaking)
        {
            // The first step that sees a new break start stamps the jet time and cancels the
            // strike. Later steps of the same break skip this.
            long whaleBreak = whale.Data.GetLong(DuelBreakKey, 0);
            if (Data.GetLong("BA_squid_seenBreak", 0) != whaleBreak)
            {
                Data.Set("BA_squid_seenBreak", whaleBreak);
                Data.Set("BA_squid_jet", Now);
                Data.Set(SquidAttackKey, 0L);
            }
            Data.Set("BA_squid_duelTravel", true);
            // From 1.5 s to 12 s into the break the squid needs leave to dive. A harpooned squid
            // that is refused, or still waiting for an answer, holds its depth instead.
            if (DuelBreakAge > 1.5 && DuelBreakAge < 12 && TrySquidDive() != SquidDiveResult.Allowed)
            {
                HoldSquidDepth(); return true;
            }
            Character.m_swimDepth = SquidDuelDepth;
            // The squid's out and return points are read from the whale's ZDO, where
            // BeginDuelBreak stored them.
            var destination = whale.Data.GetVec3(DuelBreakAge < 9 ? "BA_duel_squidOut" : "BA_duel_squidReturn", transform.position);
            SwimSquidMantleFirst(destination, dt, 5.6f, .6f);
            return true;
        }
        // Outside a break the squid keeps a 12.5 m standoff from the nearest point on the whale.
        // Turn speed is set to zero because facing goes through QueueTurn.
        Character.m_swimDepth = 1.1f; Character.m_swimTurnSpeed = 0;
        DuelStruggleTick(whale);
        var target = ClosestTarget(whale.gameObject, transform.position);
        var offset = target - transform.position; offset.y = 0;
        var direction = offset.sqrMagnitude > .01f ? offset.normalized : transform.forward;
        var standoff = target - direction * 12.5f;
        double age = (Now - Data.GetLong(SquidAttackKey, 0)) / 10000000.0;
        bool inStrike = Data.GetLong(SquidAttackKey, 0) > 0 && age < 4.5;
        bool travelling = Data.GetBool("BA_squid_duelTravel");
        // Hysteresis decides travel. Under 14 m, or while striking, the squid stops travelling. At
        // 16 m or more it travels. Between the two it keeps the last state, so at 15 m nothing
        // changes.
        if (inStrike || offset.magnitude < 14) travelling = false;
        else if (offset.magnitude >= 16) travelling = true;
        Data.Set("BA_squid_duelTravel", travelling);
        if (travelling)
        {
            SwimSquidMantleFirst(standoff, dt, 4.5f, .6f);
        }
        else
        {
            Character.SetMoveDir(Vector3.zero); FaceSquid(whale.Character.GetCenterPoint(), dt);
        }
        // A strike starts when the squid is still, within 16 m, facing the whale within about
        // 11.5° (dot above 0.98) and past its 6 s cooldown. The aim is the point on the whale
        // nearest a spot 12 m ahead.
        if (!inStrike && !travelling && offset.magnitude < 16 && Vector3.Dot(transform.forward, direction) > .98f && Now >= Data.GetLong("BA_squid_duelNext", 0))
        {
            Data.Set(SquidAttackKey, Now);
            Data.Set(SquidAimKey, ClosestTarget(whale.gameObject, transform.position + transform.forward * 12));
            Data.Set("BA_squid_contactDone", false);
            Data.Set("BA_squid_duelNext", ZNet.instance.GetTime().AddSeconds(6).Ticks);
            age = 0;
        }
        // ContactDue decides the single contact moment of each strike. The club points of the two
        // striking limbs are taken from model space into the world. The first point within 1.092 m
        // of the whale lands the hit.
        if (SquidMotion.ContactDue(Now / 10000000.0, Data.GetLong(SquidAttackKey, 0) / 10000000.0, Data.GetBool("BA_squid_contactDone")))
        {
            Data.Set("BA_squid_contactDone", true);
            var localAim = SquidLocalAim(Data.GetVec3(SquidAimKey, whale.transform.position)); bool touched = false; Vector3 impact = Vector3.zero;
            for (int limb = 0; limb < 2 && !touched; limb++)
                foreach (var point in SquidLimb.StrikeClub(limb, localAim))
                {
                    var modelPoint = SquidModelPoint(point);
                    var contact = ClosestTarget(whale.gameObject, modelPoint);
                    if (Vector3.Distance(modelPoint, contact) < 1.092f) { touched = true; impact = contact; break; }
                }
            if (touched)
            {
                // The grapple stamp takes the strike's start time. The hit does 95 blunt, scaled
                // by the squid's level multiplier.
                Data.Set("BA_squid_grapple", Data.GetLong(SquidAttackKey, 0)); var hit = new HitData { m_point = impact, m_dir = direction, m_hitType = HitData.HitType.EnemyHit };
                hit.m_damage.m_blunt = 95f * SquidEcology.DamageMultiplier(Character.GetLevel()); hit.SetAttacker(Character);
                whale.Character.Damage(hit); Data.Set("BA_squid_hitCount", Data.GetInt("BA_squid_hitCount", 0) + 1); Data.Set("BA_squid_impactPoint", impact); Data.Set("BA_squid_impact", Now);
            }
        }
        return true;
    }

    internal bool SquidHuntingSwimmer => Data != null && Data.GetZDOID(SwimmerKey) != ZDOID.None;
    private float _swimmerScan;

    /// <summary>
    /// Picks the nearest living player within the radius who is swimming off the ground and not
    /// teleporting, not attached to a ship, and not at a position IshmaelRefuge.Shelters covers.
    /// </summary>
    internal Player NearbySwimmer(float radius) =>
        Player.GetAllPlayers()
            .Where(p => p != null && !p.IsDead() && !p.IsTeleporting() && p.IsSwimming() && !p.IsOnGround() &&
                        !p.IsAttachedToShip() && !IshmaelRefuge.Shelters(p.transform.position) &&
                        Vector3.Distance(p.transform.position, transform.position) < radius)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position))
            .FirstOrDefault();

    /// <summary>
    /// The stored swimmer is dropped when they leave the water, board, become sheltered or get more
    /// than 45 m away. A new search for a swimmer within 30 m runs at most once a second. Returning
    /// false lets SquidTick carry on with ships and wandering.
    /// </summary>
    private bool HuntSquidSwimmer(float dt)
    {
        var target = Data.GetZDOID(SwimmerKey) == ZDOID.None ? null
            : ZNetScene.instance.FindInstance(Data.GetZDOID(SwimmerKey))?.GetComponent<Player>();
        if (target == null || target.IsDead() || !target.IsSwimming() || target.IsOnGround() ||
            target.IsAttachedToShip() || IshmaelRefuge.Shelters(target.transform.position) ||
            Vector3.Distance(target.transform.position, transform.position) > 45)
        {
            Data.Set(SwimmerKey, ZDOID.None); target = null;
            if (Time.time >= _swimmerScan)
            {
                _swimmerScan = Time.time + 1;
                // The search range is smaller than the 45 m leash, so a swimmer who was just
                // picked is not dropped on the next step.
                target = NearbySwimmer(30);
                if (target != null)
                {
                    Data.Set(SwimmerKey, target.GetZDOID()); Data.Set(SquidAttackKey, 0L);
                    Data.Set("BA_squid_click", Now);
                }
            }
        }
        if (target == null) return false;
        Character.m_swimDepth = 0.9f;
        var point = target.GetCenterPoint(); var offset = point - transform.position; offset.y = 0;
        double age = (Now - Data.GetLong(SquidAttackKey, 0)) / 10000000.0;
        bool inStrike = Data.GetLong(SquidAttackKey, 0) > 0 && age < 4.5;
        // Out of strike and more than 14 m away, the squid rushes mantle first at up to 6.3 and
        // stops at 12 m. Closer in, it turns to the swimmer and creeps forward at 3.5 only while
        // aimed within about 20° and farther than 10 m.
        if (!inStrike && offset.magnitude > 14) { SwimSquidMantleFirst(point, dt, 6.3f, 12); return true; }
        Character.m_swimTurnSpeed = 0; FaceSquid(point, dt);
        bool aimed = Vector3.Dot(transform.forward, offset.normalized) > .94f;
        Character.m_swimSpeed = 3.5f; Character.SetMoveDir(!inStrike && offset.magnitude > 10 && aimed ? offset.normalized : Vector3.zero);
        // A strike starts within 13 m, at most every 5 s. The aim is locked to the swimmer's
        // centre at that moment.
        if (!inStrike && aimed && offset.magnitude <= 13 && Now >= Data.GetLong("BA_swimmer_nextStrike", 0))
        {
            Data.Set(SquidAttackKey, Now); Data.Set(SquidAimKey, point);
            Data.Set("BA_swimmer_hit", false); Data.Set("BA_swimmer_nextStrike", ZNet.instance.GetTime().AddSeconds(5).Ticks);
            age = 0;
        }
        // Between 2.05 s and 2.8 s into the strike, the nearest club point is measured. Under 1.4
        // m it lands one dodgeable, blockable hit of 40 × the level multiplier with push 8, and
        // the hit flag stops a second one.
        if (age >= 2.05 && age < 2.8 && !Data.GetBool("BA_swimmer_hit"))
        {
            var localAim = SquidLocalAim(Data.GetVec3(SquidAimKey, point));
            float distance = float.MaxValue;
            for (int limb = 0; limb < 2; limb++)
                foreach (var p in SquidLimb.StrikeClub(limb, localAim))
                {
                    var modelPoint = SquidModelPoint(p);
                    distance = Mathf.Min(distance, Vector3.Distance(modelPoint, ClosestTarget(target.gameObject, modelPoint)));
                }
            if (distance < 1.4f)
            {
                Data.Set("BA_swimmer_hit", true); Data.Set("BA_swimmer_hitCount", Data.GetInt("BA_swimmer_hitCount", 0) + 1);
                var hit = new HitData { m_point = point, m_dir = offset.normalized, m_pushForce = 8, m_dodgeable = true,
                    m_blockable = true, m_hitType = HitData.HitType.EnemyHit };
                hit.m_damage.m_blunt = 40f * SquidEcology.DamageMultiplier(Character.GetLevel());
                hit.SetAttacker(Character); target.Damage(hit);
            }
        }
        return true;
    }

    internal float TravelPitch { get; private set; }

    /// <summary>
    /// Runs on every peer so the pitch looks the same everywhere. A whale pitches whenever it is
    /// not attacking. A squid pitches in its travelling stages and during a duel break.
    /// </summary>
    private void UpdateTravelPitch(float dt)
    {
        if (Character == null || Data == null || Kind == MarineKind.Moby)
            return;
        bool squidTravel = Kind == MarineKind.Whale
            ? WhaleStageValue != WhaleStage.Attack
            : DuelBreaking ||
              SquidStageValue == SquidStage.Dive ||
              SquidStageValue == SquidStage.Cross ||
              SquidStageValue == SquidStage.Rise ||
              SquidStageValue == SquidStage.Cooldown ||
              SquidStageValue == SquidStage.Retreat;
        bool travelling = squidTravel;
        Vector3 velocity = Character.GetVelocity();
        float horizontal = new Vector2(velocity.x, velocity.z).magnitude;
        // The squid's vertical term is never positive, so the squid only tilts one way. The
        // horizontal floor of 2 keeps a slow drift from looking steep. Example: a whale rising at
        // 1 with horizontal speed 0.5 gives atan2(−1, 2), about −26.6°.
        float vertical = Kind == MarineKind.Squid ? -Mathf.Abs(velocity.y) : -velocity.y;
        float desired = travelling && !Character.IsDead()
            ? Mathf.Atan2(vertical, Mathf.Max(2, horizontal)) * Mathf.Rad2Deg
            : 0;
        // A travelling squid sinking faster than 0.8 goes straight to the −78° limit.
        if (travelling && Kind == MarineKind.Squid && !Character.IsDead() && velocity.y < -.8f)
            desired = -78;
        float limit = Kind == MarineKind.Squid ? 78 : 52;
        // Pitch is limited to ±78° for a squid and ±52° for a whale. It eases toward the target by
        // 1 − e^(−3dt), about 5.8 % per 0.02 s step.
        TravelPitch = Mathf.Lerp(TravelPitch, Mathf.Clamp(desired, -limit, limit), 1 - Mathf.Exp(-dt * 3));
    }

    // --- turn arbitration --------------------------------------------------------------
    // The requested heading is eased toward at a bounded rate rather than snapped to.
    private float _turnTarget;
    /// <summary>
    /// The maximum turn rate in degrees per second. The expiry is set 0.32 s after the latest
    /// request, so turning stops soon after requests stop coming.
    /// </summary>
    private float _turnRate;
    private float _turnUntil;
    /// <summary>
    /// The eased yaw and its SmoothDampAngle velocity. They carry on between requests while a turn
    /// is active.
    /// </summary>
    private float _turnYaw;
    private float _turnVelocity;
    private bool _turning;

    /// <summary>
    /// True while this peer owns the creature and an eased turn is active.
    /// </summary>
    internal bool DrivesTurn =>
        _turning && Data != null &&
        View.IsOwner();

    /// <summary>
    /// Offsets under 0.1 m are ignored. Setting m_swimTurnSpeed to zero keeps the character's own
    /// turning from fighting the eased turn. A new turn starts from the body's current yaw with no
    /// turning speed.
    /// </summary>
    internal void QueueTurn(Vector3 target, float degrees)
    {
        var offset = target - transform.position; offset.y = 0;
        if (offset.sqrMagnitude < .01f) return;
        Character.m_swimTurnSpeed = 0;
        _turnTarget = Quaternion.LookRotation(offset).eulerAngles.y;
        _turnRate = degrees; _turnUntil = Time.time + .32f;
        if (!_turning)
        {
            _turning = true;
            _turnYaw = Character.m_body.rotation.eulerAngles.y;
            _turnVelocity = 0;
        }
        // Also sets the look direction at once, so callers that read the look direction see the
        // target straight away.
        Face(target);
    }

    /// <summary>
    /// The whale's forward drive is applied first, so it keeps going even when no turn is active.
    /// </summary>
    internal void StepTurn(float dt)
    {
        DriveWhaleForward();
        if (!_turning) return;
        // The turn is cancelled when it expires, when ownership is lost, on death, or during a
        // whale breach, where MoveBreach positions the body itself.
        if (Data == null || !View.IsOwner() || Character.IsDead() || Time.time > _turnUntil ||
            (Kind == MarineKind.Whale && WhaleStageValue == WhaleStage.Attack &&
             WhaleAttackValue == WhaleAttack.Breach))
        { _turning = false; _turnVelocity = 0; return; }
        float before = _turnYaw;
        // Eases toward the target with a 0.22 s smoothing time and at most _turnRate degrees per
        // second. The step is capped at 0.05 s so a long frame does not jump.
        float authored = Mathf.SmoothDampAngle(
            _turnYaw, _turnTarget, ref _turnVelocity, .22f, _turnRate, Mathf.Min(dt, .05f));
        if (Kind == MarineKind.Whale)
        {
            // A whale turns no faster than its forward speed allows.
            Vector3 velocity = Character.m_body.linearVelocity; velocity.y = 0;
            // Only forward speed counts, and backing up counts as zero, so a still whale cannot
            // turn. Example: 4.5 m/s forward with divisor 9 allows 0.5 rad/s, about 28.6°/s. With
            // divisor 4.5 while hunting a squid it allows twice that.
            float forward = Mathf.Max(0, Vector3.Dot(velocity, Character.m_body.rotation * Vector3.forward));
            authored = Mathf.MoveTowardsAngle(
                before, authored,
                (forward / (WhaleHuntingSquid ? 4.5f : 9f)) * Mathf.Rad2Deg * dt);
        }
        _turnYaw = authored; ApplyTurn();
    }

    /// <summary>Applies the current eased heading to the body without advancing it.</summary>
    internal void ApplyTurn()
    {
        // The same cancel conditions as StepTurn, apart from the expiry, so a turn that has
        // stopped is never applied.
        if (!_turning || Data == null || !View.IsOwner() || Character.IsDead() ||
            (Kind == MarineKind.Whale && WhaleStageValue == WhaleStage.Attack &&
             WhaleAttackValue == WhaleAttack.Breach))
            return;
        // Interpolation smooths the yaw between physics steps. MoveRotation sets yaw only, with
        // zero pitch and roll on the body.
        Character.m_body.interpolation = RigidbodyInterpolation.Interpolate;
        Character.m_body.MoveRotation(Quaternion.Euler(0, _turnYaw, 0));
    }

    // --- squid stages ------------------------------------------------------------------
    internal const string SquidAttackKey = "BA_squid_attack";
    internal const string SquidHurtKey = "BA_squid_hurt";
    internal const string SquidDeathKey = "BA_squid_death";
    internal const string SquidAimKey = "BA_squid_aim";
    internal const string SquidStageKey = "BA_squid_stage";
    internal const string SquidStageStartKey = "BA_squid_stageStart";
    /// <summary>
    /// With no ZDO the stage is Roam. With no stored stage it is whichever SquidStage has value 0.
    /// </summary>
    internal SquidStage SquidStageValue => Data == null ? SquidStage.Roam : (SquidStage)Data.GetInt(SquidStageKey);
    /// <summary>
    /// With no stored stage start, GetLong returns Now and the age is 0.
    /// </summary>
    internal double SquidStageAge => Data != null && ZNet.instance != null ? (Now - Data.GetLong(SquidStageStartKey, Now)) / 10000000.0 : 0;
    /// <summary>
    /// Retreat depth is a curve from the depth saved when the retreat began, 0.65 by default. Every
    /// other stage uses the stage's own depth curve.
    /// </summary>
    internal float SquidDepth =>
        SquidStageValue == SquidStage.Retreat
            ? SquidMotion.RetreatDepth(Data?.GetFloat("BA_squid_retreatDepth", .65f) ?? .65f, SquidStageAge)
            : SquidMotion.SwimDepth(SquidStageValue, SquidStageAge);
    /// <summary>
    /// While duelling the lift is 0 during travel and 1 when holding. Otherwise it follows the
    /// stage curve, and it is 0 with no ZDO.
    /// </summary>
    internal float SquidLift =>
        Data != null
            ? SquidDuelling
                ? Data.GetBool("BA_squid_duelTravel") ? 0 : 1
                : SquidMotion.Lift(SquidStageValue, SquidStageAge)
            : 0;

    // Pitch the whole model; these are presentation angles only.
    private float SquidRecoil => Data != null ? SquidMotion.HurtPulse((Now - Data.GetLong(SquidHurtKey, 0)) / 10000000.0) : 0;

    /// <summary>
    /// Pitch in degrees is TravelPitch − 18 × lift + 7 × recoil. Both the aim mapping and the club
    /// points below depend on it.
    /// </summary>
    private Quaternion SquidPresentationRotation =>
        Quaternion.Euler(TravelPitch - SquidLift * 18f + SquidRecoil * 7f, 0, 0);

    /// <summary>
    /// The exact inverse of SquidModelPoint. It takes the world point into local space, removes the
    /// recoil offset, undoes the presentation rotation and divides by the model scale of 2.1. So
    /// SquidModelPoint(SquidLocalAim(w)) gives w back.
    /// </summary>
    internal Vector3 SquidLocalAim(Vector3 world) =>
        Quaternion.Inverse(SquidPresentationRotation) * (transform.InverseTransformPoint(world) - new Vector3(0, 0, -SquidRecoil * .22f)) / 2.1f;

    /// <summary>
    /// Takes a club point from unscaled model space back into the world with the same pose. Contact
    /// tests therefore measure against the limb as it is drawn.
    /// </summary>
    internal Vector3 SquidModelPoint(Vector3 local) =>
        transform.TransformPoint(SquidPresentationRotation * (local * 2.1f) + new Vector3(0, 0, -SquidRecoil * .22f));
    /// <summary>
    /// Every hit stamps the recoil time. Only a roaming squid also cancels its strike, stores a
    /// backward escape direction and stamps the jet. It then waits 2.4 s before the next ambush,
    /// and SquidTick makes it flee for 1.4 s.
    /// </summary>
    internal void SquidHurt()
    {
        Data.Set(SquidHurtKey, Now);
        if (SquidStageValue != SquidStage.Roam) return;
        Data.Set(SquidAttackKey, 0L); Data.Set("BA_squid_escapeDir", -transform.forward); Data.Set("BA_squid_jet", Now);
        Data.Set("BA_marine_nextAttack", ZNet.instance.GetTime().AddSeconds(2.4).Ticks);
    }

    // --- ship ambush ---------------------------------------------------------------------
    private void SquidTick(float dt)
    {
        // Times are in seconds of network time. A hurt value of 0 means the squid has never been
        // hit.
        double seconds = Now / 10000000.0;
        double hurt = Data.GetLong(SquidHurtKey, 0) / 10000000.0;
        // Any stage but Roam belongs to the ship ambush, which handles the whole step.
        if (SquidStageValue != SquidStage.Roam) { SquidAmbush(dt, seconds); return; }
        // For 1.4 s after a hit, a roaming squid darts along its escape direction at 5.5.
        if (hurt > 0 && seconds - hurt < 1.4)
        { Character.m_swimTurnSpeed = 0; Character.m_swimSpeed = 5.5f; Character.SetMoveDir(Data.GetVec3("BA_squid_escapeDir", -transform.forward)); return; }
        // Swimmers come before ships. An ambush only starts when there is no swimmer to hunt.
        if (HuntSquidSwimmer(dt)) return;
        Character.m_swimTurnSpeed = 38;
        var nearest = Ships().OrderBy(s => Vector3.Distance(s.transform.position, transform.position)).FirstOrDefault();
        // A crewed ship within 32 m starts an ambush once the nextAttack cooldown has passed.
        // Otherwise the squid rests during the first 5 s of every 20 s of network time and wanders
        // for the rest.
        if (nearest != null && Vector3.Distance(nearest.transform.position, transform.position) < 32 && Now > Data.GetLong("BA_marine_nextAttack", 0))
            BeginSquidAmbush(nearest);
        else if (seconds % 20 < 5) Character.SetMoveDir(Vector3.zero);
        else Ambient(dt);
    }

    /// <summary>
    /// A harpooned squid that does not get leave to dive holds its depth, and no ambush starts.
    /// </summary>
    private void BeginSquidAmbush(Ship ship)
    {
        if (TrySquidDive() != SquidDiveResult.Allowed)
        { HoldSquidDepth(); return; }
        // The squid picks the ship side opposite to itself, judged by the sign along the ship's
        // right axis. The attack point is 3.675 m outside the far hull and the exit is 3.8 m
        // further out.
        var away = ship.transform.right * (Vector3.Dot(transform.position - ship.transform.position, ship.transform.right) >= 0 ? -1 : 1);
        away.y = 0; away.Normalize();
        var attack = ClosestHull(ship, ship.transform.position + away * 40) + away * 3.675f;
        var exit = attack + away * 3.8f;
        // When the exit is not valid squid habitat, the ambush is dropped. Setting Roam also
        // starts a 5 s cooldown.
        if (!MarineEncounters.ValidHabitat(MarineKind.Squid, exit)) { SetSquidStage(SquidStage.Roam); return; }
        Data.Set("BA_squid_target", ship.GetComponent<ZNetView>().GetZDO().m_uid);
        // The anchor is the ship's position now. SquidAmbush gives up when the ship drifts more
        // than 40 m from it.
        Data.Set("BA_squid_anchor", ship.transform.position);
        Data.Set("BA_squid_exit", exit); Data.Set("BA_squid_approach", transform.position); Data.Set("BA_squid_attackPoint", attack);
        Data.Set("BA_squid_attackSide", away);
        SetSquidStage(SquidStage.Dive);
    }
    private void SetSquidStage(SquidStage stage)
    {
        // The visit counter goes up only on the change from Approach to Surface, which also frees
        // the grip for this visit. Every stage change resets the stage clock, the strike and any
        // pending strike.
        if (stage == SquidStage.Surface && SquidStageValue == SquidStage.Approach)
        { Data.Set("BA_squid_visit", Data.GetInt("BA_squid_visit", 0) + 1); Data.Set("BA_squid_gripUsed", false); }
        Data.Set(SquidStageKey, (int)stage); Data.Set(SquidStageStartKey, Now); Data.Set(SquidAttackKey, 0L);
        Data.Set("BA_squid_pendingAttack", 0L);
        // Retreat heads backward on the horizontal plane. Its depth is saved from the current
        // depth below the surface, clamped to 0.65–14.
        if (stage == SquidStage.Retreat)
        {
            var retreat = -transform.forward; retreat.y = 0; retreat.Normalize();
            Data.Set("BA_squid_retreatDir", retreat);
            Data.Set("BA_squid_retreatDepth", Mathf.Clamp(Character.GetLiquidLevel() - transform.position.y, .65f, 14));
            // Enter the retreat at its slow speed at once, dropping any attack momentum.
            Character.SetMoveDir(retreat);
            Character.m_swimSpeed = .8f;
            Character.m_currentVel = retreat * .8f;
            // Only the horizontal velocity is replaced, so any sinking or rising the body already
            // has carries on.
            var falling = Character.m_body.linearVelocity;
            Character.m_body.linearVelocity = new Vector3(retreat.x * .8f, falling.y, retreat.z * .8f);
        }
        // The swim depth is refreshed at once so the new stage's depth applies on this step and
        // not the next.
        Character.m_swimDepth = SquidDepth;
        if (stage == SquidStage.Dive) Data.Set("BA_squid_click", Now);
        if (stage == SquidStage.Retreat) Data.Set("BA_squid_jet", Now);
        if (stage == SquidStage.Dive) MarineEncounters.Instance?.WarnNearby(transform.position, "A colossal squid dives beneath the boat. Watch the other side!");
        if (stage == SquidStage.Surface) { Data.Set("BA_squid_surfaceStart", Now); Data.Set("BA_squid_strikeIndex", -1); MarineEncounters.Instance?.WarnNearby(transform.position, "TENTACLES! The squid is exposed — ready your spears!"); }
        // Returning to Roam sets a 5 s wait before another ambush can start.
        if (stage == SquidStage.Roam) Data.Set("BA_marine_nextAttack", ZNet.instance.GetTime().AddSeconds(5).Ticks);
    }

    /// <summary>
    /// Squid turns go through QueueTurn at 85° per second.
    /// </summary>
    private void FaceSquid(Vector3 point, float dt)
    {
        var offset = point - transform.position; offset.y = 0;
        if (offset.sqrMagnitude < .01f) return;
        QueueTurn(point, 85f);
    }

    /// <summary>
    /// The squid faces a point 20 m opposite the destination, so its back leads. It only moves once
    /// its back lines up within about 20° (dot above 0.94). Speed is 1.4 × distance clamped to
    /// 0.25–speed, times the thrust pulse. At 2 m that gives 2.8 before the pulse. It returns the
    /// horizontal distance left.
    /// </summary>
    private float SwimSquidMantleFirst(Vector3 destination, float dt, float speed, float arrival = .15f)
    {
        var offset = destination - transform.position; offset.y = 0;
        Character.m_swimTurnSpeed = 0;
        if (offset.magnitude <= arrival) { Character.SetMoveDir(Vector3.zero); return offset.magnitude; }
        var direction = offset.normalized;
        FaceSquid(transform.position - direction * 20, dt);
        float alignment = Vector3.Dot(-transform.forward, direction);
        Character.m_swimSpeed = Mathf.Clamp(offset.magnitude * 1.4f, .25f, speed) *
                                SquidMotion.SwimThrust(Now / 10000000.0);
        Character.SetMoveDir(alignment > .94f ? direction : Vector3.zero);
        return offset.magnitude;
    }

    private void SquidAmbush(float dt, double seconds)
    {
        // The target is resolved again on each step. It can be null when the ship is unloaded, and
        // the crewed check below covers that.
        var shipObject = ZNetScene.instance.FindInstance(Data.GetZDOID("BA_squid_target"));
        var ship = shipObject != null ? shipObject.GetComponent<Ship>() : null;
        bool crewed = ship != null && ship.m_players.Any(p => p != null && !p.IsDead());
        double age = (Now - Data.GetLong(SquidStageStartKey, Now)) / 10000000.0;
        var anchor = Data.GetVec3("BA_squid_anchor", transform.position);
        var exit = Data.GetVec3("BA_squid_exit", transform.position);
        // Except while retreating or cooling down, the ambush is abandoned when the ship is gone,
        // has no living player, or has moved more than 40 m from the anchor.
        if (SquidStageValue != SquidStage.Retreat && SquidStageValue != SquidStage.Cooldown &&
            (!crewed || Vector3.Distance(ship.transform.position, anchor) > 40))
        { SetSquidStage(SquidStage.Retreat); return; }
        Character.m_swimTurnSpeed = 0;
        // A squid held on a harpoon line cannot take any of its diving stages.
        if ((SquidStageValue == SquidStage.Dive || SquidStageValue == SquidStage.Cross ||
             SquidStageValue == SquidStage.Cooldown || SquidStageValue == SquidStage.Retreat) &&
            TrySquidDive() != SquidDiveResult.Allowed)
        {
            HoldSquidDepth(); return;
        }
        // Stages run Dive, Cross, Rise, Turn, Approach and Surface, then an optional Grip, then
        // Retreat and Cooldown. Each stage has its own timeout that falls back to Retreat.
        switch (SquidStageValue)
        {
            case SquidStage.Dive:
                // Turn the mantle toward the far side before crossing under the hull.
                Character.SetMoveDir(Vector3.zero); FaceSquid(transform.position - (exit - transform.position), dt);
                // Crossing starts once the squid is at least 9 m below the surface and at least 3
                // s have passed. After 8 s without that depth it retreats.
                if (age >= 3 && Character.GetLiquidLevel() - transform.position.y >= 9) SetSquidStage(SquidStage.Cross);
                else if (age > 8) SetSquidStage(SquidStage.Retreat);
                break;
            case SquidStage.Cross: { var remaining = exit - transform.position; remaining.y = 0;
                // The squid swims mantle first at up to 7.5 to the exit point on the far side. It
                // must come within 1.1 m of the exit, or it retreats after 16 s.
                SwimSquidMantleFirst(exit, dt, 7.5f, .65f);
                if (remaining.magnitude < 1.1f) SetSquidStage(SquidStage.Rise);
                else if (age > 16) SetSquidStage(SquidStage.Retreat); } break;
            case SquidStage.Rise:
                Character.SetMoveDir(Vector3.zero);
                // Rising ends within 1.5 m of the surface after at least 2.8 s. It gives up after
                // 8 s.
                if (age > 2.8 && Character.GetLiquidLevel() - transform.position.y < 1.5f) SetSquidStage(SquidStage.Turn);
                else if (age > 8) SetSquidStage(SquidStage.Retreat);
                break;
            case SquidStage.Approach:
                // The squid closes in on the hull point on the attack side. Within 0.8 m after the
                // first second it moves the anchor to the ship's position and surfaces. It
                // retreats after 10 s.
                float distance = FollowSquidHull(ship, 5.3f); FaceSquid(ship.transform.position, dt);
                if (age > 1 && distance < .8f)
                {
                    Character.SetMoveDir(Vector3.zero);
                    Data.Set("BA_squid_anchor", ship.transform.position);
                    SetSquidStage(SquidStage.Surface);
                }
                else if (age > 10) SetSquidStage(SquidStage.Retreat);
                break;
            case SquidStage.Turn:
                Character.SetMoveDir(Vector3.zero);
                FaceSquid(ship.transform.position, dt);
                var toTarget = ship.transform.position - transform.position; toTarget.y = 0;
                // The squid must face the ship within about 11.5° after at least 1.2 s, or it
                // retreats after 6 s.
                if (age >= 1.2 && Vector3.Dot(transform.forward, toTarget.normalized) > .98f) SetSquidStage(SquidStage.Approach);
                else if (age > 6) SetSquidStage(SquidStage.Retreat);
                break;
            case SquidStage.Surface:
                FollowSquidHull(ship, 1.4f); Character.m_swimTurnSpeed = 0;
                // After 12 s on the surface the squid asks to dive. If allowed it retreats. If
                // held it re-enters Surface, which restarts the 12 s window. While waiting it
                // stays and does nothing this step.
                if (age >= 12)
                {
                    switch (TrySquidDive())
                    {
                        case SquidDiveResult.Allowed: SetSquidStage(SquidStage.Retreat); break;
                        case SquidDiveResult.Held: SetSquidStage(SquidStage.Surface); break;
                    }
                    break;
                }
                // Each 6 s slice of surface time starts one strike, so a full 12 s visit has two.
                // Step 0 starts at once and step 1 at 6 s.
                int step = (int)(age / 6);
                if (step > Data.GetInt("BA_squid_strikeIndex", -1))
                {
                    Data.Set("BA_squid_strikeIndex", step);
                    Data.Set("BA_squid_contactDone", false);
                    // On a crushing visit the first strike is delayed, giving the crew a warning.
                    if (SquidMotion.CrushingVisit(Data.GetInt("BA_squid_visit", 0)) && !Data.GetBool("BA_squid_gripUsed"))
                    { Data.Set("BA_squid_gripWarning", Now); Data.Set(SquidAttackKey, 0L);
                        Data.Set("BA_squid_pendingAttack", Now + 18500000L); }
                    else Data.Set(SquidAttackKey, Now);
                    // The aim is the hull point nearest a spot 2 m above the squid, moved 2.5 m
                    // toward the ship's centre and 0.6 m up.
                    var strikeTarget = ClosestHull(ship, transform.position + Vector3.up * 2);
                    var outward = ship.transform.position - strikeTarget; outward.y = 0;
                    Data.Set(SquidAimKey, strikeTarget + outward.normalized * 2.5f + Vector3.up * .6f);
                }
                long pendingGrip = Data.GetLong("BA_squid_pendingAttack", 0);
                if (pendingGrip > 0 && Now >= pendingGrip)
                { Data.Set(SquidAttackKey, pendingGrip); Data.Set("BA_squid_pendingAttack", 0L); }
                double strikeSeconds = Data.GetLong(SquidAttackKey, 0) / 10000000.0;
                // For the first 1.25 s of a strike the squid keeps turning toward the aim point.
                if (seconds - strikeSeconds < 1.25) FaceSquid(Data.GetVec3(SquidAimKey, ship.transform.position), dt);
                // Contact counts when ContactDue allows it and a club point is within 1.47 m of
                // the hull. The first contact of a crushing visit starts the grip. Other contacts
                // deal 22 × the level multiplier with push 12 and record the impact.
                if (SquidMotion.ContactDue(seconds, strikeSeconds, Data.GetBool("BA_squid_contactDone")) && SquidContact(ship))
                {
                    Data.Set("BA_squid_contactDone", true);
                    if (SquidMotion.CrushingVisit(Data.GetInt("BA_squid_visit", 0)) && !Data.GetBool("BA_squid_gripUsed"))
                        BeginSquidGrip(ship);
                    else
                    { DamageBoat(ship, 22f * SquidEcology.DamageMultiplier(Character.GetLevel()), 12); Data.Set("BA_squid_hitCount", Data.GetInt("BA_squid_hitCount", 0) + 1); Data.Set("BA_squid_impactPoint", ClosestHull(ship, Data.GetVec3(SquidAimKey, ship.transform.position))); Data.Set("BA_squid_impact", Now); }
                }
                break;
            case SquidStage.Grip: TickSquidGrip(ship, dt); break;
            case SquidStage.Retreat:
                Character.m_swimTurnSpeed = 0;
                Character.m_swimSpeed = 0.8f;
                // For the first 0.65 s the squid pushes along its retreat direction. After that it
                // stops.
                Character.SetMoveDir(age < .65 ? Data.GetVec3("BA_squid_retreatDir", -transform.forward) : Vector3.zero);
                if (age >= .65)
                {
                    // After 0.65 s the horizontal velocity is damped by e^(−5dt). A 0.2 s step
                    // keeps about 37 %.
                    var damped = Character.m_body.linearVelocity;
                    float decay = Mathf.Exp(-5f * dt);
                    Character.m_body.linearVelocity = new Vector3(damped.x * decay, damped.y, damped.z * decay);
                    var enginePush = Character.m_currentVel;
                    Character.m_currentVel = new Vector3(enginePush.x * decay, enginePush.y, enginePush.z * decay);
                }
                // The && binds tighter than ||, so cooldown starts when deeper than 12 m after 2.5
                // s, or after 8 s whatever the depth.
                if (age >= 2.5 && Character.GetLiquidLevel() - transform.position.y > 12 || age > 8) SetSquidStage(SquidStage.Cooldown);
                break;
            case SquidStage.Cooldown:
                Character.SetMoveDir(Vector3.zero);
                // After 5 s of cooldown the squid ambushes again if a crewed target is within 80
                // m. Otherwise it goes back to roaming.
                if (age > 5) { if (crewed && Vector3.Distance(ship.transform.position, transform.position) < 80) BeginSquidAmbush(ship); else SetSquidStage(SquidStage.Roam); }
                break;
        }
    }

    private void HoldSquidDepth()
    {
        // Holds at the pinned depth, 0.65 when none is stored, and stops moving and turning while
        // dive leave is withheld.
        Character.m_swimDepth = Data.GetFloat("BA_squid_pinnedDepth", .65f);
        Character.m_swimTurnSpeed = 0;
        Character.SetMoveDir(Vector3.zero);
    }

    private Vector3 SquidHullDestination(Ship ship)
    {
        // Uses the side stored when the ambush began. When none is stored it uses the direction
        // from the ship to the squid. The result is 3.675 m outside the hull on that side.
        var side = Data.GetVec3("BA_squid_attackSide", (transform.position - ship.transform.position).normalized);
        side.y = 0; side.Normalize(); return ClosestHull(ship, ship.transform.position + side * 40) + side * 3.675f;
    }

    private float FollowSquidHull(Ship ship, float speed)
    {
        var offset = SquidHullDestination(ship) - transform.position; offset.y = 0;
        // The ship's horizontal velocity, capped at 5, plus 1.4 × the remaining offset. Speed is
        // capped at the larger of the given speed and ship speed + 1. Example: a ship at 4 m/s
        // with speed 1.4 gives a cap of 5.
        var velocity = TargetVelocity(ship.gameObject) + offset * 1.4f;
        // A closing burst may outpace the hull, but only slightly.
        Character.m_swimSpeed = Mathf.Min(velocity.magnitude, Mathf.Max(speed, TargetVelocity(ship.gameObject).magnitude + 1));
        Character.SetMoveDir(velocity.magnitude > .12f ? velocity.normalized : Vector3.zero);
        return offset.magnitude;
    }

    /// <summary>
    /// Returns the point nearest to the given point on any enabled, non-trigger collider of the
    /// ship. When the ship has none it returns the ship's origin.
    /// </summary>
    internal static Vector3 ClosestHull(Ship ship, Vector3 point)
    {
        var closest = ship.transform.position;
        float best = float.MaxValue;
        // Trigger colliders are not part of the solid hull.
        foreach (var collider in ship.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled || collider.isTrigger) continue;
            var candidate = collider.ClosestPoint(point);
            var distance = (candidate - point).sqrMagnitude;
            if (distance < best) { closest = candidate; best = distance; }
        }
        return closest;
    }
    // Only the striking limbs can touch the hull.
    internal float LastContactDistance = float.PositiveInfinity;
    /// <summary>
    /// Measures every club point of both striking limbs against the hull. The aim defaults to 12 m
    /// ahead when none is stored. The smallest distance is kept in LastContactDistance for
    /// inspection.
    /// </summary>
    internal bool SquidContact(Ship ship)
    {
        var localAim = SquidLocalAim(Data.GetVec3(SquidAimKey, transform.position + transform.forward * 12));
        LastContactDistance = float.PositiveInfinity;
        for (int limb = 0; limb < 2; limb++)
            foreach (var point in SquidLimb.StrikeClub(limb, localAim))
            {
                var modelPoint = SquidModelPoint(point);
                LastContactDistance = Mathf.Min(LastContactDistance, Vector3.Distance(ClosestHull(ship, modelPoint), modelPoint));
            }
        return LastContactDistance < 1.47f;
    }

    private void BeginSquidGrip(Ship ship)
    {
        // Setting the stage first clears the strike time. It is then set back by 19,500,000 ticks,
        // so the strike age starts at 1.95 s.
        SetSquidStage(SquidStage.Grip);
        // gripUsed allows one grip per visit. SetSquidStage clears it again on the next change
        // from Approach to Surface.
        Data.Set("BA_squid_gripHits", 0); Data.Set("BA_squid_gripUsed", true);
        Data.Set("BA_squid_gripCrushed", false); Data.Set("BA_squid_gripCall", Now);
        Data.Set(SquidAttackKey, Now - 19500000L);
        Data.Set("BA_squid_impactPoint", ClosestHull(ship, Data.GetVec3(SquidAimKey, ship.transform.position)));
        Data.Set("BA_squid_impact", Now);
        MarineEncounters.Instance?.WarnNearby(transform.position,
            "CRUSHING GRIP — 10 seconds! Land " + SquidMotion.GripHits(Character.GetLevel()) +
            " hits with boarding pikes or whale-tooth harpoons!");
    }

    private void TickSquidGrip(Ship ship, float dt)
    {
        // Hold the grip for ten seconds, crush the hull if still in contact, then withdraw.
        FollowSquidHull(ship, 2.5f); FaceSquid(ship.transform.position, dt);
        // The grip lasts 10 s. Then the hull is crushed once if a limb still touches it, and the
        // squid retreats either way.
        if (SquidStageAge < 10) return;
        if (!Data.GetBool("BA_squid_gripCrushed"))
        {
            if (SquidContact(ship))
            {
                Data.Set("BA_squid_gripCrushed", true);
                var wear = ship.GetComponent<WearNTear>();
                var crush = new HitData { m_point = ship.transform.position, m_hitType = HitData.HitType.EnemyHit };
                // From level 3 the crush deals generic damage of 101 % of the hull's current
                // health. Below that it deals 100 × the level multiplier as blunt damage.
                if (Character.GetLevel() >= 3) crush.m_damage.m_damage = wear.m_health * 1.01f;
                else crush.m_damage.m_blunt = 100f * SquidEcology.DamageMultiplier(Character.GetLevel());
                crush.SetAttacker(Character); wear.Damage(crush); Data.Set("BA_squid_impact", Now);
            }
        }
        SetSquidStage(SquidStage.Retreat);
    }

    internal void DamageSquidGrip(Character attacker, float amount)
    {
        // Reached through OnDamaged, so only on the owner. Only players count, and only during
        // Grip.
        if (Kind != MarineKind.Squid || SquidStageValue != SquidStage.Grip || amount <= 0 || attacker is not Player player) return;
        var weapon = player.GetCurrentWeapon()?.m_dropPrefab?.name;
        // Only a pike, as MarineCrafting.IsPike judges it, or the whale harpoon counts. The player
        // must be within 25 m of the gripped ship.
        if (!MarineCrafting.IsPike(weapon) && weapon != "BA_WhaleHarpoon") return;
        var ship = ZNetScene.instance.FindInstance(Data.GetZDOID("BA_squid_target"));
        if (ship == null || Vector3.Distance(player.transform.position, ship.transform.position) > 25) return;
        int hits = Data.GetInt("BA_squid_gripHits", 0) + 1; Data.Set("BA_squid_gripHits", hits);
        // The hits are counted in the ZDO. Reaching MarineCrafting's level-based GripHits count
        // breaks the grip and sends the squid into retreat.
        if (hits >= SquidMotion.GripHits(Character.GetLevel()))
        { MarineEncounters.Instance?.WarnNearby(transform.position, "GRIP BROKEN — the squid is driven off!"); SetSquidStage(SquidStage.Retreat); }
        else MarineEncounters.Instance?.WarnNearby(transform.position, "Grip weakened: " + hits + "/" + SquidMotion.GripHits(Character.GetLevel()) + " hits. Keep striking!");
    }

    // --- harpoon tether ------------------------------------------------------------------
    // A harpooned squid asks whoever holds the line before it dives. The holder's machine
    // either pays to hold it or lets the line go.
    internal const string DiveAttemptKey = "BA_squid_diveAttempt";
    /// <summary>
    /// These keys hold one dive request: its attempt time, the harpoon token, the payer's ZDO id,
    /// the mode and the result.
    /// </summary>
    internal const string DiveTokenKey = "BA_squid_diveToken";
    internal const string DivePayerKey = "BA_squid_divePayer";
    internal const string DiveModeKey = "BA_squid_diveMode";
    internal const string DiveResultKey = "BA_squid_diveResult";
    internal const string DiveUntilKey = "BA_squid_diveUntil";
    internal const string BraceLedgerKey = "BA_squid_braceReceipts";
    private const string DiveRequestRpc = "BA_SquidDiveRequest";
    private const string DiveReplyRpc = "BA_SquidDiveReply";
    /// <summary>
    /// Result codes stored under DiveResultKey. 0 means no request has been made.
    /// </summary>
    private const int DiveWaiting = 1;
    private const int DiveHeld = 2;
    private const int DiveReleased = 3;
    /// <summary>
    /// Mode 1 means a ship fishing rig decides. Mode 0 means the harpooning player pays stamina.
    /// </summary>
    private const int DeckLiftMode = 1;
    /// <summary>
    /// A request unanswered for 40,000,000 ticks, that is 4 s, lets go of the line.
    /// </summary>
    private const long DiveTimeout = 40000000L;
    /// <summary>
    /// Real time before the next resend, so requests go out at most every 0.75 s.
    /// </summary>
    private float _nextDiveRequest;

    private void BindSquidDive()
    {
        // RPCs are registered only for squids whose view is valid at Start.
        if (Data == null || Kind != MarineKind.Squid) return;
        View.Register<string, long>(DiveRequestRpc, OnSquidDiveRequest);
        View.Register<string, long, bool>(DiveReplyRpc, OnSquidDiveReply);
    }

    /// <summary>
    /// The first harpoon effect on the squid that is not broken and whose attacker is alive.
    /// </summary>
    internal SE_Harpooned SquidHarpoon() =>
        Character?.GetSEMan()?.GetStatusEffects().OfType<SE_Harpooned>().FirstOrDefault(e =>
            !e.m_broken && e.m_attacker != null && !e.m_attacker.IsDead());

    internal SquidDiveResult TrySquidDive()
    {
        // A peer that does not own the squid, or a squid with no active harpoon, may always dive.
        if (Data == null || !View.IsOwner()) return SquidDiveResult.Allowed;
        var effect = SquidHarpoon();
        if (effect == null) return SquidDiveResult.Allowed;
        string token = Data.GetString("BA_harpoon_token", "");
        // An empty token or a payer that cannot be reached lets go of the line at once. The payer
        // is the ship rig holding the line, or else the attacker's own view.
        if (string.IsNullOrEmpty(token)) { ReleaseSquidHarpoon(effect); return SquidDiveResult.Allowed; }
        var rig = ShipFishingRig.ForTarget(Character);
        var payer = rig != null ? rig.View : effect.m_attacker.GetComponent<ZNetView>();
        if (payer == null || !payer.IsValid() || effect.m_attacker is Player owner && owner.IsTeleporting())
        { ReleaseSquidHarpoon(effect); return SquidDiveResult.Allowed; }

        bool sameRequest = Data.GetString(DiveTokenKey, "") == token;
        long attempt = Data.GetLong(DiveAttemptKey, 0);
        int result = Data.GetInt(DiveResultKey, 0);
        // A Held answer for the current token holds until DiveUntil, which is the attempt time
        // plus 12 s.
        if (sameRequest && result == DiveHeld && Now < Data.GetLong(DiveUntilKey, 0))
            return SquidDiveResult.Held;
        // A new attempt starts when the token has changed or the last result is no longer Waiting.
        // The next send is due at once.
        if (!sameRequest || result != DiveWaiting)
        {
            attempt = Now;
            Data.Set(DiveAttemptKey, attempt);
            Data.Set(DiveTokenKey, token);
            Data.Set(DivePayerKey, payer.GetZDO().m_uid);
            Data.Set(DiveModeKey, rig != null ? DeckLiftMode : 0);
            Data.Set(DiveResultKey, DiveWaiting);
            _nextDiveRequest = 0;
        }
        // More than 4 s without an answer marks the request Released and lets go of the line.
        if (Now - attempt > DiveTimeout)
        { Data.Set(DiveResultKey, DiveReleased); ReleaseSquidHarpoon(effect); return SquidDiveResult.Allowed; }
        // The request goes to whichever peer owns the payer's ZDO. It is sent again every 0.75 s
        // until an answer arrives.
        if (Time.realtimeSinceStartup >= _nextDiveRequest)
        {
            _nextDiveRequest = Time.realtimeSinceStartup + .75f;
            var ownerDoc = ZDOMan.instance.GetZDO(Data.GetZDOID(DivePayerKey));
            if (ownerDoc != null) View.InvokeRPC(ownerDoc.GetOwner(), DiveRequestRpc, token, attempt);
        }
        // The result is read again so that an answer that came in during this call counts. Waiting
        // makes the callers hold depth.
        result = Data.GetInt(DiveResultKey, 0);
        return result == DiveReleased ? SquidDiveResult.Allowed
               : result == DiveHeld ? SquidDiveResult.Held : SquidDiveResult.Waiting;
    }

    /// <summary>
    /// Runs on the payer's machine. It checks that the sender owns the squid, that both stored
    /// tokens and the attempt match, and that the attempt is between 0 and 4 s old.
    /// </summary>
    private void OnSquidDiveRequest(long sender, string token, long attempt)
    {
        if (Data == null || sender != Data.GetOwner() || token != Data.GetString("BA_harpoon_token") ||
            token != Data.GetString(DiveTokenKey) || attempt != Data.GetLong(DiveAttemptKey) ||
            Now - attempt < 0 || Now - attempt > DiveTimeout) return;
        var playerObject = ZNetScene.instance.FindInstance(Data.GetZDOID(DivePayerKey));
        var playerView = playerObject != null ? playerObject.GetComponent<ZNetView>() : null;
        // The payer's object must be owned here, so only one machine decides and charges.
        if (playerView == null || !playerView.IsValid() || !playerView.IsOwner()) return;
        bool held;
        if (Data.GetInt(DiveModeKey) == DeckLiftMode)
        {
            var rig = playerObject.GetComponent<ShipFishingRig>();
            if (rig == null) return;
            held = rig.ApplySquidDive(this, token, attempt);
        }
        else
        {
            var player = playerObject.GetComponent<Player>();
            // In brace mode only the local player who is the stored harpoon attacker can pay.
            if (player == null || player != Player.m_localPlayer || player.GetZDOID() != Data.GetZDOID("BA_harpoon_attacker")) return;
            held = PaySquidBrace(player, token, attempt);
        }
        // The answer goes to the squid's owner. Early returns send nothing, so the owner's 4 s
        // timeout then lets the line go.
        View.InvokeRPC(Data.GetOwner(), DiveReplyRpc, token, attempt, held);
    }

    // The payer's machine owns the stamina. A receipt per attempt is kept in the player's
    // ZDO, so a repeated request is answered from it and never charged twice.
    internal static bool PaySquidBrace(Player player, string token, long attempt)
    {
        // Only the player's own machine can pay, since the stamina and the receipt ledger are in
        // the player's ZDO.
        var view = player.GetComponent<ZNetView>();
        if (!view.IsValid() || !view.IsOwner()) return false;
        var zdo = view.GetZDO();
        string receipt = SquidTetherRules.ReceiptKey(token, attempt);
        string memory = zdo.GetString(BraceLedgerKey, "");
        // A repeat of the same token and attempt returns the stored answer without a second
        // charge.
        if (SquidTetherRules.TryReceipt(memory, receipt, out bool recorded)) return recorded;
        // Affordability compares stamina with SquidTetherRules.Stamina times Game.m_staminaRate.
        // UseStamina is then given the unscaled amount.
        bool affordable = !player.IsDead() && !player.IsTeleporting() &&
            player.GetStamina() >= SquidTetherRules.Stamina * Game.m_staminaRate;
        if (affordable) player.UseStamina(SquidTetherRules.Stamina);
        // The receipt is written whether or not the player could pay, so a later repeat gets the
        // same refusal.
        zdo.Set(BraceLedgerKey, SquidTetherRules.Receipt(memory, receipt, affordable));
        player.Message(MessageHud.MessageType.Center, affordable
                ? "SQUID SURGE! 75 stamina — you hold the line."
                : "Too exhausted to hold the squid — the line releases!");
        return affordable;
    }

    private void OnSquidDiveReply(long sender, string token, long attempt, bool held)
    {
        // Only the owner accepts an answer, and only one that matches the waiting attempt and both
        // token copies.
        if (Data == null || !View.IsOwner() || Data.GetInt(DiveResultKey, 0) != DiveWaiting ||
            Data.GetLong(DiveAttemptKey) != attempt || Data.GetString(DiveTokenKey) != token ||
            Data.GetString("BA_harpoon_token") != token) return;
        var payer = ZDOMan.instance.GetZDO(Data.GetZDOID(DivePayerKey));
        // The sender must be the current owner of the payer ZDO, so other peers cannot answer.
        if (payer == null || payer.GetOwner() != sender) return;
        Data.Set(DiveResultKey, held ? DiveHeld : DiveReleased);
        // The held window runs 120,000,000 ticks, that is 12 s, from the attempt time. It does not
        // count from the arrival of the answer.
        Data.Set(DiveUntilKey, attempt + 120000000L);
        if (!held) ReleaseSquidHarpoon(SquidHarpoon());
    }

    private void ReleaseSquidHarpoon(SE_Harpooned effect)
    {
        // Breaking the effect and clearing the token means later dive checks find no active
        // harpoon and allow the dive.
        if (effect != null) effect.m_broken = true;
        Data.Set("BA_harpoon_attacker", ZDOID.None);
        Data.Set("BA_harpoon_mounted", ZDOID.None);
        Data.Set("BA_harpoon_token", "");
    }
    // --- whale ---------------------------------------------------------------------------
    internal const string WhaleRememberedBoat = "BA_whale_provokedBoat";
    internal const string WhaleMemoryUntil = "BA_whale_boatMemoryUntil";
    internal const string WhaleRememberedStep = "BA_whale_rememberedStep";
    /// <summary>
    /// The whale chases a ship up to 240 m away and returns to a remembered boat within 180 m. It
    /// remembers a boat for 300 s.
    /// </summary>
    internal const float WhaleChaseRange = 240;
    internal const float WhaleReturnRange = 180;
    internal const double WhaleBoatMemorySeconds = 300;
    internal const string WhaleStageKey = "BA_whale_stage";
    internal const string WhaleStageStartKey = "BA_whale_stageStart";
    internal const string WhaleAttackKey = "BA_whale_attackStart";
    internal const string WhaleAttackKindKey = "BA_whale_attackKind";
    internal const string WhaleTargetKey = "BA_whale_target";
    private float _whaleScan;
    private Vector3 _previousWhaleContact;
    private long _previousWhaleAttack;
    /// <summary>
    /// A planned route of waypoints, with progress along it and the last real waypoint before the 8
    /// overshoot points. Also the chosen first turn sign, plus the stage start and target position
    /// at planning time, which show when to plan again.
    /// </summary>
    private System.Collections.Generic.List<Vector3> _whaleCourse;
    private int _whaleCourseIndex;
    private int _whaleCourseEnd;
    private int _whaleTurnSign;
    private long _whaleCourseStage;
    private Vector3 _whaleCourseAnchor;
    private Vector3 _whaleCourseHeading;

    /// <summary>
    /// A ship counts as crewed while it has a living player who is not swimming, or who is attached
    /// to the ship. Players overboard do not count.
    /// </summary>
    private static bool HasWhaleCrew(Ship ship) =>
        ship.m_players.Any(p => p != null && !p.IsDead() && (!p.IsSwimming() || p.IsAttachedToShip()));

    /// <summary>
    /// Horizontal distance only, so depth does not count against the ranges.
    /// </summary>
    private static float SeaDistance(Vector3 a, Vector3 b)
    { a.y = b.y = 0; return Vector3.Distance(a, b); }

    /// <summary>
    /// A different boat resets the remembered attack step. Memory is pushed out to 300 s only when
    /// under 290 s (2,900,000,000 ticks) remain, so the key is written about every 10 s and not on
    /// every step.
    /// </summary>
    private void RememberWhaleBoat(Ship ship)
    {
        var id = ship.GetComponent<ZNetView>().GetZDO().m_uid;
        if (Data.GetZDOID(WhaleRememberedBoat) != id) Data.Set(WhaleRememberedStep, 0);
        Data.Set(WhaleRememberedBoat, id);
        if (Data.GetLong(WhaleMemoryUntil, 0) < Now + 2900000000L)
            Data.Set(WhaleMemoryUntil, Now + (long)(WhaleBoatMemorySeconds * 10000000));
    }

    /// <summary>
    /// Uses the same rewrite pattern for commitment: the deadline is set to 180 s ahead only when
    /// under 170 s remain.
    /// </summary>
    private void MaintainWhaleBoat(GameObject target)
    {
        var ship = target?.GetComponent<Ship>();
        if (ship == null || SeaDistance(transform.position, ship.transform.position) > WhaleChaseRange) return;
        RememberWhaleBoat(ship);
        // While the boat stays within chase range the whale keeps its commitment to it.
        if (Data.GetLong("BA_whale_commitUntil", 0) < Now + 1700000000L)
            Data.Set("BA_whale_commitUntil", Now + 1800000000L);
    }

    /// <summary>
    /// Returns the remembered boat while memory lasts and the boat is loaded, crewed and within 180
    /// m. Committing to it restores the attack step that was reached. Expired memory is cleared
    /// here.
    /// </summary>
    private GameObject ReturningWhaleBoat()
    {
        if (Data.GetZDOID(WhaleRememberedBoat) == ZDOID.None) return null;
        if (Now > Data.GetLong(WhaleMemoryUntil, 0))
        { Data.Set(WhaleRememberedBoat, ZDOID.None); Data.Set(WhaleRememberedStep, 0); return null; }
        var obj = ZNetScene.instance.FindInstance(Data.GetZDOID(WhaleRememberedBoat));
        var ship = obj?.GetComponent<Ship>();
        if (ship == null || !HasWhaleCrew(ship) ||
            SeaDistance(transform.position, ship.transform.position) > WhaleReturnRange) return null;
        CommitWhaleTarget(obj);
        return obj;
    }

    private void BeginBreach(GameObject target)
    {
        var breachStart = transform.position;
        // The landing point leads the target by 2 s of its capped horizontal velocity. The water
        // level at the start is saved so the arc height has a fixed base.
        var breachLanding = target.transform.position + TargetVelocity(target) * 2.0f;
        var breachHeading = breachLanding - breachStart;
        breachHeading.y = 0; breachHeading.Normalize();
        Data.Set("BA_breach_start", breachStart); Data.Set("BA_breach_landing", breachLanding);
        WaterVolume ignored = null;
        Data.Set("BA_whale_heading", breachHeading);
        Data.Set("BA_breach_water", Floating.GetWaterLevel(breachStart, ref ignored));
        // The body is turned straight onto the breach heading rather than eased there.
        Character.m_body.rotation = Quaternion.LookRotation(breachHeading);
    }

    // The breach moves the whole rigid body along its arc toward the landing point.
    private readonly System.Collections.Generic.List<Collider> _breachIgnored = new();
    /// <summary>
    /// The smallest gap sampled in the current attack. BeginWhaleAttack resets it to infinity.
    /// </summary>
    internal float WhaleContactGap = float.PositiveInfinity;
    internal bool MoveBreach(float dt)
    {
        // Returns true only on the owner while a live whale is in a Breach attack. The caller then
        // leaves the body's motion to this method.
        bool breaching = Kind == MarineKind.Whale && Data != null && View.IsOwner() && !Character.IsDead() &&
                         WhaleStageValue == WhaleStage.Attack && WhaleAttackValue == WhaleAttack.Breach;
        var capsule = GetComponent<CapsuleCollider>();
        // Once the breach is over, every hull collider this whale ignored is turned back on and
        // the list is cleared.
        if (!breaching)
        {
            // Restore collisions with the hull once the breach has ended.
            foreach (var collider in _breachIgnored)
                if (collider != null && capsule != null)
                    Physics.IgnoreCollision(capsule, collider, false);
            _breachIgnored.Clear();
            return false;
        }
        var targetShip = WhaleTarget()?.GetComponent<Ship>();
        // Collisions with the target ship's solid colliders are turned off once, when the list is
        // empty, so the body can pass over the hull. Pairs already ignored are left out of the
        // list.
        if (targetShip != null && _breachIgnored.Count == 0)
            foreach (var collider in targetShip.GetComponentsInChildren<Collider>())
                if (collider != null && !collider.isTrigger && !Physics.GetIgnoreCollision(capsule, collider))
                { Physics.IgnoreCollision(capsule, collider, true); _breachIgnored.Add(collider); }
        double age = (Now - Data.GetLong(WhaleAttackKey, 0)) / 10000000.0;
        var start = Data.GetVec3("BA_breach_start", transform.position);
        var landing = Data.GetVec3("BA_breach_landing", transform.position);
        var heading = Data.GetVec3("BA_whale_heading", transform.forward);
        // The body moves from start to landing by the flight fraction. After breach age 4.6 it
        // glides a further 22 m along the heading, eased over 2.4 s.
        var position = Vector3.Lerp(start, landing, WhaleMotion.BreachFlight(age));
        if (WhaleMotion.BreachAge(age) > 4.6)
            position = landing + heading * (22f * WhaleMotion.Smooth((WhaleMotion.BreachAge(age) - 4.6) / 2.4));
        position.y = Data.GetFloat("BA_breach_water", start.y + .9f) + WhaleMotion.BreachHeight(age);
        var body = Character.m_body;
        // Gravity and both velocities are cleared on every step so that MovePosition alone sets
        // the arc.
        body.useGravity = false; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
        body.MovePosition(position); Character.SetMoveDir(Vector3.zero);
        return true;
    }

    // The breach samples the underside of the body along its length.
    internal bool BreachTouches(GameObject target, double age, out Vector3 impact)
    {
        // Samples 15 points about 1.6 m under the body, at 5 stations along it and 3 across. The
        // first within 1.3 m of the target is the impact.
        impact = transform.position;
        foreach (float depth in new[] { -5f, -2f, 1f, 4f, 7f })
            foreach (float sweep in new[] { -1.6f, 0, 1.6f })
            {
                var point = WhalePosePoint(new Vector3(sweep, -1.6f, depth), WhaleAttack.Breach, age);
                var nearest = ClosestTarget(target, point);
                float gap = Vector3.Distance(point, nearest);
                WhaleContactGap = Mathf.Min(WhaleContactGap, gap);
                if (gap <= 1.3f) { impact = nearest; return true; }
            }
        return false;
    }

    // Crew beneath the landing body are struck as well.
    private void BreachCrewImpact(Ship ship, float hullDamage)
    {
        // Players within 4 m sideways and 10 m lengthwise in the whale's local frame are struck.
        // Each takes 60 % of the breach base damage × the level multiplier, which can be dodged
        // but not blocked.
        foreach (var player in ship.m_players.Where(p => p != null && !p.IsDead()).ToArray())
        {
            var local = transform.InverseTransformPoint(player.GetCenterPoint());
            if (Mathf.Abs(local.x) > 4f || Mathf.Abs(local.z) > 10f) continue;
            var hit = new HitData { m_point = player.GetCenterPoint(), m_dir = Vector3.down, m_pushForce = 8,
                m_dodgeable = true, m_blockable = false, m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_blunt = WhaleMotion.BaseDamage(WhaleAttack.Breach) * SquidEcology.DamageMultiplier(Character.GetLevel()) * .6f;
            hit.SetAttacker(Character); player.Damage(hit);
        }
    }

    internal WhaleStage WhaleStageValue =>
        Data == null ? WhaleStage.Cruise : (WhaleStage)Data.GetInt(WhaleStageKey);
    /// <summary>
    /// With no ZDO the attack reads as Ram. With no stored kind it is whichever WhaleAttack has
    /// value 0.
    /// </summary>
    internal WhaleAttack WhaleAttackValue => Data == null ? WhaleAttack.Ram : (WhaleAttack)Data.GetInt(WhaleAttackKindKey);
    internal double WhaleAge => Data != null ? (Now - Data.GetLong(WhaleStageStartKey, Now)) / 10000000.0 : 0;
    /// <summary>
    /// Dive and Withdraw run at 10, Recovery at 1.2 against a squid and 6 otherwise, Cruise at 3.5,
    /// and every other stage at 0.9 near the surface.
    /// </summary>
    internal float WhaleDepth => WhaleStageValue is WhaleStage.Dive or WhaleStage.Withdraw ? 10
        : WhaleStageValue == WhaleStage.Recovery ? (WhaleHuntingSquid ? 1.2f : 6f)
        : WhaleStageValue == WhaleStage.Cruise ? 3.5f : 0.9f;

    /// <summary>
    /// Entering Surface clears the breathed flag. Entering Dive or Withdraw stamps the dive time.
    /// </summary>
    internal void SetWhaleStage(WhaleStage stage)
    {
        Data.Set(WhaleStageKey, (int)stage); Data.Set(WhaleStageStartKey, Now);
        if (stage == WhaleStage.Surface) Data.Set("BA_whale_breathed", false);
        if (stage == WhaleStage.Dive || stage == WhaleStage.Withdraw) Data.Set("BA_whale_dive", Now);
    }

    /// <summary>
    /// The stored target counts only while it is valid. A ship needs crew. A character must be
    /// alive. A player must be swimming in open water and not sheltered. A character that is
    /// neither a player nor a squid is never a target.
    /// </summary>
    internal GameObject WhaleTarget()
    {
        if (Data == null)
            return null;
        var target = ZNetScene.instance.FindInstance(Data.GetZDOID(WhaleTargetKey));
        if (target == null)
            return null;
        var ship = target.GetComponent<Ship>();
        var character = target.GetComponent<Character>();
        if (ship != null ? !HasWhaleCrew(ship) : (character == null || character.IsDead()))
            return null;
        if (character is Player player && (!player.IsSwimming() || player.IsOnGround() ||
                                           player.IsAttachedToShip() || IshmaelRefuge.Shelters(player.transform.position)))
            return null;
        return ship != null || character is Player || character.GetComponent<MarineCreature>()?.Kind == MarineKind.Squid ? target : null;
    }

    internal void CommitWhaleTarget(GameObject obj)
    {
        // Only the owner commits, and only to an object with a valid view.
        if (Data == null || !View.IsOwner() || obj == null) return;
        var objectView = obj.GetComponent<ZNetView>();
        if (objectView == null || !objectView.IsValid()) return;
        Data.Set(WhaleTargetKey, objectView.GetZDO().m_uid);
        Data.Set("BA_whale_commitUntil", ZNet.instance.GetTime().AddSeconds(WhaleMotion.CommitmentSeconds).Ticks);
        // Clearing the break and restarting the clash clock makes any duel start fresh. The hit
        // count is saved so Recovery counts only new hits.
        Data.Set(DuelBreakKey, 0L);
        Data.Set("BA_duel_clashStart", Now); Data.Set("BA_duel_previousHits", Data.GetInt("BA_whale_hitCount", 0));
        var ship = obj.GetComponent<Ship>();
        // Returning to a remembered boat resumes its attack sequence; any other target starts afresh.
        int boatStep = ship != null && Data.GetZDOID(WhaleRememberedBoat) == objectView.GetZDO().m_uid &&
            Now <= Data.GetLong(WhaleMemoryUntil, 0) ? Data.GetInt(WhaleRememberedStep, 0) : 0;
        Data.Set("BA_whale_boatAttackStep", boatStep);
        if (ship != null) RememberWhaleBoat(ship);
        // The origin is the leash point for targets that are not ships. The first attack kind
        // comes from the step and the whale begins stalking.
        Data.Set("BA_whale_origin", transform.position);
        Data.Set("BA_whale_nextKind", (int)WhaleMotion.BoatAttackAt(boatStep));
        Data.Set("BA_whale_awareness", Now);
        SetWhaleStage(WhaleStage.Stalk);
        var squid = obj.GetComponent<MarineCreature>();
        // A squid target is told directly, which only takes hold on the peer that owns the squid.
        if (squid != null && squid.Kind == MarineKind.Squid) squid.AcceptWhaleOpponent(this);
    }

    private void WhaleProvoked(Character attacker)
    {
        // Every hit stamps the hurt time, but only a player can provoke the whale. A whale that
        // already has a valid target keeps it.
        Data.Set("BA_whale_hurt", Now);
        if (attacker is not Player player) return;
        if (WhaleTarget() != null)
            return;  // a whale already fighting is not enticed away
        // The whale goes for the boat the player stands in, or for the player when the player is
        // not aboard one.
        var ship = Ships().FirstOrDefault(s => s.IsPlayerInBoat(player)); CommitWhaleTarget(ship != null ? ship.gameObject : player.gameObject);
    }

    private void WhaleTick(float dt)
    {
        // Clears the forward drive each step. Only the branches below that call WhaleForward turn
        // it back on.
        _whaleForwardSpeed = -1f;
        if (Data.GetLong(WhaleStageStartKey, 0) == 0) SetWhaleStage(WhaleStage.Cruise);
        WhaleBreathe();
        var target = WhaleTarget();
        MaintainWhaleBoat(target);
        bool shipTarget = target != null && target.GetComponent<Ship>() != null;
        // A target is dropped when it is invalid, when the commitment has run out, beyond range
        // (240 m for ships, 140 m otherwise), or for targets that are not ships when the whale is
        // 200 m from its origin. The whale then rests and withdraws.
        if (Data.GetZDOID(WhaleTargetKey) != ZDOID.None)
        {
            if (target == null || Now > Data.GetLong("BA_whale_commitUntil", 0) ||
                SeaDistance(transform.position, target.transform.position) > (shipTarget ? WhaleChaseRange : 140) ||
                !shipTarget && Vector3.Distance(transform.position, Data.GetVec3("BA_whale_origin", transform.position)) > 200)
            {
                Data.Set(WhaleTargetKey, ZDOID.None);
                Data.Set("BA_whale_restUntil", ZNet.instance.GetTime().AddSeconds(WhaleMotion.RestSeconds).Ticks);
                SetWhaleStage(WhaleStage.Withdraw);
                target = null;
            }
        }
        // Targets are tried in order: the remembered boat, then a squid when duels are on, then a
        // swimmer within 80 m.
        if (target == null) target = ReturningWhaleBoat();
        // The squid search waits for the rest period and a 4 s scan interval. It picks the nearest
        // living squid within 65 m.
        if (target == null && WhaleStageValue != WhaleStage.Withdraw && Now > Data.GetLong("BA_whale_restUntil", 0) && Time.time >= _whaleScan)
        {
            _whaleScan = Time.time + 4;
            // With duels enabled, a nearby squid is taken on.
            if (MarineEncounters.Instance?.WhaleDuels.Value == true)
            {
                var squidTarget = System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Where(Character.GetAllCharacters(), c => c != null && !c.IsDead() &&
                            c.GetComponent<MarineCreature>()?.Kind == MarineKind.Squid &&
                            Vector3.Distance(c.transform.position, transform.position) < 65),
                        c => Vector3.Distance(c.transform.position, transform.position)));
                if (squidTarget != null)
                { CommitWhaleTarget(squidTarget.gameObject); target = squidTarget.gameObject; }
            }
        }
        if (target == null)
        {
            // The swimmer search is not held back by the rest or scan timers, so a swimmer can be
            // picked up on any step.
            var swimmer = NearbySwimmer(80);
            if (swimmer != null)
            {
                CommitWhaleTarget(swimmer.gameObject);
                target = swimmer.gameObject;
            }
        }
        Character.m_swimTurnSpeed = 32;
        if (target == null)
        {
            // An idle whale withdraws for 8 s and then cruises. It surfaces when a breath is due,
            // stays 6 s, dives for 14 s and cruises again. Ambient keeps the speed set here, 0.7
            // on the surface and 2.5 otherwise.
            if (WhaleStageValue == WhaleStage.Withdraw)
            { WhaleForward(3f); if (WhaleAge > 8) SetWhaleStage(WhaleStage.Cruise); return; }
            if (WhaleStageValue == WhaleStage.Cruise && Now >= Data.GetLong("BA_whale_nextBreath", 0))
                SetWhaleStage(WhaleStage.Surface);
            else if (WhaleStageValue == WhaleStage.Surface && WhaleAge > 6) SetWhaleStage(WhaleStage.Dive);
            else if (WhaleStageValue == WhaleStage.Dive && WhaleAge > 14) SetWhaleStage(WhaleStage.Cruise);
            Character.m_swimSpeed = WhaleStageValue == WhaleStage.Surface ? .7f : 2.5f; Ambient(dt); return;
        }
        var squid = target.GetComponent<MarineCreature>();
        // After 24 s of stalking a squid, counted from the clash clock, a duel break begins.
        // WhaleDuelBreak then takes over every step of the break.
        if (squid != null && squid.Kind == MarineKind.Squid && WhaleStageValue == WhaleStage.Stalk && !DuelBreaking &&
            (Now - Data.GetLong("BA_duel_clashStart", Now)) / 10000000.0 >= 24)
            BeginDuelBreak(squid);
        if (squid != null && squid.Kind == MarineKind.Squid && WhaleDuelBreak(squid, dt)) return;
        if (squid != null && squid.Kind == MarineKind.Squid) DuelStruggleTick(squid);
        if (WhaleStageValue == WhaleStage.Recovery)
        {
            if (squid != null && squid.Kind == MarineKind.Squid) SwimWhaleToward(squid.transform.position, 2.8f);
            else if (Character.GetLiquidLevel() - transform.position.y > 4.5f) WhaleForward(3f);
            else Character.SetMoveDir(Vector3.zero);
            // The recovery pause is 1.1 s against a squid and 3.5 s otherwise. A break follows
            // when the whale has landed 2 or more hits since the last break, or after 19 s of
            // clash.
            double pause = squid != null && squid.Kind == MarineKind.Squid ? 1.1 : 3.5;
            if (WhaleAge >= pause)
            {
                if (squid != null && squid.Kind == MarineKind.Squid && (
                        Data.GetInt("BA_whale_hitCount", 0) - Data.GetInt("BA_duel_previousHits", 0) >= 2 ||
                        (Now - Data.GetLong("BA_duel_clashStart", Now)) / 10000000.0 >= 19))
                    BeginDuelBreak(squid);
                SetWhaleStage(WhaleStage.Stalk);
            }
            return;
        }
        if (WhaleStageValue == WhaleStage.Dive)
        {
            // A targeted dive swings forward and to the right for 5 s before stalking again.
            SwimWhaleToward(transform.position + transform.forward * 14 + transform.right * 12, 3f);
            if (WhaleAge >= 5) SetWhaleStage(WhaleStage.Stalk);
            return;
        }
        if (WhaleStageValue == WhaleStage.Attack)
        {
            WhaleStrike(target, dt);
            return;
        }
        // Any stage that is left over is forced to Stalk. The planned attack kind is passed
        // through ForTarget for ship or non-ship targets before the approach.
        if (WhaleStageValue != WhaleStage.Stalk) SetWhaleStage(WhaleStage.Stalk);
        var kind = WhaleMotion.ForTarget((WhaleAttack)Data.GetInt("BA_whale_nextKind", (int)WhaleAttack.Ram), target.GetComponent<Ship>() != null);
        WhaleApproach(target, kind);
    }

    /// <summary>
    /// Uses the blowhole from the visual rig when there is one, and the fixed shape point
    /// otherwise.
    /// </summary>
    internal Vector3 WhaleBlowholeWorld =>
        GetComponent<MarineVisual>()?.WhaleRig?.BlowholeWorld ?? transform.TransformPoint(WhaleShape.Blowhole);

    private void WhaleBreathe()
    {
        // The first call only schedules a breath. When it is due, the whale breathes only if the
        // blowhole is above water, and it tries again on every step until it is.
        long due = Data.GetLong("BA_whale_nextBreath", 0);
        if (due == 0) { Data.Set("BA_whale_nextBreath", ZNet.instance.GetTime().AddSeconds(WhaleMotion.BreathDelay(UnityEngine.Random.value)).Ticks); return; }
        if (Now < due) return;
        var blowhole = WhaleBlowholeWorld;
        WaterVolume ignored = null;
        if (!WhaleMotion.BreathAboveWater(blowhole.y, Floating.GetWaterLevel(blowhole, ref ignored))) return;
        Data.Set("BA_whale_blow", Now); Data.Set("BA_whale_breathed", true);
        Data.Set("BA_whale_nextBreath", ZNet.instance.GetTime().AddSeconds(WhaleMotion.BreathDelay(UnityEngine.Random.value)).Ticks);
    }

    private void FaceWhale(Vector3 target, float dt, float degrees) =>
        QueueTurn(target, degrees);

    internal void BeginWhaleAttack(WhaleAttack kind, GameObject target)
    {
        // The kind is passed through ForTarget for ships. The step wraps after 5 attacks, so step
        // 4 goes on to 0. A ship's step is also saved for a later return.
        kind = WhaleMotion.ForTarget(kind, target.GetComponent<Ship>() != null);
        Data.Set(WhaleAttackKindKey, (int)kind); Data.Set(WhaleAttackKey, Now);
        Data.Set("BA_whale_contactDone", false); Data.Set("BA_whale_aim", target.transform.position);
        int boatAttackStep = (Data.GetInt("BA_whale_boatAttackStep", 0) + 1) % 5;
        Data.Set("BA_whale_boatAttackStep", boatAttackStep);
        if (target.GetComponent<Ship>() != null) Data.Set(WhaleRememberedStep, boatAttackStep);
        // The heading is fixed here. A ram charges along it, and the breach replaces it with its
        // own heading.
        var heading = Character.m_body.rotation * Vector3.forward; Data.Set("BA_whale_heading", heading);
        Data.Set("BA_whale_nextKind", (int)WhaleMotion.BoatAttackAt(boatAttackStep));
        SetWhaleStage(WhaleStage.Attack);
        if (kind == WhaleAttack.Breach) BeginBreach(target);
        WhaleContactGap = float.PositiveInfinity;
        // Carry the target's drift into the attack, except for a ram.
        var currentVelocity = Character.m_body.linearVelocity;
        var targetVelocity = TargetVelocity(target); Data.Set("BA_whale_attackVelocity", targetVelocity);
        Character.m_body.linearVelocity = new Vector3(kind == WhaleAttack.Ram ? 0 : targetVelocity.x,
            currentVelocity.y, kind == WhaleAttack.Ram ? 0 : targetVelocity.z);
        MarineEncounters.Instance?.WarnNearby(transform.position, kind switch
        {
            WhaleAttack.Breach => "BREACH INCOMING — hard turn! Clear the landing!",
            WhaleAttack.Ram => "SPERM WHALE — head down, charge incoming! Turn across its path!",
            WhaleAttack.Tail => "FLUKES RISING — clear the whale's tail!",
            _ => "JAWS OPEN — keep clear of the whale's head!"
        });
    }

    private void WhaleStrike(GameObject target, float dt)
    {
        double age = (Now - Data.GetLong(WhaleAttackKey, 0)) / 10000000.0;
        var kind = WhaleAttackValue;
        // The duration ends the attack and moves to Recovery, which also follows an early stop
        // after a ram hits.
        Character.m_swimTurnSpeed = 0;  // the heading stays fixed through contact
        if (age >= WhaleMotion.Duration(kind))
        { SetWhaleStage(WhaleStage.Recovery); Character.SetMoveDir(Vector3.zero); return; }
        // After its windup a ram charges along its committed heading.
        if (kind == WhaleAttack.Ram && age >= WhaleMotion.Windup(kind))
        {
            // The ram's speed rises from 4 to 9 between 2.4 s and 3.3 s of attack age and follows
            // the fixed heading.
            Character.m_swimSpeed = Mathf.Lerp(4, 9, WhaleMotion.Smooth((age - 2.4) / 0.9));
            Character.SetMoveDir(Data.GetVec3("BA_whale_heading", transform.forward));
        }
        else
        {
            // Other attacks and the ram's windup drift with the saved target velocity, capped at
            // 5.
            var carry = kind == WhaleAttack.Ram ? Vector3.zero : Data.GetVec3("BA_whale_attackVelocity", Vector3.zero);
            Character.SetMoveDir(carry.normalized);
            Character.m_swimSpeed = Mathf.Min(5, carry.magnitude);
        }
        var visibleContactPoint = WhaleContactPoint(kind, age);
        long currentStrike = Data.GetLong(WhaleAttackKey, 0);
        // A new attack starts its sweep at the present contact point, so the first sample does not
        // stretch back to an old strike.
        if (_previousWhaleAttack != currentStrike) { _previousWhaleAttack = currentStrike; _previousWhaleContact = visibleContactPoint; }
        // At most one contact per attack, and only inside the kind's contact window. It is tested
        // against the sweep from the last step's contact point.
        if (!Data.GetBool("BA_whale_contactDone") && WhaleMotion.ContactWindow(kind, age) &&
            WhaleTouches(target, kind, age, _previousWhaleContact, out var impact))
        {
            Data.Set("BA_whale_contactDone", true);
            Data.Set("BA_whale_hitCount", Data.GetInt("BA_whale_hitCount", 0) + 1);
            Data.Set("BA_whale_impactPoint", impact);
            Data.Set("BA_whale_impact", Now);
            // Base damage is scaled by the level multiplier and by the configured whale damage,
            // which counts as 1 when no encounter instance exists.
            float multiplier = SquidEcology.DamageMultiplier(Character.GetLevel())
                * (MarineEncounters.Instance?.WhaleDamage.Value ?? 1f);
            var ship = target.GetComponent<Ship>();
            float strength = WhaleMotion.BaseDamage(kind) * multiplier;
            if (ship != null)
            {
                var wear = ship.GetComponent<WearNTear>();
                var hit = new HitData { m_point = impact, m_hitType = HitData.HitType.EnemyHit };
                hit.m_damage.m_blunt = strength;
                // A breach at level 3 or more replaces the blunt damage with generic damage of 101
                // % of the hull's current health.
                if (kind == WhaleAttack.Breach && Character.GetLevel() >= 3)
                { hit.m_damage.m_blunt = 0; hit.m_damage.m_damage = wear.m_health * 1.01f; }
                hit.SetAttacker(Character); wear.Damage(hit);
                Data.Set("BA_whale_hitShip", ship.GetComponent<ZNetView>().GetZDO().m_uid);
                // The ship's rig, if it has one, is asked to shove the boat for this strike. A
                // breach also strikes crew under the body.
                ship.GetComponent<ShipFishingRig>()?.RequestWhaleShove(this, currentStrike);
                if (kind == WhaleAttack.Breach) BreachCrewImpact(ship, strength);
            }
            else if (target.GetComponent<Character>() is { } victim)
            {
                var hit = new HitData { m_point = impact, m_dir = (target.transform.position - transform.position).normalized,
                    m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = true };
                // A character takes 1.7 × the strength, and can block or dodge it.
                hit.m_damage.m_blunt = strength * 1.7f;
                hit.SetAttacker(Character); victim.Damage(hit);
            }
            if (kind == WhaleAttack.Ram)
            {
                // A ram stops dead on contact.
                Character.SetMoveDir(Vector3.zero); Character.m_body.linearVelocity = Vector3.zero; SetWhaleStage(WhaleStage.Recovery);
            }
        }
        // Saved for the next step, so the ram sweep covers the ground passed in between.
        _previousWhaleContact = visibleContactPoint;
    }

    // The contact point of each attack follows the whale's posed body over time.
    internal Vector3 WhaleContactPoint(WhaleAttack kind, double age, float side = 0, float height = 0)
    {
        // A bite uses the jaw tip turned about the hinge, and a tail uses a point on the fluke arm
        // 8 m back. Every other kind uses the forehead. The side and height arguments shift that
        // point before posing.
        Vector3 local;
        switch (kind)
        {
            case WhaleAttack.Bite: local = WhaleShape.JawHinge + Quaternion.Euler(WhaleMotion.JawAngle(kind, age), 0, 0) * (WhaleShape.JawTip + Vector3.right * side); break;
            case WhaleAttack.Tail:
                local = new Vector3(0, 0, -8) + Quaternion.Euler(WhaleMotion.TailAngle(kind, age), 0, 0) * new Vector3(side, 0, -2.8f); break;
            default: local = WhaleShape.Forehead(0, 0); break;
        }
        local.y += height;
        return WhalePosePoint(local, kind, age);
    }

    /// <summary>
    /// Adds the kind's body lift, then its pitch, then takes the point into the world through the
    /// whale's transform.
    /// </summary>
    internal Vector3 WhalePosePoint(Vector3 local, WhaleAttack kind, double age) =>
        transform.TransformPoint(Vector3.up * WhaleMotion.BodyLift(kind, age) +
                                 Quaternion.Euler(WhaleMotion.BodyPitch(kind, age), 0, 0) * local);

    // Swept contact keeps a fast-moving hull from stepping across the jaw or tail
    // during one fixed update.
    internal bool WhaleTouches(GameObject target, WhaleAttack kind, double age, Vector3 previous, out Vector3 impact)
    {
        // Reach is 1.05 m for a ram and 0.65 m for a jaw sweep. A breach uses its own underside
        // samples.
        impact = WhaleContactPoint(kind, age);
        float reach = kind == WhaleAttack.Ram ? 1.05f : 0.65f;
        if (kind == WhaleAttack.Breach) return BreachTouches(target, age, out impact);
        if (kind == WhaleAttack.Tail)
        {
            // Each fluke is sampled at two points along its arm across 5 frames from 0.2 s back to
            // now, never before the windup. A gap under 0.95 m is a hit.
            foreach (var fluke in WhaleShape.Flukes)
                for (int step = 0; step <= 4; step++)
                    for (int half = 1; half <= 2; half++)
                    {
                        double frame = Math.Max(WhaleMotion.Windup(kind), age - .2 + step * .05);
                        var fromRoot = new Vector3(0, 0, -8) + Quaternion.Euler(WhaleMotion.TailAngle(kind, frame), 0, 0) * Vector3.Lerp(new Vector3(0, .17f, -2.5f), fluke, half / 2f);
                        var point = WhalePosePoint(fromRoot, kind, frame);
                        var candidate = ClosestTarget(target, point);
                        float gap = Vector3.Distance(point, candidate);
                        WhaleContactGap = Mathf.Min(WhaleContactGap, gap);
                        if (gap < .95f)
                        {
                            impact = candidate; return true;
                        }
                    }
            return false;
        }
        if (kind == WhaleAttack.Ram)
        {
            // The ram face sweeps from its previous to its present posture.
            foreach (var local in WhaleShape.RamFace)
            {
                // Each ram-face point is shifted by its offset from the contact point. It is swept
                // in 5 steps from the previous contact to its present place.
                var present = WhalePosePoint(local, kind, age);
                var offset = present - WhaleContactPoint(kind, age);
                for (int frame = 0; frame <= 4; frame++)
                {
                    var point = Vector3.Lerp(previous + offset, present, frame / 4f);
                    var candidate = ClosestTarget(target, point);
                    float gap = Vector3.Distance(candidate, point);
                    WhaleContactGap = Mathf.Min(WhaleContactGap, gap);
                    if (gap <= reach) { impact = candidate; return true; }
                }
            }
            return false;
        }
        if (target.GetComponent<Player>() != null)
        {
            // Against a player only the line of the lower jaw is tested.
            for (int frame = 0; frame < 4; frame++)
            {
                var point = WhalePosePoint(WhaleShape.JawHinge + Quaternion.Euler(WhaleMotion.JawAngle(kind, age), 0, 0) * (WhaleShape.JawTip - Vector3.forward * (frame * .7f)), kind, age);
                var candidate = ClosestTarget(target, point);
                float gap = Vector3.Distance(point, candidate);
                WhaleContactGap = Mathf.Min(WhaleContactGap, gap);
                if (gap <= 1.4f) { impact = candidate; return true; }
            }
            return false;
        }
        // The bite sweep tests 11 stations from 7 m down to 1 m along the jaw, both sides of its
        // width, over 3 frames from 0.1 s back. Every sample also lowers WhaleContactGap.
        for (int step = 0; step <= 10; step++)
            for (int half = -1; half <= 1; half += 2)
                for (int depth = 0; depth <= 2; depth++)
                {
                    float postArc = 7 - step * .6f;
                    double frame = Math.Max(WhaleMotion.Windup(kind), age - .1 + depth * .05);
                    var local = WhaleShape.JawHinge + Quaternion.Euler(WhaleMotion.JawAngle(kind, frame), 0, 0) * new Vector3(half * WhaleShape.JawHalfWidth(postArc), .2f, postArc);
                    var point = WhalePosePoint(local, kind, frame);
                    var candidate = ClosestTarget(target, point);
                    float gap = Vector3.Distance(point, candidate);
                    WhaleContactGap = Mathf.Min(WhaleContactGap, gap);
                    if (gap <= reach) { impact = candidate; return true; }
                }
        return false;
    }

    internal static Vector3 ClosestTarget(GameObject target, Vector3 point)
    {
        // A ship is measured at its hull. A character is measured at its capsule, or at its origin
        // when there is none. A squid's enabled limb hitboxes are tested too, and the nearest
        // point wins.
        var ship = target.GetComponent<Ship>();
        if (ship != null) return ClosestHull(ship, point);
        var capsule = target.GetComponent<CapsuleCollider>();
        var closest = capsule != null ? capsule.ClosestPoint(point) : target.transform.position;
        // Squid limbs carry their own damage hitboxes; test every one of them.
        var hitboxes = target.GetComponent<SquidHitboxes>();
        if (hitboxes != null)
            foreach (var collider in hitboxes.DamageColliders)
            {
                if (collider == null || !collider.enabled) continue;
                var candidate = collider.ClosestPoint(point);
                if ((candidate - point).sqrMagnitude < (closest - point).sqrMagnitude) closest = candidate;
            }
        return closest;
    }

    private static Vector3 TargetVelocity(GameObject target)
    {
        // Horizontal velocity capped at 5. An object with no Rigidbody counts as still.
        var body = target.GetComponent<Rigidbody>();
        var velocity = body != null ? body.linearVelocity : Vector3.zero; velocity.y = 0;
        return Vector3.ClampMagnitude(velocity, 5);
    }

    /// <summary>
    /// The waypoints left, the overshoot points included. It is 0 with no route.
    /// </summary>
    internal int WhaleRouteRemaining => _whaleCourse != null ? _whaleCourse.Count - _whaleCourseIndex : 0;
    /// <summary>
    /// A comma-led trace of the last real waypoint's x and z and the heading's yaw. With no route
    /// it gives empty fields.
    /// </summary>
    internal string WhaleCourseTrace =>
        _whaleCourse != null
            ? "," + _whaleCourse[_whaleCourseEnd].x + "," + _whaleCourse[_whaleCourseEnd].z + "," +
              Quaternion.LookRotation(_whaleCourseHeading).eulerAngles.y
            : ",,,";

    internal bool WhaleHuntingSquid =>
        Kind == MarineKind.Whale && WhaleTarget()?.GetComponent<MarineCreature>()?.Kind == MarineKind.Squid;

    /// <summary>
    /// WhaleTick sets the speed back to −1 at the start of each step, so forward drive lasts only
    /// while the step calls for it.
    /// </summary>
    internal bool WhaleForwardDriven => Kind == MarineKind.Whale && _whaleForwardSpeed >= 0;
    private float _whaleForwardSpeed = -1f;
    private void WhaleForward(float speed) { _whaleForwardSpeed = speed; DriveWhaleForward(); }

    /// <summary>
    /// Drives along the body's own forward axis, so the whale moves where it faces and QueueTurn
    /// steers it.
    /// </summary>
    internal void DriveWhaleForward()
    {
        if (!WhaleForwardDriven || Data == null || !View.IsOwner() || Character.IsDead()) return;
        Character.m_swimSpeed = _whaleForwardSpeed;
        Character.SetMoveDir(Character.m_body.rotation * Vector3.forward);
    }

    /// <summary>
    /// The whale turns at 70°/s while hunting a squid and 32°/s otherwise.
    /// </summary>
    private void SwimWhaleToward(Vector3 point, float speed)
    {
        WhaleForward(speed);
        QueueTurn(point, WhaleHuntingSquid ? 70 : 32);
    }

    /// <summary>
    /// Tries 8 orbit angles around the incoming line. Each end point lies on the hull toward that
    /// angle, moved out by the attack's travel distance plus 3 s of target drift. The whale faces
    /// the target at the end, except for a tail attack, which faces away.
    /// </summary>
    private void PlanWhaleCourse(GameObject target, WhaleAttack attack)
    {
        var source = target.transform.position;
        var incoming = transform.position - source; incoming.y = 0;
        if (incoming.sqrMagnitude < 1) incoming = -transform.forward; incoming.Normalize();
        float travelDistance = attack switch { WhaleAttack.Breach => 19f, WhaleAttack.Ram => 22f, WhaleAttack.Tail => 10.1f, _ => 9.8f };
        float bestScore = float.MaxValue;
        int priorSign = _whaleTurnSign, selectedSign = priorSign;
        _whaleCourse = null;
        foreach (float orbitAngle in new[] { 0f, 45, -45, 90, -90, 135, -135, 180f })
        {
            var priorDirection = Quaternion.Euler(0, orbitAngle, 0) * incoming;
            var terminus = ClosestTarget(target, source + priorDirection * 100)
                         + priorDirection * travelDistance + TargetVelocity(target) * 3;
            var heading = attack == WhaleAttack.Tail ? priorDirection : -priorDirection;
            foreach (int firstSign in new[] { -1, 1 })
                foreach (int secondSign in new[] { -1, 1 })
                {
                    // Each end point is tried with all four first and second turn signs.
                    // WhaleCourse.Build may give none, and that combination is skipped.
                    var candidate = WhaleCourse.Build(transform.position, transform.forward, terminus, heading, firstSign, secondSign);
                    if (candidate == null) continue;
                    // The score is the route length. A first turn that reverses the previous
                    // choice adds 8, and each fourth sampled point from index 10 that comes within
                    // 7 m of the target adds 200.
                    float score = WhaleCourse.Length(candidate) + (priorSign != 0 && firstSign != priorSign ? 8 : 0);
                    for (int check = 10; check < candidate.Count; check += 4)
                    {
                        var owned = candidate[check]; owned.y = source.y;
                        var nearestHull = ClosestTarget(target, owned); nearestHull.y = owned.y;
                        if (Vector3.Distance(nearestHull, owned) < 7f) score += 200;
                    }
                    if (score < bestScore)
                    {
                        bestScore = score; _whaleCourse = candidate; _whaleCourseHeading = heading; selectedSign = firstSign;
                    }
                }
        }
        if (_whaleCourse != null)
        {
            // The route is extended by 8 points 1.5 m apart, 12 m in all, along the end heading.
            // This lets the whale carry on through the end point.
            _whaleCourseEnd = _whaleCourse.Count - 1;
            var finish = _whaleCourse[_whaleCourseEnd];
            for (int check = 1; check <= 8; check++) _whaleCourse.Add(finish + _whaleCourseHeading * (check * 1.5f));
        }
        // The anchor and stage start saved here tell WhaleApproach when the plan is stale.
        _whaleTurnSign = selectedSign; _whaleCourseAnchor = source;
        _whaleCourseIndex = 0; _whaleCourseStage = Data.GetLong(WhaleStageStartKey, 0);
    }

    private void WhaleApproach(GameObject target, WhaleAttack attack)
    {
        // The target range for each attack is the same as the travel distance in PlanWhaleCourse.
        // A tail attack wants the whale facing away from the target.
        var offset = ClosestTarget(target, transform.position) - transform.position; offset.y = 0;
        float desired = attack switch { WhaleAttack.Breach => 19f, WhaleAttack.Ram => 22f, WhaleAttack.Tail => 10.1f, _ => 9.8f };
        var direction = attack == WhaleAttack.Tail ? -offset.normalized : offset.normalized;
        float tolerance = attack switch { WhaleAttack.Ram or WhaleAttack.Breach => 2.5f,
                                          WhaleAttack.Tail => 1.5f, _ => 0.8f };
        // A bite is aligned once the jaw itself reaches the target.
        var jawOrigin = WhaleContactPoint(WhaleAttack.Bite, 2.25);
        bool jawAligned = attack != WhaleAttack.Bite || Vector3.Distance(jawOrigin, ClosestTarget(target, jawOrigin)) < .55f;
        if (attack == WhaleAttack.Bite)
            foreach (double frame in new[] { 1.8, 2.0, 2.2, 2.4 })
                if (WhaleTouches(target, attack, frame, transform.position, out _)) { jawAligned = true; break; }
        bool tailVolumeDue = false;
        // A tail is due within 17 m with the whale facing away within 60°, and one of three swing
        // frames must touch the target.
        if (attack == WhaleAttack.Tail && offset.magnitude < 17 && Vector3.Dot(transform.forward, direction) > .5f)
            foreach (double frame in new[] { 2.35, 2.5, 2.65 })
                if (WhaleTouches(target, WhaleAttack.Tail, frame, transform.position, out _)) { tailVolumeDue = true; break; }
        bool aligned = attack switch
        {
            WhaleAttack.Bite => jawAligned && Vector3.Dot(transform.forward, direction) > (WhaleHuntingSquid ? .45f : .8f),
            WhaleAttack.Tail => tailVolumeDue,
            _ => Mathf.Abs(offset.magnitude - desired) < tolerance && Vector3.Dot(transform.forward, direction) > .98f,
        };
        // An attack begins only after 0.5 s in the stage, when aligned and within 2 m of the
        // surface. The route is then thrown away.
        if (WhaleAge > 0.5 && aligned && Character.GetLiquidLevel() - transform.position.y < 2)
        { _whaleForwardSpeed = -1f; BeginWhaleAttack(attack, target); _whaleCourse = null; return; }
        if (attack == WhaleAttack.Bite)
        {
            var targetVelocity = TargetVelocity(target);
            // Beyond 14 m the bite chase runs at 7. Closer in it runs at target speed + 1.6,
            // clamped to 3.2–7. It aims 0.45 s ahead of a squid's nearest point and 1.2 s ahead of
            // other targets.
            float biteSpeed = offset.magnitude > 14 ? 7f
                : Mathf.Clamp(targetVelocity.magnitude + 1.6f, 3.2f, 7f);
            var hullPoint = WhaleHuntingSquid ? ClosestTarget(target, jawOrigin) : target.transform.position;
            SwimWhaleToward(hullPoint + targetVelocity * (WhaleHuntingSquid ? .45f : 1.2f), biteSpeed);
            return;
        }
        var currentOffset = target.transform.position - _whaleCourseAnchor; currentOffset.y = 0;
        // A new route is planned when there is none, when the stage has restarted, or when the
        // target has moved more than 6 m since planning. With no usable route the whale swims
        // straight at 4.
        if (_whaleCourse == null || _whaleCourseStage != Data.GetLong(WhaleStageStartKey, 0) || currentOffset.magnitude > 6)
            PlanWhaleCourse(target, attack);
        if (_whaleCourse == null)
        {
            SwimWhaleToward(target.transform.position, 4); return;
        }
        var flatPosition = transform.position; flatPosition.y = 0;
        int nearest = _whaleCourseIndex; float nearestDistance = float.MaxValue;
        // Only the next 13 waypoints are searched, so the whale cannot jump ahead on a route that
        // loops back near itself. Points within 4 m are then passed by.
        for (int search = _whaleCourseIndex; search < Mathf.Min(_whaleCourse.Count, _whaleCourseIndex + 13); search++)
        {
            var gap = flatPosition - _whaleCourse[search]; float distance = gap.sqrMagnitude;
            if (distance < nearestDistance) { nearestDistance = distance; nearest = search; }
        }
        _whaleCourseIndex = nearest;
        while (_whaleCourseIndex < _whaleCourse.Count - 1 &&
               Vector3.Distance(flatPosition, _whaleCourse[_whaleCourseIndex]) < 4f)
            _whaleCourseIndex++;
        var finish = _whaleCourse[_whaleCourseEnd];
        float terminalRange = Vector3.Distance(flatPosition, finish);
        var point = _whaleCourse[_whaleCourseIndex]; point.y = transform.position.y;
        float routeSpeed = Mathf.Min(7f,
            Mathf.Max(3.3f, TargetVelocity(target).magnitude + 2f));
        // The whale travels at 7 until six points before the end. Then it slows toward the route
        // speed as the end draws within 9 m. Route speed is target speed + 2, clamped to 3.3–7.
        float travelSpeed = _whaleCourseIndex < _whaleCourseEnd - 6 ? 7f
            : Mathf.Lerp(routeSpeed, 7f, Mathf.Clamp01(terminalRange / 9f));
        SwimWhaleToward(point, travelSpeed);
        // Five points past the end, or after 45 s, the stage restarts as Stalk. That resets the
        // stage clock and forces a new plan.
        if (_whaleCourseIndex >= _whaleCourseEnd + 5 || WhaleAge > 45)
        { SetWhaleStage(WhaleStage.Stalk); _whaleCourse = null; }
    }
}
