/*
 * Runs a sea boss that swims, turns, attacks a ship and shows the results on every client. The
 * owner simulates it in FixedUpdate and writes its state into the networked ZDO: current move,
 * move start time, start point, aim, direction, contact flag and the times of impacts, breaths and
 * hurts. Every client reads those keys in Update to animate the rig, play sounds and draw the
 * warning ring. Moves loop from Circle to an attack (StartAttack) to Recover and back to Circle,
 * with a stored cycle counter choosing the next attack. From phase 3 the MobyBoarding component
 * takes over. Motion always goes through Swim or AttackTick, then Steer, then MoveBody. The
 * Eternal tag changes the sea level, arena centre, announcements, contact rules and death
 * handling.
 */
using System.Linq;
using UnityEngine;

namespace BetterAngling;

public sealed class WhiteWhaleBoss : MonoBehaviour
{
    internal Character Character;
    internal ZNetView View;
    internal MobySession Session;
    /// <summary>
    /// Forward speed in metres per second. The owner sets it through Swim and AttackTick; the rig
    /// also reads it to drive the swimming animation.
    /// </summary>
    internal float Speed;
    /// <summary>
    /// Yaw rate in degrees per second. Steer integrates it, and the rig receives it divided by 32
    /// as its turn input.
    /// </summary>
    internal float TurnRate;
    internal float TurnAcceleration;
    internal MobyBoarding Boarding;
    /// <summary>
    /// Yaw that Steer integrates itself instead of reading it back from the rigidbody; it is seeded
    /// once, the first time Steer runs.
    /// </summary>
    float steeringYaw;
    bool steeringReady;
    float nextBreath;
    float pitchBlend;
    float bankBlend;
    AudioSource voice;
    AudioSource timber;
    LineRenderer warning;
    Material warningMaterial;
    float nextGroan;
    PursuitVoice calls;
    bool presentationReady;
    /// <summary>
    /// Last values PresentEternal observed, so it can react only to events that changed since the
    /// previous frame.
    /// </summary>
    int seenPhase;
    int seenMove;
    double seenImpact;
    double seenBreath;
    double seenHurt;
    /// <summary>
    /// Starts at -10 so that Time.time - hurtAt is already large at start and no hurt reaction
    /// shows.
    /// </summary>
    float hurtAt = -10f;
    /// <summary>
    /// The nearest castaway is cached and searched again only every 0.35 s, not on every physics
    /// step.
    /// </summary>
    float nextSwimmerCheck;
    Player castaway;
    readonly MobyCrewContact crewContact = new();

    /// <summary>
    /// Null while the view is missing or invalid; most methods return early in that case.
    /// </summary>
    internal ZDO Data => View != null && View.IsValid() ? View.GetZDO() : null;
    /// <summary>
    /// Falls back to Circle when there is no ZDO, so the presentation code still has a move to work
    /// with.
    /// </summary>
    internal WhiteWhaleMove Move => Data == null ? WhiteWhaleMove.Circle : (WhiteWhaleMove)Data.GetInt("ww_move");
    internal bool Eternal => EternalHuntCombat.Tagged(Data);
    /// <summary>
    /// Eternal hunts take their phase from EternalHuntCombat. The boarding flag pins the phase at
    /// 3. Otherwise the phase is the larger of the stored minimum (ww_minPhase, default 1) and the
    /// phase for the current health fraction. Because FixedUpdate writes the phase back, healing
    /// never lowers it. Max health is floored at 1 to avoid dividing by zero.
    /// </summary>
    internal int Phase => Eternal ? EternalHuntCombat.Phase(Data)
        : Data?.GetBool("ww_boarding") ?? false ? 3
        : Mathf.Max(Data?.GetInt("ww_minPhase", 1) ?? 1, MobyRealmRules.Phase(Character.GetHealth() / Mathf.Max(1f, Character.GetMaxHealth())));
    float SeaLevel => Eternal ? EternalHuntArena.Center.y : 6000f;
    Vector3 ArenaCenter => Eternal ? EternalHuntArena.Center : Session.Center;
    /// <summary>
    /// Seconds since the last SetMove stamped ww_time; this is 0 when there is no data. Every move
    /// timer (windup, settling, recovery) is measured from this value.
    /// </summary>
    internal float Age => (float)(MobySession.Now - (Data == null ? MobySession.Now : MobyStoredTime.ReadMobyTime(Data, "ww_time")));
    internal int Hits => Data?.GetInt("ww_hits", 0) ?? 0;

    void Awake()
    {
        Character = GetComponent<Character>();
        View = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Configures the rigidbody, adds the boarding and eternal-only components and initialises
    /// health once. Outside batch mode it also builds the audio sources and the warning line. It
    /// returns at once without a ZDO.
    /// </summary>
    void Start()
    {
        if (Data == null) return;
        // Gravity is off because position is driven entirely through MovePosition in MoveBody.
        Character.m_body.useGravity = false;
        Character.SetLookDir(transform.forward);
        Character.m_body.interpolation = RigidbodyInterpolation.Interpolate;
        Character.m_body.centerOfMass = Vector3.zero;
        Boarding = gameObject.AddComponent<MobyBoarding>();
        Boarding.Boss = this;
        if (Eternal)
        {
            Character.m_defeatSetGlobalKey = "";
            gameObject.AddComponent<EternalBoarding>();
            gameObject.AddComponent<EternalFinaleActor>();
            if (!Application.isBatchMode) gameObject.AddComponent<HuntBattleMusic>();
        }

        // The ww_initialized flag lives in the ZDO, so only the first owner sets 30000 health and
        // the Circle move; later loads keep the stored state.
        if (View.IsOwner() && !Data.GetBool("ww_initialized"))
        {
            Data.Set("ww_initialized", true);
            Character.SetMaxHealth(30000f);
            Character.SetHealth(30000f);
            SetMove(WhiteWhaleMove.Circle);
        }
        // rescale health to the current maximum, keeping the fraction (only if not downed)
        if (View.IsOwner() && Character.GetHealth() > 0f && Character.GetMaxHealth() != 30000f)
        {
            // Keeps the health fraction across a max-health change. For example, 15000 of 20000
            // gives 0.75, which becomes 22500 of 30000. While boarding, health is instead set from
            // the stab count.
            float fraction = Character.GetHealth() / Mathf.Max(1f, Character.GetMaxHealth());
            Character.SetMaxHealth(30000f);
            Character.SetHealth(Data.GetBool("ww_boarding") ? MobyRealmRules.BoardingRemaining(Boarding.Stabs) : fraction * 30000f);
        }

        // Unsubscribed again in OnDestroy.
        Character.m_onDamaged += Hurt;
        // Batch mode has no audio or visuals, so voice, timber, calls and warning stay null there;
        // Play and Update check for that.
        if (!Application.isBatchMode)
        {
            voice = gameObject.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 0.85f;
            voice.minDistance = 70f;
            voice.maxDistance = 350f;
            voice.dopplerLevel = 0f;
            if (AudioMan.instance != null) voice.outputAudioMixerGroup = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").FirstOrDefault();
            timber = gameObject.AddComponent<AudioSource>();
            timber.playOnAwake = false;
            // The hull-timber source copies the voice's 3D falloff and mixer group.
            timber.spatialBlend = voice.spatialBlend;
            timber.minDistance = voice.minDistance;
            timber.maxDistance = voice.maxDistance;
            timber.dopplerLevel = 0f;
            timber.outputAudioMixerGroup = voice.outputAudioMixerGroup;
            timber.clip = HuntImpactAudio.Timber;
            calls = new PursuitVoice(voice);

            // The ring lives on its own GameObject. OnDestroy destroys it together with its
            // material.
            warning = new GameObject("White Whale attack water warning").AddComponent<LineRenderer>();
            warning.useWorldSpace = true;
            warning.positionCount = 0;
            warning.widthMultiplier = 0.65f;
            warningMaterial = MobyArenaVisual.Surface(new Color(0.88f, 0.47f, 0.18f));
            warning.sharedMaterial = warningMaterial;
        }
    }

    void Hurt(float damage, Character attacker)
    {
        // reacts to hits regardless of weapon (harpoons, arrows, bolts, mace)
        if (damage <= 0f) return;
        // Writing the time is enough here. PresentEternal on each client sees eh_hurt move past
        // seenHurt and calls PresentHurt within 2 s.
        if (Eternal)
        {
            // replicated: every client presents the hurt reaction from the stored time
            MobyStoredTime.WriteMobyTime(Data, "eh_hurt", MobySession.Now);
            return;
        }
        PresentHurt();
    }

    void PresentHurt()
    {
        // Feeds the rig's time-since-hurt value. Phase 2 routes the cry through PursuitVoice;
        // phase 3 plays the louder wound cry.
        hurtAt = Time.time;
        if (Phase == 2) { calls?.Hurt(); return; }
        Play(Phase == 3 ? WhaleSound.WoundCry : WhaleSound.Hurt, Phase == 3 ? 1f : 0.85f);
    }

    /// <summary>
    /// Starting a move resets Age through ww_time and clears the contact flag, so the next strike
    /// can land once. It also clears the eternal line-up latch and bumps eh_moveSeq, which lets
    /// clients notice a new move even when it repeats the previous one.
    /// </summary>
    internal void SetMove(WhiteWhaleMove move)
    {
        Data.Set("ww_move", (int)move);
        MobyStoredTime.WriteMobyTime(Data, "ww_time", MobySession.Now);
        Data.Set("ww_contact", false);
        Data.Set("eh_lineup", false);
        Data.Set("eh_moveSeq", Data.GetInt("eh_moveSeq", 0) + 1);
    }

    /// <summary>
    /// Freezes the attack geometry in the ZDO: start position, aim point and flat unit direction to
    /// the target. If the target is straight above, the direction is zero; AttackTick then uses
    /// Vector3.forward.
    /// </summary>
    internal void StartAttack(WhiteWhaleMove move, Vector3 target)
    {
        SetMove(move);
        Data.Set("ww_start", transform.position);
        Data.Set("ww_aim", target);
        Vector3 direction = Vector3.ProjectOnPlane(target - transform.position, Vector3.up).normalized;
        // The tail strike is made facing away from the target, because Contact places the tail
        // point 18 units behind the body.
        if (move == WhiteWhaleMove.Tail) direction = -direction;
        Data.Set("ww_direction", direction);
        Data.Set("ww_phase", Phase);
        if (!Eternal) AnnounceAttack(move);
    }

    /// <summary>
    /// Ram falls through to the last text; it shares the Awareness sound with Breach.
    /// </summary>
    void AnnounceAttack(WhiteWhaleMove move)
    {
        MobyRealm.Say(move == WhiteWhaleMove.Breach ? "WHITE SKY — steer clear of his landing!"
            : move == WhiteWhaleMove.Tail ? "FLUKES RISING — keep away from the stern!"
            : move == WhiteWhaleMove.Jaw ? "JAWS OPEN — strike, then pull away!" : "WHITE WAKE — turn across his charge!");
        Play(move == WhiteWhaleMove.Tail ? WhaleSound.TailLift : move == WhiteWhaleMove.Jaw ? WhaleSound.JawOpen : WhaleSound.Awareness);
    }

    void FixedUpdate()
    {
        // The crew throw advances on every client, before the owner check below.
        if (Data != null && Eternal) crewContact.AdvanceThrow(this, Time.fixedDeltaTime);
        if (Data == null || !View.IsOwner() || Character == null) return;
        Character.m_body.useGravity = false;
        // Angular velocity is zeroed so physics never spins the body between MoveRotation calls.
        if (!Character.m_body.isKinematic) Character.m_body.angularVelocity = Vector3.zero;
        Character.SetLookDir(transform.forward);
        // Classic death sequence. He glides 1 m/s forward and 2 m/s down while pitching from 0 to
        // 45 degrees over 6 s of Age. Then he wins the matching session, grants the reward once
        // (guarded by a ZDO flag) and destroys the view.
        if (Move == WhiteWhaleMove.Dead && !Eternal)
        {
            if (!Character.m_body.isKinematic) Character.m_body.linearVelocity = Vector3.zero;
            Character.m_body.MovePosition(transform.position + (transform.forward - Vector3.up * 2f) * Time.fixedDeltaTime);
            Character.m_body.MoveRotation(Quaternion.Euler(Mathf.Lerp(0f, 45f, Mathf.Clamp01(Age / 6f)), transform.eulerAngles.y, 0f));
            if (Age >= 6f)
            {
                if (Session == null) Session = MobyRealm.Active;
                if (Session != null && Session.Id == Data.GetString("BA_whiteRealm")) Session.Win();
                if (!Data.GetBool("BA_marine_rewarded"))
                {
                    Data.Set("BA_marine_rewarded", true);
                    MarineEncounters.Instance?.NotifyKill(MarineKind.Moby, transform.position, Data.m_uid, Data.GetString("BA_marine_attackers"));
                }
                View.Destroy();
            }
            return;
        }
        if (Character.IsDead()) return;
        if (Eternal)
        {
            // A false tick from EternalHuntCombat freezes him in place for this step.
            if (!EternalHuntCombat.Tick(this))
            {
                if (!Character.m_body.isKinematic) Character.m_body.linearVelocity = Vector3.zero;
                return;
            }
        }
        else
        {
            if (Session == null) Session = MobyRealm.Active;
            // Classic fights only simulate while the session is in the Battle state.
            if (Session == null || Session.State != MobyRealmState.Battle)
            {
                if (!Character.m_body.isKinematic) Character.m_body.linearVelocity = Vector3.zero;
                return;
            }
        }
        if (Eternal && Data.GetBool("eh_castaways")) { HuntCastaways(); return; }
        if (Eternal && EternalFinale.Tick(this)) return;
        Ship ship = Eternal ? EternalHuntCombat.Ship(EternalHuntCombat.Id(Data)) : Session.Boat;
        if (ship == null) return;
        float dt = Time.fixedDeltaTime;
        float water = Eternal ? SeaLevel : Session.Arena.Water(transform.position);
        int phase = Phase;
        // Stores the phase as the new minimum, so the Phase property can never fall back.
        Data.Set("ww_minPhase", phase);
        // Announces only when the phase differs from the last announced one.
        if (!Eternal && phase != Data.GetInt("ww_announced"))
        {
            Data.Set("ww_announced", phase);
            MobyRealm.Say(phase == 2 ? "II · THE TEMPEST" : phase == 1 ? "I · THE HUNT" : "III · THE LAST HARPOON — board him and stab the old wounds!");
            Play(WhaleSound.Awareness);
        }

        if (Eternal && phase == 3)
        {
            // A breach already under way finishes; otherwise the boarding choreography takes over.
            if (Move == WhiteWhaleMove.Breach && Age >= MobyRealmRules.Windup(Move) &&
                Age < MobyRealmRules.Windup(Move) + MobyRealmRules.BreachDuration + 0.8f)
                AttackTick(ship, water, dt);
            else
            {
                if (Move != WhiteWhaleMove.Boarding && Move != WhiteWhaleMove.BoardingApproach) SetMove(WhiteWhaleMove.BoardingApproach);
                Boarding.Tick(ship, water, dt);
            }
            return;
        }

        // Classic phase 3 starts boarding at once unless a breach is still in the air. The flag
        // pins Phase at 3 and health is reset to the boarding remainder.
        if (phase == 3 && Move != WhiteWhaleMove.Boarding && Move != WhiteWhaleMove.BoardingApproach &&
            !(Move == WhiteWhaleMove.Breach && Age < MobyRealmRules.Windup(Move) + MobyRealmRules.BreachDuration))
        {
            Data.Set("ww_boarding", true);
            Character.SetHealth(MobyRealmRules.BoardingRemaining(Boarding.Stabs));
            SetMove(WhiteWhaleMove.BoardingApproach);
        }
        if (Move == WhiteWhaleMove.BoardingApproach || Move == WhiteWhaleMove.Boarding)
        {
            Boarding.Tick(ship, water, dt);
            return;
        }

        if (Move == WhiteWhaleMove.Circle)
        {
            // The cycle counter picks the next attack and the side of the ship to wait on. The
            // angle is cycle × 137 + 35 degrees: cycle 0 gives 35°, cycle 1 gives 172° and cycle 2
            // gives 309°.
            int cycle = Data.GetInt("ww_cycle", 0);
            WhiteWhaleMove move = MobyRealmRules.NextAttack(phase, cycle);
            float angle = (cycle * 137 + 35) * Mathf.Deg2Rad;
            Vector3 side = new(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            float offset = move == WhiteWhaleMove.Tail ? 26f : move == WhiteWhaleMove.Jaw ? 37f : 70f;
            Vector3 goal = ship.transform.position + side * offset;
            Vector3 fromCenter = Vector3.ProjectOnPlane(goal - ArenaCenter, Vector3.up);
            // The waiting point is pulled back so it stays within 145 m of the arena centre.
            if (fromCenter.magnitude > 145f) goal = ArenaCenter + fromCenter.normalized * 145f;
            // He is settled once Age passes 1 s (eternal) or 5 s (classic) and he is within 12 m
            // horizontally of the goal, or in any case once Age passes 24 s.
            bool settled = Age > (Eternal ? 1f : 5f) &&
                (Vector3.Distance(Vector3.ProjectOnPlane(transform.position - goal, Vector3.up), Vector3.zero) < 12f || Age > 24f);
            // eh_lineup latches the line-up until the next SetMove. He turns toward the ship (away
            // from it for a tail strike) at 7.5 m/s, 4 m under water. He attacks only when his
            // heading is within 12° of that direction and his turn rate is below 15°/s.
            if (Eternal && (settled || Data.GetBool("eh_lineup")))
            {
                Data.Set("eh_lineup", true);
                Vector3 ahead = Vector3.ProjectOnPlane(ship.transform.position - transform.position, Vector3.up).normalized;
                if (move == WhiteWhaleMove.Tail) ahead = -ahead;
                Speed = Mathf.MoveTowards(Speed, 7.5f, 7f * dt);
                Quaternion heading = Steer(ahead, dt);
                Vector3 p = Character.m_body.position + heading * Vector3.forward * Speed * dt;
                p.y = Mathf.MoveTowards(p.y, water - 4f, 4f * dt);
                MoveBody(p, heading, 0f, dt);
                if (Vector3.Angle(heading * Vector3.forward, ahead) < 12f && Mathf.Abs(TurnRate) < 15f) StartAttack(move, ship.transform.position);
            }
            else
            {
                Swim(goal, MobyRealmRules.Speed(phase), water - 4f, dt);
                if (settled) StartAttack(move, ship.transform.position);
            }
        }
        else if (Move == WhiteWhaleMove.Recover)
        {
            // The recovery point is set by AttackTick; the default is 23 m off the ship's right
            // side. He swims slowly, 1.4 m under the surface, then advances the cycle after the
            // phase's recovery time.
            Vector3 goal = Data.GetVec3("ww_recovery", ship.transform.position + ship.transform.right * 23f);
            Swim(goal, 3f, water - 1.4f, dt);
            if (Age > MobyRealmRules.Recovery(phase))
            {
                Data.Set("ww_cycle", Data.GetInt("ww_cycle", 0) + 1);
                SetMove(WhiteWhaleMove.Circle);
            }
        }
        else
        {
            AttackTick(ship, water, dt);
        }
        // Breaths come at a whole number of seconds from 15 to 29, and only when he is near the
        // surface. The stored time drives the rig's breath animation on every client.
        if (Time.time > nextBreath && transform.position.y > water - 4f)
        {
            nextBreath = Time.time + UnityEngine.Random.Range(15, 30);
            MobyStoredTime.WriteMobyTime(Data, "ww_breath", MobySession.Now);
            if (!Eternal) Play(WhaleSound.Breath);
        }
    }

    /// <summary>
    /// Used while the eternal hunt flags castaways. He hunts the nearest living member and, on
    /// success, hands the swimmer to the hunt state.
    /// </summary>
    void HuntCastaways()
    {
        // In an eternal hunt: he chases the nearest crew member in the water and takes them with his jaws.
        EternalHunt eh = EternalHunt.Instance;
        string id = EternalHuntCombat.Id(Data);
        if (Time.time >= nextSwimmerCheck)
        {
            nextSwimmerCheck = Time.time + 0.35f;
            castaway = Player.GetAllPlayers().Where(p => !p.IsDead() && EternalHuntCombat.Member(Data, p)).OrderBy(p => (p.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        }
        if (castaway == null) return;
        // Forces the Jaw move only when it isn't already Jaw, so Age keeps counting from the first
        // switch.
        if (Move != WhiteWhaleMove.Jaw) SetMove(WhiteWhaleMove.Jaw);
        Vector3 mark = castaway.GetCenterPoint();
        // The jaw point is 25 units ahead and 0.875 down in local space, the same scaled offset
        // Contact uses for front strikes.
        Vector3 jaws = transform.TransformPoint(new Vector3(0f, -0.7f, 20f) * 1.25f);
        Swim(mark, 14f, Mathf.Clamp(mark.y, SeaLevel - 4f, SeaLevel + 1f), Time.fixedDeltaTime);
        // A take needs at least 2 s in the Jaw move and the jaws within 7 m of the swimmer.
        if (Age < 2f || Vector3.Distance(jaws, mark) > 7f) return;
        if (!eh.Identity(castaway.GetComponent<ZNetView>().GetZDO().GetOwner(), castaway.GetZDOID(), out string victim)) return;
        if (eh.State.TakeSwimmer(id, victim))
        {
            MobyStoredTime.WriteMobyTime(Data, "ww_impact", MobySession.Now);
            Data.Set("ww_impactPoint", mark);
            Data.Set("eh_impactMove", (int)WhiteWhaleMove.Jaw);
            Data.Set("eh_hitHull", false);
            // Clearing the cache and the check timer makes the next step search for a new target
            // at once.
            castaway = null;
            nextSwimmerCheck = 0f;
            SetMove(WhiteWhaleMove.Circle);
        }
    }

    /// <summary>
    /// Steers toward the target's horizontal bearing while easing the height toward y, then moves
    /// the body through MoveBody.
    /// </summary>
    internal void Swim(Vector3 target, float speed, float y, float dt)
    {
        Vector3 direction = Vector3.ProjectOnPlane(target - Character.m_body.position, Vector3.up);
        float forward = Vector3.Dot(Character.m_body.rotation * Vector3.forward, direction.normalized);
        // Facing the target gives full speed; facing sideways or away gives 45%. For example,
        // speed 10 at 90° off gives 4.5.
        float desired = speed * Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(forward));
        // arrival slows him down, but never below the line-up speed
        if (Eternal && Move == WhiteWhaleMove.Circle) desired = Mathf.Max(7.5f, desired * Mathf.Clamp01(direction.magnitude / 28f));
        if (Move == WhiteWhaleMove.Recover) desired = Mathf.Max(3f, desired * Mathf.Clamp01(direction.magnitude / 15f));
        Speed = Mathf.MoveTowards(Speed, desired, 7f * dt);
        Quaternion heading = Steer(direction, dt);
        Vector3 position = Character.m_body.position + heading * Vector3.forward * Speed * dt;
        position.y = Mathf.MoveTowards(position.y, y, 6f * dt);
        // Pitch follows the vertical rate times 3, clamped to ±35°. Descending at the full 6 m/s
        // gives 18°; a positive value tips the nose down.
        float desiredPitch = Mathf.Clamp((Character.m_body.position.y - position.y) / dt * 3f, -35f, 35f);
        MoveBody(position, heading, desiredPitch, dt);
        // Clears the Character's own move direction on each swim step.
        Character.SetMoveDir(Vector3.zero);
    }
    // Turning is limited by angular inertia; the hull never turns instantaneously.
    internal Quaternion Steer(Vector3 direction, float dt)
    {
        // The yaw is seeded from the rigidbody only once; after that the stored yaw is the source
        // of truth.
        if (!steeringReady)
        {
            steeringYaw = Character.m_body.rotation.eulerAngles.y;
            steeringReady = true;
        }
        float current = steeringYaw;
        // A near-zero direction keeps the current yaw. Atan2(x, z) measures yaw from +Z, matching
        // Unity's forward.
        float desired = direction.sqrMagnitude < 0.01f ? current : Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        TurnRate = MobyRealmRules.TurnRate(Mathf.DeltaAngle(current, desired), TurnRate, ref TurnAcceleration, dt);
        // While circling or recovering, the turn rate is bounded by his speed.
        if (Move == WhiteWhaleMove.Circle || Move == WhiteWhaleMove.Recover)
        {
            // The turn rate is capped at Speed / 15 radians per second, which is a turning radius
            // of 15 m. At 7.5 m/s that is about 28.6°/s, so a slow whale turns slowly.
            float limit = Speed / 15f * Mathf.Rad2Deg;
            TurnRate = Mathf.Clamp(TurnRate, -limit, limit);
        }
        // Repeat keeps the yaw in [0, 360).
        steeringYaw = Mathf.Repeat(current + TurnRate * dt, 360f);
        return Quaternion.Euler(0f, steeringYaw, 0f);
    }
    internal void MoveBody(Vector3 p, Quaternion heading, float pitch, float dt, float roll = 0f)
    {
        // Eternal bodies are clamped horizontally to 180 m from the arena centre and vertically to
        // within 20 m of sea level.
        if (Eternal)
        {
            // keep him within 180 m of the eternal arena's centre and within 20 m of the sea level
            Vector3 outward = Vector3.ProjectOnPlane(p - EternalHuntArena.Center, Vector3.up);
            if (outward.magnitude > 180f) { Vector3 held = EternalHuntArena.Center + outward.normalized * 180f; p.x = held.x; p.z = held.z; }
            p.y = Mathf.Clamp(p.y, SeaLevel - 20f, SeaLevel + 20f);
        }
        // smooth pitch and roll
        pitchBlend = Mathf.Lerp(pitchBlend, pitch, 1f - Mathf.Exp(-dt * 4f));
        bankBlend = Mathf.Lerp(bankBlend, roll, 1f - Mathf.Exp(-dt * 3f));
        // Velocity is cleared so only MovePosition moves the body. Kinematic bodies are skipped
        // because their velocity cannot be set.
        if (!Character.m_body.isKinematic) Character.m_body.linearVelocity = Vector3.zero;
        Character.m_body.MoveRotation(heading * Quaternion.Euler(pitchBlend, 0f, bankBlend));
        Character.m_body.MovePosition(p);
    }

    /// <summary>
    /// Runs every attack move from its stored geometry. During the windup he sinks and aims; then
    /// he strikes; then he switches to Recover once the strike duration has passed.
    /// </summary>
    void AttackTick(Ship ship, float water, float dt)
    {
        WhiteWhaleMove move = Move;
        float windup = MobyRealmRules.Windup(move);
        float time = Age;
        Vector3 direction = Data.GetVec3("ww_direction", transform.forward);
        Vector3 start = Data.GetVec3("ww_start", Vector3.zero);
        Vector3 aim = Data.GetVec3("ww_aim", Vector3.zero);
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;

        if (move == WhiteWhaleMove.Breach && time >= windup && time < windup + MobyRealmRules.BreachDuration)
        {
            float elapsed = time - windup;
            // The horizontal speed is the start-to-aim distance divided by the breach duration, so
            // he lands on the aim point as the arc ends. For example, 60 m over 3 s is 20 m/s.
            float planar = Vector3.Distance(Vector3.ProjectOnPlane(start - aim, Vector3.up), Vector3.zero) / MobyRealmRules.BreachDuration;
            Vector3 point = start + direction * planar * elapsed;
            point.y = SeaLevel + MobyRealmRules.BreachHeight(elapsed);
            // The vertical speed 15 - 9.81t against the horizontal speed gives the nose angle: up
            // while rising, down while falling. The roll peaks at 15° mid-arc.
            float pitch = -Mathf.Atan2(15f - 9.81f * elapsed, Mathf.Max(1f, planar)) * Mathf.Rad2Deg;
            MoveBody(point, Steer(direction, dt), pitch, dt, Mathf.Sin(elapsed / MobyRealmRules.BreachDuration * Mathf.PI) * 15f);
            Speed = planar;
        }
        else if (time < windup)
        {
            Quaternion heading = Steer(direction, dt);
            Speed = Mathf.MoveTowards(Speed, move == WhiteWhaleMove.Tail ? 1f : 2f, 6f * dt);
            Vector3 p = Character.m_body.position + heading * Vector3.forward * Speed * dt;
            // Windup depths below the water are 9 m for a breach, 1.5 m for a tail strike and 2 m
            // otherwise.
            p.y = Mathf.MoveTowards(p.y, water - (move == WhiteWhaleMove.Breach ? 9f : move == WhiteWhaleMove.Tail ? 1.5f : 2f), 4f * dt);
            MoveBody(p, heading, move == WhiteWhaleMove.Breach ? 12f : 0f, dt);
            // refine the breach bearing while he's still submerged
            if (move == WhiteWhaleMove.Breach)
            {
                // The start and direction are rewritten on every windup step, so the arc begins
                // wherever he is when the windup ends.
                Data.Set("ww_start", p);
                Vector3 refined = Vector3.ProjectOnPlane(aim - p, Vector3.up);
                if (refined.sqrMagnitude > 0.01f) Data.Set("ww_direction", refined.normalized);
            }
        }
        else if (move == WhiteWhaleMove.Ram || move == WhiteWhaleMove.Jaw)
        {
            Quaternion heading = Steer(direction, dt);
            // A ram charges at 1.5 times the phase speed; a jaw strike closes in at 7 m/s.
            Speed = Mathf.MoveTowards(Speed, move == WhiteWhaleMove.Ram ? MobyRealmRules.Speed(Phase) * 1.5f : 7f, 10f * dt);
            Vector3 p = Character.m_body.position + heading * Vector3.forward * Speed * dt;
            p.y = Mathf.MoveTowards(p.y, water - 1.5f, 5f * dt);
            MoveBody(p, heading, 0f, dt);
        }
        else
        {
            // tail strike and breach landing: hold still
            Character.m_body.linearVelocity = Vector3.zero;
            Speed = Mathf.MoveTowards(Speed, 0f, 8f * dt);
            MoveBody(Character.m_body.position, Steer(direction, dt), 0f, dt);
        }

        // At most one hit per move, because of ww_contact. A breach can connect only in its last
        // 0.65 s of flight.
        if (time >= windup && (move != WhiteWhaleMove.Breach || time > windup + MobyRealmRules.BreachDuration - 0.65f) && !Data.GetBool("ww_contact")) Contact(ship, move);
        if (time > windup + MobyRealmRules.StrikeDuration(move))
        {
            // The recovery point is 13 m from the ship, horizontally, on the whale's side.
            Vector3 toSea = Vector3.ProjectOnPlane(transform.position - ship.transform.position, Vector3.up).normalized;
            Data.Set("ww_recovery", ship.transform.position + toSea * 13f);
            SetMove(WhiteWhaleMove.Recover);
            if (!Eternal) MobyRealm.Say("THE WHITE WHALE IS SPENT — his scarred flank is exposed!");
        }
    }

    /// <summary>
    /// Damages the ship and, in classic hunts, nearby players. It records the hit for presentation
    /// and returns whether anything was hit.
    /// </summary>
    internal bool Contact(Ship ship, WhiteWhaleMove move)
    {
        // Eternal contact also needs the server, an active hunt and a ship whose eternal tag
        // matches this hunt's id.
        if (Data.GetBool("ww_contact") || Eternal && (!ZNet.instance.IsServer() || !EternalHuntCombat.Active(Data) || !ship.GetComponent<ZNetView>().GetZDO().GetString("BA_eternal_ship").Equals(EternalHuntCombat.Id(Data)))) return false;
        // With this scale the strike points are 3.75 below the body for a breach, 22.5 behind for
        // the tail and 25 ahead otherwise. The reaches are 18.75, 15 and 10.
        float scale = 1.25f;
        Vector3 point = move switch
        {
            WhiteWhaleMove.Breach => transform.position - Vector3.up * 3f * scale,
            WhiteWhaleMove.Tail => transform.TransformPoint(new Vector3(0f, 1f, -18f) * scale),
            _ => transform.TransformPoint(new Vector3(0f, -0.6f, 20f) * scale)
        };
        float reach = (move == WhiteWhaleMove.Breach ? 15f : move == WhiteWhaleMove.Tail ? 12f : 8f) * scale;
        // Uses the nearest enabled solid collider of the ship; the hull counts as hit if its
        // closest point lies within reach.
        var collider = ship.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).OrderBy(c => Vector3.SqrMagnitude(c.ClosestPoint(point) - point)).FirstOrDefault();
        bool hitShip = collider != null && Vector3.Distance(collider.ClosestPoint(point), point) < reach;
        bool hit = false;

        if (hitShip)
        {
            if (Eternal) PequodStrike.Record(ship, point, move == WhiteWhaleMove.Tail ? -transform.forward : transform.forward, move);
            HitData hull = new()
            {
                m_point = collider.ClosestPoint(point),
                m_dir = transform.forward,
                m_pushForce = 35f,
                m_hitType = HitData.HitType.EnemyHit
            };
            hull.m_damage.m_blunt = MobyRealmRules.Damage(move, Phase);
            hull.SetAttacker(Character);
            ship.GetComponent<WearNTear>().Damage(hull);
            // A classic hit also shoves the boat 2 m/s along his horizontal facing.
            if (!Eternal) ship.m_body.AddForce(Vector3.ProjectOnPlane(transform.forward, Vector3.up) * 2f, ForceMode.VelocityChange);
            hit = true;
        }

        // crew — only in the classic hunt
        if (!Eternal) foreach (Player player in Player.GetAllPlayers().Where(p => !p.IsDead() && Vector3.Distance(p.GetCenterPoint(), point) < reach + 3f))
        {
            HitData body = new()
            {
                m_point = player.GetCenterPoint(),
                m_dir = transform.forward,
                m_pushForce = 8f,
                m_dodgeable = true,
                m_blockable = move != WhiteWhaleMove.Breach, // a breach cannot be blocked
                m_hitType = HitData.HitType.EnemyHit
            };
            body.m_damage.m_blunt = MobyRealmRules.Damage(move, Phase) * 0.35f;
            body.SetAttacker(Character);
            player.Damage(body);
            hit = true;
        }

        if (hit)
        {
            // These keys replicate the hit: the flag blocks repeats until the next SetMove, and
            // the time, point, move and hull flag let clients play the matching impact.
            Data.Set("ww_contact", true);
            Data.Set("ww_hits", Hits + 1);
            MobyStoredTime.WriteMobyTime(Data, "ww_impact", MobySession.Now);
            Data.Set("ww_impactPoint", point);
            Data.Set("eh_impactMove", (int)move);
            Data.Set("eh_hitHull", hitShip);
            if (!Eternal) PlayImpact(move, hitShip);
        }
        return hit;
    }

    /// <summary>
    /// Presentation runs on every client: it animates the rig, handles the pursuit voice and draws
    /// the warning ring from replicated keys.
    /// </summary>
    void Update()
    {
        if (Data == null) return;
        if (Eternal)
        {
            PresentEternal();
            // non-owners smooth the replicated speed and turn rate
            if (!View.IsOwner())
            {
                // Non-owners ease toward the replicated values at a rate of 8, independent of
                // frame rate.
                Speed = Mathf.Lerp(Speed, Data.GetFloat("eh_speed"), 1f - Mathf.Exp(-Time.deltaTime * 8f));
                TurnRate = Mathf.Lerp(TurnRate, Data.GetFloat("eh_turn"), 1f - Mathf.Exp(-Time.deltaTime * 8f));
            }
        }
        // visual state runs on every client
        SpermWhaleVisual rig = GetComponent<MarineVisual>()?.WhaleRig;
        if (rig != null)
        {
            if (Eternal) rig.ShowHuntScars(Data.GetInt("eh_oldWounds"));
            WhiteWhaleMove m = Move;
            WhaleAttack attack = m == WhiteWhaleMove.Tail ? WhaleAttack.Tail : m == WhiteWhaleMove.Jaw ? WhaleAttack.Bite : WhaleAttack.Ram;
            // scale the animation's windup to the movement's windup
            float attackAge = m == WhiteWhaleMove.Tail || m == WhiteWhaleMove.Jaw
                ? Age * (float)WhaleMotion.Windup(attack) / MobyRealmRules.Windup(m)
                : m == WhiteWhaleMove.Ram ? Age : -10f;
            bool finale = Eternal && EternalFinale.Started(Data);
            rig.Skeleton.FinaleAge = finale ? (float)(MobySession.Now - MobyStoredTime.ReadMobyTime(Data, "eh_endTime")) : -1f;
            rig.BoardingBalance = finale || (Move != WhiteWhaleMove.Boarding && Move != WhiteWhaleMove.BoardingApproach) ? 0 : 1;
            rig.Animate(Time.time, Time.deltaTime, attack, attackAge, Speed * 0.3f,
                TurnRate / 32f, 0f, Time.time - hurtAt, 0f,
                (float)(MobySession.Now - MobyStoredTime.ReadMobyTime(Data, "ww_breath", -100)));
            rig.AnimateImpact(MobySession.Now - MobyStoredTime.ReadMobyTime(Data, "ww_impact", -100), Data.GetVec3("ww_impactPoint", Vector3.zero));
            if (Eternal) crewContact.Update(this, rig);
        }
        // The pursuit voice turns only in phase 2 while circling, and in eternal hunts only for
        // local members before the finale.
        calls?.Turn(Phase == 2 && Move == WhiteWhaleMove.Circle && (!Eternal || EternalHuntCombat.LocalMember(Data) && !EternalFinale.Started(Data)), transform.eulerAngles.y);
        if (warning == null) return;
        // the eternal form's warning rings only appear for the co-hunters who are there to see them
        bool show = (!Eternal || EternalHuntCombat.LocalMember(Data)) && (Move == WhiteWhaleMove.Ram || Move == WhiteWhaleMove.Jaw || Move == WhiteWhaleMove.Tail || Move == WhiteWhaleMove.Breach) &&
            Age < MobyRealmRules.Windup(Move);
        // 65 points close the loop, because point 64 lands back at angle 2π. The ring has a radius
        // of 20 m for a breach and 12 m otherwise, drawn 0.5 m above the sea at the aim point
        // during the windup.
        warning.positionCount = show ? 65 : 0;
        if (!show) return;
        Vector3 aim = Data.GetVec3("ww_aim", Vector3.zero);
        aim.y = SeaLevel + 0.5f;
        for (int i = 0; i < 65; i++)
        {
            float angle = i * Mathf.PI * 2f / 64;
            warning.SetPosition(i, aim + new Vector3(Mathf.Sin(angle) * (Move == WhiteWhaleMove.Breach ? 20f : 12f), 0f, Mathf.Cos(angle) * (Move == WhiteWhaleMove.Breach ? 20f : 12f)));
        }
    }

    void PlayImpact(WhiteWhaleMove move, bool hull)
    {
        Play(move == WhiteWhaleMove.Breach ? WhaleSound.BreachImpact : move == WhiteWhaleMove.Tail ? WhaleSound.TailImpact : move == WhiteWhaleMove.Jaw ? WhaleSound.BiteImpact : WhaleSound.RamImpact);
        // The timber crack plays only when the hull was hit.
        if (hull && timber != null) timber.PlayOneShot(timber.clip, move == WhiteWhaleMove.Breach ? 0.7f : 0.56f);
    }

    /// <summary>
    /// Turns the owner's replicated keys into local announcements and sounds.
    /// </summary>
    void PresentEternal()
    {
        // Every client presents the owner's replicated events (phase, moves, impacts, breaths, hurts).
        int moveSeq = Data.GetInt("eh_moveSeq", 0);
        double contactTime = MobyStoredTime.ReadMobyTime(Data, "ww_impact", -100);
        double breathTime = MobyStoredTime.ReadMobyTime(Data, "ww_breath", -100);
        double hurtTime = MobyStoredTime.ReadMobyTime(Data, "eh_hurt", -100);
        // seenPhase starts at 0, so a local member also hears the announcement the first time this
        // runs.
        if (EternalHuntCombat.LocalMember(Data) && seenPhase != Phase)
        {
            MobyRealm.Say(Phase == 1 ? "I · THE LEVIATHAN" : Phase == 2 ? "II · WRATH OF THE DEEP" : "III · THE LAST HARPOON — aboard the Pequod! She'll draw alongside.");
            Play(WhaleSound.Awareness);
        }
        // The first call only records the current values, so events from before this client
        // arrived are not replayed. Later events count only if they are under 2 s old.
        if (presentationReady && EternalHuntCombat.LocalMember(Data))
        {
            // A new move is announced only within its first second.
            if (moveSeq != seenMove && Age < 1f)
            {
                // announce a freshly started move
                if (Move == WhiteWhaleMove.Recover) MobyRealm.Say("THE WHITE WHALE IS SPENT — his scarred flank is exposed!");
                else if (Move == WhiteWhaleMove.Ram || Move == WhiteWhaleMove.Jaw || Move == WhiteWhaleMove.Tail || Move == WhiteWhaleMove.Breach) AnnounceAttack(Move);
            }
            if (contactTime > seenImpact && MobySession.Now - contactTime < 2) PlayImpact((WhiteWhaleMove)Data.GetInt("eh_impactMove"), Data.GetBool("eh_hitHull"));
            if (breathTime > seenBreath && MobySession.Now - breathTime < 2) Play(WhaleSound.Breath);
            if (hurtTime > seenHurt && MobySession.Now - hurtTime < 2) PresentHurt();
        }
        if (EternalHuntCombat.LocalMember(Data) && !EternalFinale.Started(Data) && Time.time >= nextGroan)
        {
            Ship ship = EternalHuntCombat.Ship(EternalHuntCombat.Id(Data));
            // A hull groan plays when his capsule bounds overlap the ship's float collider, then
            // waits 5.5 s. Otherwise overlap is polled every 0.45 s.
            if (ship != null && GetComponent<CapsuleCollider>().bounds.Intersects(ship.m_floatCollider.bounds)) { Play(WhaleSound.HullGroan, 0.9f); nextGroan = Time.time + 5.5f; }
            else nextGroan = Time.time + 0.45f;
        }
        // Records the current values so the next frame reacts only to changes.
        presentationReady = true;
        seenPhase = Phase;
        seenMove = moveSeq;
        seenImpact = contactTime;
        seenBreath = breathTime;
        seenHurt = hurtTime;
    }

    void Play(WhaleSound sound, float volume = 1f)
    {
        // In eternal hunts only local members hear his voice; the pitch is lowered to 0.72 on
        // every sound.
        if (voice == null || Eternal && !EternalHuntCombat.LocalMember(Data)) return;
        voice.pitch = 0.72f;
        voice.volume = volume;
        voice.PlayOneShot(WhaleAudio.Clip(sound));
    }

    /// <summary>
    /// Returns false on every path. An eternal hunt is revived and held at its health floor. A
    /// classic whale whose health has reached 0 is revived at 1 health by the owner and put into
    /// the Dead move, which FixedUpdate sinks and destroys after 6 s.
    /// </summary>
    internal bool Death()
    {
        // An eternal hunt never dies in combat: health is held at the floor.
        if (Eternal)
        {
            Character.m_isDead = false;
            if (View.IsOwner() && Character.GetHealth() < EternalHuntCombat.Floor(Data)) Character.SetHealth(EternalHuntCombat.Floor(Data));
            return false;
        }
        if (Data == null || Character.GetHealth() > 0f) return false;
        // only the owner resolves the death; every client derives the dead presentation
        if (!View.IsOwner()) return false;
        Character.m_isDead = false;
        Character.SetHealth(1f);
        if (Move != WhiteWhaleMove.Dead)
        {
            SetMove(WhiteWhaleMove.Dead);
            Play(WhaleSound.Hurt);
            MobyRealm.Say("The White Whale sounds. A single tooth breaks free.");
        }
        return false;
    }

    /// <summary>
    /// Removes the damage handler and destroys the warning line's object and material.
    /// </summary>
    void OnDestroy()
    {
        if (Character != null) Character.m_onDamaged -= Hurt;
        if (warning != null) Destroy(warning.gameObject);
        if (warningMaterial != null) Destroy(warningMaterial);
    }
}
