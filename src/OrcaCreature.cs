/*
 * Runs a networked orca's swimming, target choice and attacks, and keeps nearly all shared state
 * in the creature's ZDO under BA_orca_* keys so that every peer can read values such as attack
 * age, jaw opening and hit count. Only the owner steers: Move picks a target, chooses a clear
 * heading, and sends a routed RPC to the server asking for an attack. The pod ZDO then carries a
 * lease. ReadLease turns a new lease into an attack, TickAttack plays it out, Contact deals damage
 * once, and Finish sets a cooldown and an exit point. Stamps are ZNet ticks, 10,000,000 per
 * second, and zero means unset.
 */
using System.Linq;
using UnityEngine;
namespace BetterAngling;
public sealed class OrcaCreature : MonoBehaviour
{
    internal Character Character;
    internal ZNetView View;
    /// <summary>
    /// Owner-only steering state: scan and nextAvoid are Time.time deadlines for retargeting and
    /// heading checks, and nextRequest throttles attack requests; setting scan to 0 forces a
    /// retarget on the next Move.
    /// </summary>
    GameObject target; Vector3 destination; float scan; float nextAvoid, nextRequest;
    /// <summary>
    /// progressAt and progressPosition record where the orca was at the last 3-second stuck check;
    /// wasOwner notices when ownership arrives so the local state can be rebuilt from the ZDO.
    /// </summary>
    float speed, yawVelocity, progressAt; Vector3 safeDirection, progressPosition; bool wasOwner;
    internal ZDO Data => View != null && View.IsValid() ? View.GetZDO() : null;
    /// <summary>
    /// Network time in 100 ns ticks, or 0 when there is no ZNet, which makes every stored stamp
    /// look unset or old.
    /// </summary>
    internal static long Stamp => ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks;
    internal static double Now => Stamp / 10_000_000.0;
    internal OrcaAttack Attack => (OrcaAttack)(Data?.GetInt("BA_orca_attackKind", 0) ?? 0);
    internal float AttackAge => Age("BA_orca_attack");
    internal float DyingAge => Age("BA_orca_death");
    /// <summary>
    /// Active while the attack stamp is set and younger than the kind's duration; Finish writes a
    /// stamp of 0, and Age turns that into -1.
    /// </summary>
    internal bool Attacking => AttackAge >= 0 && AttackAge < OrcaRules.Duration(Attack);
    internal double JawOpen => Attacking ? (Attack == OrcaAttack.IceGrab ? OrcaIceHunt.Gape(AttackAge) : OrcaRules.Jaw(AttackAge, Attack)) : 0;
    internal double TailLift => Attacking && Attack == OrcaAttack.Tail ? OrcaRules.TailLift(AttackAge) : 0;
    /// <summary>
    /// Remote peers do not run Move, so they take the speed from the synced body velocity instead
    /// of the local field.
    /// </summary>
    internal float Speed => View != null && View.IsOwner() ? speed : Character.GetVelocity().magnitude;
    internal GameObject Target => target; internal Vector3 Destination => destination;
    internal int Hits => Data?.GetInt("BA_orca_hits", 0) ?? 0;
    internal ZDO Pod => OrcaWildlife.ResolvePod(Data);
    /// <summary>
    /// Seconds since the stamp stored under key, or -1 when it was never set or was cleared to 0;
    /// for example, a stamp 25,000,000 ticks ago gives 2.5.
    /// </summary>
    internal float Age(string key) { long at = Data?.GetLong(key, 0) ?? 0; return at == 0 ? -1 : (Stamp - at) / 10_000_000f; }
    void Awake() { Character = GetComponent<Character>(); View = GetComponent<ZNetView>(); }
    /// <summary>
    /// Registration is done in Start, after Awake has cached Character, and OnDestroy undoes both
    /// steps.
    /// </summary>
    void Start() { Character.m_onDamaged += Hurt; OrcaIceHunt.Animals.Add(this); }
    void OnDestroy() { OrcaIceHunt.Animals.Remove(this); if (Character != null) Character.m_onDamaged -= Hurt; }
    /// <summary>
    /// Only the owner records damage. A player hit also marks the orca provoked for 1,800,000,000
    /// ticks (180 s), which widens the ship search in ChooseTarget from 55 to 150 units. Resetting
    /// scan makes the next Move retarget at once.
    /// </summary>
    void Hurt(float amount, Character attacker)
    {
        if (amount <= 0 || Data == null || !View.IsOwner()) return;
        Data.Set("BA_orca_hurt", Stamp);
        if (attacker is Player) { Data.Set("BA_orca_provoked", Stamp + 1_800_000_000); scan = 0; }
    }
    /// <summary>
    /// Returns true for non-owners and living orcas. At zero health the owner stamps the death
    /// once, cancels any attack and stops the body, then holds off the native death until 3 seconds
    /// have passed while Move sinks the body.
    /// </summary>
    internal bool AllowNativeDeath()
    {
        if (Data == null || !View.IsOwner() || Character.GetHealth() > 0) return true;
        if (Data.GetLong("BA_orca_death", 0) == 0) { Data.Set("BA_orca_death", Stamp); Data.Set("BA_orca_attack", 0L); Character.m_body.linearVelocity = Vector3.zero; }
        return DyingAge >= 3;
    }
    /// <summary>
    /// A target must lie within 5 of the habitat and within 170 horizontally. A target blocked by
    /// the stuck check is refused until BA_orca_blockedUntil has passed.
    /// </summary>
    internal bool ValidTarget(GameObject obj)
    {
        if (obj == null || !OrcaWildlife.Habitat(obj.transform.position, 5) ||
            Distance(obj.transform.position, transform.position) > 170) return false;
        if (Data != null && Data.GetLong("BA_orca_blockedUntil", 0) > Stamp && obj.GetComponent<ZNetView>()?.GetZDO()?.m_uid == Data.GetZDOID("BA_orca_blocked")) return false;
        var character = obj.GetComponent<Character>();
        // Dead characters and dolphins are refused. A seal qualifies when it is less than .6 above
        // the water (any depth below counts), less than 1.5 above while swimming, or on ice. A
        // player qualifies only when swimming, not debug flying and not in god mode.
        if (character != null) { if (character.IsDead() || character.GetHealth() <= 0 || character.GetComponent<DolphinCreature>() != null) return false; if (OrcaWildlife.IsSeal(character)) { float water = character.transform.position.y - OrcaWildlife.Water(character.transform.position); return water < .6f || water < 1.5f && character.IsSwimming() || OrcaIceHunt.OnIce(character); } return character is Player player && player.IsSwimming() && !player.IsDebugFlying() && !player.InGodMode(); }
        var ship = obj.GetComponent<Ship>();
        // A ship qualifies only while its WearNTear health is above zero and at least one living
        // player is aboard.
        return ship != null && ship.GetComponent<WearNTear>()?.GetHealthPercentage() > 0 && ship.m_players.Any(p => p != null && !p.IsDead());
    }
    /// <summary>
    /// Horizontal distance only; height differences are dropped, so a deep orca directly under a
    /// seal counts as 0 away.
    /// </summary>
    internal static float Distance(Vector3 a, Vector3 b) => Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude;
    /// <summary>
    /// Target order: the pod's hunted seal while the pod hunt lasts, then the current seal, then
    /// the nearest seal, then the nearest swimming player, then the nearest ship within 55, or 150
    /// when provoked. With no target the orca circles 35 from home.
    /// </summary>
    internal void ChooseTarget()
    {
        var pod = Pod;
        if (pod != null && pod.GetLong("BA_orca_huntUntil", 0) > Stamp)
        {
            var hunted = ZNetScene.instance.FindInstance(pod.GetZDOID("BA_orca_huntedSeal"));
            if (ValidTarget(hunted) && OrcaWildlife.IsSeal(hunted.GetComponent<Character>()) && target != hunted) { target = hunted; Data.Set("BA_orca_target", pod.GetZDOID("BA_orca_huntedSeal")); }
        }
        // Keeping an existing seal returns early, so BA_orca_target is rewritten only when the
        // seal target changes.
        if (ValidTarget(target) && OrcaWildlife.IsSeal(target.GetComponent<Character>())) { destination = PreyIntercept(target); return; }
        target = Character.GetAllCharacters().Where(c => OrcaWildlife.IsSeal(c) && ValidTarget(c.gameObject)).OrderBy(c => Distance(c.transform.position, transform.position)).Select(c => c.gameObject).FirstOrDefault();
        if (target == null) target = Character.GetAllCharacters().OfType<Player>().Where(p => ValidTarget(p.gameObject)).OrderBy(p => Distance(p.transform.position, transform.position)).Select(p => p.gameObject).FirstOrDefault();
        // Ships are the last choice, and only within 55, or 150 while the provocation stamp from
        // Hurt is in the future.
        if (target == null) target = MarineCreature.Ships().Where(s => ValidTarget(s.gameObject) && Distance(s.transform.position, transform.position) < (Data.GetLong("BA_orca_provoked", 0) > Stamp ? 150 : 55)).OrderBy(s => Distance(s.transform.position, transform.position)).Select(s => s.gameObject).FirstOrDefault();
        Data.Set("BA_orca_target", target?.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None);
        if (target != null) { destination = PreyIntercept(target); return; }
        // The idle heading turns at .055 rad per second, about 114 seconds per circle, and each
        // slot is offset by 2.1 rad so that pod members spread around home. A point outside the
        // habitat falls back to home itself.
        Vector3 home = Data.GetVec3("BA_orca_home", transform.position); float heading = (float)(Now * 0.055) + Data.GetInt("BA_orca_slot", 0) * 2.1f;
        Vector3 point = home + new Vector3(Mathf.Sin(heading), 0, Mathf.Cos(heading)) * 35;
        destination = OrcaWildlife.Habitat(point, 5) ? point : home;
    }
    /// <summary>
    /// Aims at where a moving character will be. Plain objects such as ships use their current
    /// position.
    /// </summary>
    Vector3 PreyIntercept(GameObject prey)
    {
        var seal = prey.GetComponent<Character>();
        var predicted = prey.transform.position;
        if (seal == null) return predicted;
        // The lead time is the distance divided by 12, capped at .8 s. At 6 units away it is .5 s,
        // so a seal moving at 4 units/s is led by 2 units. The lead is dropped if the point leaves
        // the habitat.
        Vector3 lead = Vector3.ProjectOnPlane(seal.GetVelocity(), Vector3.up) * Mathf.Clamp(Distance(predicted, transform.position) / 12f, 0, .8f);
        return OrcaWildlife.Habitat(predicted + lead, 5) ? predicted + lead : predicted;
    }
    /// <summary>
    /// Target depth is just above the prey, kept between the seafloor plus 1.25 and .15 under the
    /// surface.
    /// </summary>
    float HuntingHeight(float preyY, Vector3 position)
    {
        float surface = OrcaWildlife.Water(position);
        float seafloor = WorldGenerator.instance.GetHeight(position) + 1.25f;
        // If the seafloor bound is higher than the surface bound, Min makes both bounds equal.
        // Example: surface 30, floor 28 (29.25 with margin), prey at 29.5 gives 29.75.
        return Mathf.Clamp(preyY + .25f, Mathf.Min(seafloor, surface - .15f), surface - .15f);
    }
    /// <summary>
    /// Returns false when this peer is not the owner or the orca is dead, and true once it has set
    /// the body's velocity. Gravity and angular velocity are overridden here, so the body is driven
    /// only by this code.
    /// </summary>
    internal bool Move(float dt)
    {
        if (Data == null || !View.IsOwner()) { wasOwner = false; return false; }
        var rb = Character.m_body; rb.useGravity = false; rb.angularVelocity = Vector3.zero; Character.SetMoveDir(Vector3.zero);
        // On gaining ownership, the local fields are rebuilt from the body and the ZDO, since the
        // previous owner's values were never synced.
        if (!wasOwner) { wasOwner = true; speed = Mathf.Min(12, rb.linearVelocity.magnitude); scan = 0; nextAvoid = 0; progressAt = Time.time; progressPosition = transform.position; target = ZNetScene.instance.FindInstance(Data.GetZDOID("BA_orca_target")); }
        // A dying orca only sinks at .7 per second; AllowNativeDeath lets the death proceed after
        // 3 seconds.
        if (DyingAge >= 0) { rb.linearVelocity = new Vector3(0, -.7f, 0); return true; }
        if (Character.IsDead()) return false;
        if (Character.GetLevel() > 3) Character.SetLevel(3);
        EnsurePod();
        // An expired attack is finished before ReadLease runs, so a fresh lease can start a new
        // attack on this same step.
        if (AttackAge >= OrcaRules.Duration(Attack)) Finish();
        ReadLease();
        if (Attacking) { progressAt = Time.time; progressPosition = transform.position; TickAttack(dt); return true; }
        // Every 3 seconds the position is compared with the last check. The progress mark is reset
        // afterwards whether or not the orca counted as stuck.
        if (Time.time - progressAt > 3)
        {
            // The orca counts as stuck when it is chasing a target, believes it moves faster than
            // 2, yet has moved less than 2 units; an orca waiting while a podmate holds the lease
            // is exempt. The target is then blocked for 20 s, and the orca backs out to a point 18
            // behind it.
            if (!(Pod != null && Pod.GetLong("BA_orca_leaseUntil", 0) > Stamp && Pod.GetZDOID("BA_orca_lease") != Data.m_uid) && target != null && speed > 2 && Distance(progressPosition, transform.position) < 2)
            {
                Data.Set("BA_orca_blocked", target.GetComponent<ZNetView>().GetZDO().m_uid); Data.Set("BA_orca_blockedUntil", Stamp + 200_000_000); target = null; scan = 0; Data.Set("BA_orca_recover", Stamp);
                Data.Set("BA_orca_exit", transform.position - Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized * 18);
            }
            progressAt = Time.time; progressPosition = transform.position;
        }
        if (Time.time >= scan) { scan = Time.time + .25f; ChooseTarget(); }
        if (target != null && !ValidTarget(target)) { target = null; scan = 0; }
        bool preyIsSeal = target != null && OrcaWildlife.IsSeal(target.GetComponent<Character>());
        // The exit phase after Finish or the stuck check lasts .65 s against seals and 3 s
        // otherwise, so hunts of seals resume quickly.
        float recover = Age("BA_orca_recover"); bool exiting = recover >= 0 && recover < (preyIsSeal ? .65f : 3);
        if (exiting) destination = Data.GetVec3("BA_orca_exit", transform.position + transform.forward * 20);
        // While a podmate holds the lease, this orca holds off from attacking and circles the prey
        // on its slot's orbit.
        bool podAssigned = !exiting && target != null && Pod != null && Pod.GetLong("BA_orca_leaseUntil", 0) > Stamp && Pod.GetZDOID("BA_orca_lease") != Data.m_uid;
        if (podAssigned)
        {
            float orbit = (float)Now * .25f + Data.GetInt("BA_orca_slot", 0) * 2.1f;
            float radius = preyIsSeal ? 8 : 17;
            // The orbit turns at .25 rad per second. Its radius is 8 for seals and 17 otherwise,
            // plus 2 per slot; for slot 1 hunting a ship that is 19.
            Vector3 follow = PreyIntercept(target) + new Vector3(Mathf.Sin(orbit), 0, Mathf.Cos(orbit)) * (radius + Data.GetInt("BA_orca_slot", 0) * 2);
            if (OrcaWildlife.Habitat(follow, 5)) destination = follow;
        }
        Vector3 towards = Vector3.ProjectOnPlane(destination - transform.position, Vector3.up);
        Vector3 desired = towards.sqrMagnitude > .01f ? towards.normalized : transform.forward;
        // The attack kind rotates with BA_orca_cycle, which Finish increments.
        OrcaAttack next = (OrcaAttack)(Data.GetInt("BA_orca_cycle", 0) % 3);
        // Against seals only Breach survives from the cycle, and only while the seal is no more
        // than 1.25 under the water; otherwise the kind becomes Bite.
        if (preyIsSeal && (next != OrcaAttack.Breach || target.transform.position.y < OrcaWildlife.Water(target.transform.position) - 1.25f)) next = OrcaAttack.Bite;
        float close = target != null ? Distance(transform.position, target.transform.position) : 999;
        if (target != null && next != OrcaAttack.Tail && close < 24 && OrcaIceHunt.OnIce(target.GetComponent<Character>())) next = OrcaAttack.IceGrab;
        // For Tail the orca turns away within 12, because a Tail request needs the target behind
        // it (facing below -.65).
        if (!exiting && target != null && next == OrcaAttack.Tail && close < 12) desired = -desired;
        if (Time.time >= nextAvoid) { nextAvoid = Time.time + .12f; safeDirection = SafeHeading(desired, target != null && !exiting); }
        // Chase speed rises from 5 at 6 units to 12 at 24 units; at 15 it is 8.5. The exit phase
        // uses 9, and orbiting uses 6.
        float desiredSpeed = target != null ? Mathf.Lerp(5, 12, Mathf.InverseLerp(6, 24, close)) : 6;
        if (exiting) desiredSpeed = 9; if (podAssigned) desiredSpeed = 6;
        if (safeDirection.sqrMagnitude < .1f) { desiredSpeed = 0; desired = transform.forward; } else desired = safeDirection;
        float yaw = Mathf.SmoothDampAngle(rb.rotation.eulerAngles.y, Mathf.Atan2(desired.x, desired.z) * Mathf.Rad2Deg, ref yawVelocity,
            preyIsSeal ? .12f : target != null ? .17f : .3f, preyIsSeal ? 240 : target != null ? 180 : 110, dt);
        float alignment = Vector3.Dot(transform.forward, desired);
        // Speed scales with how well the orca faces the chosen heading: .35 when facing opposite,
        // .675 when at right angles, and full when aligned.
        desiredSpeed *= Mathf.Lerp(.35f, 1, Mathf.InverseLerp(-1, 1, alignment));
        speed = Mathf.MoveTowards(speed, desiredSpeed, dt * 7);
        float cruiseDepth = exiting ? 3.5f : target != null ? 1 : Mathf.Sin((float)Now * .16f + Data.GetInt("BA_orca_slot", 0)) > .45f ? 2.8f : .9f;
        // Pitch is twice the height error, clamped to -10..8 when hunting seals and -5..4
        // otherwise. The target height is set by HuntingHeight for seals and by the cruise depth
        // below the surface for everything else.
        float pitch = Mathf.Clamp(((preyIsSeal ? HuntingHeight(target.transform.position.y, transform.position) : OrcaWildlife.Water(transform.position) - cruiseDepth) - transform.position.y) * 2, preyIsSeal ? -10 : -5, preyIsSeal ? 8 : 4);
        // The pitch value is a vertical speed; its angle against a forward speed of at least 2
        // gives the nose tilt.
        Quaternion swim = Quaternion.Euler(-Mathf.Atan2(pitch, Mathf.Max(2, speed)) * Mathf.Rad2Deg, yaw, 0);
        if (preyIsSeal) rb.MoveRotation(swim);
        else rb.MoveRotation(Quaternion.Slerp(rb.rotation, swim, 1 - Mathf.Exp(-8 * dt)));
        Vector3 velocity = Quaternion.Euler(0, yaw, 0) * Vector3.forward * speed + Vector3.up * pitch;
        // If the body's position .6 s ahead leaves the habitat, horizontal motion stops and
        // nextAvoid is reset, so a new heading is chosen on the next step.
        if (!OrcaWildlife.Habitat(transform.position + Vector3.ProjectOnPlane(velocity, Vector3.up) * .6f, 5))
        {
            velocity.x = velocity.z = 0;
            speed = 0;
            nextAvoid = 0;
        }
        rb.linearVelocity = velocity;
        // An attack request needs no exit phase, no podmate lease, an expired request throttle,
        // and an expired cooldown from Finish.
        if (!exiting && !podAssigned && target != null && Time.time >= nextRequest && Stamp >= Data.GetLong("BA_orca_nextAttack", 0))
        {
            float facing = Vector3.Dot(Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized, (target.transform.position - transform.position).normalized);
            // Tail needs the target behind, IceGrab ignores facing, and the other kinds need the
            // target ahead. Range limits are 16 for IceGrab, 24 for Breach, 8 for Tail and 9
            // otherwise. The server answers through the pod lease that ReadLease reads.
            if ((next == OrcaAttack.Tail ? facing < -.65f : facing > (preyIsSeal ? .55f : .72f)) || next == OrcaAttack.IceGrab)
                if (close < (next == OrcaAttack.IceGrab ? 16 : next == OrcaAttack.Breach ? 24 : next == OrcaAttack.Tail ? 8 : 9))
                {
                    nextRequest = Time.time + (preyIsSeal ? .3f : .8f);
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "BA_OrcaAttackLease", Data.m_uid, target.GetComponent<ZNetView>().GetZDO().m_uid, (int)next);
                }
        }
        Breath();
        return true;
    }
    /// <summary>
    /// Runs on the server only. It gives the orca a pod key, reuses the pod resolved from that key,
    /// or creates a pod object carrying the key. Home is set to the current position when it is
    /// unset.
    /// </summary>
    void EnsurePod()
    {
        if (Pod != null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        var key = Data.GetString("BA_orca_podKey", "");
        if (key.Length == 0)
        {
            var legacy = Data.GetZDOID("BA_orca_pod");
            // An older stored pod ID is kept as the key so existing pods still resolve; otherwise
            // a new GUID is used.
            key = legacy == ZDOID.None ? System.Guid.NewGuid().ToString("N") : "legacy-" + legacy.ToString();
            Data.Set("BA_orca_podKey", key);
        }
        var pod = OrcaWildlife.ResolvePod(Data);
        if (pod != null) { Data.Set("BA_orca_pod", pod.m_uid); return; }
        // The new pod ZDO gets the same key, which is what lets ResolvePod find it on later calls.
        var created = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("BetterAngling_OrcaPod"), transform.position, Quaternion.identity).GetComponent<ZNetView>();
        created.GetZDO().Set("BA_orca_podKey", key);
        Data.Set("BA_orca_pod", created.GetZDO().m_uid);
        if (Data.GetVec3("BA_orca_home", Vector3.zero) == Vector3.zero) Data.Set("BA_orca_home", transform.position);
    }
    /// <summary>
    /// Tries ten turns from the desired heading, from 0 outward up to 180 degrees. It returns the
    /// best clear one, or zero when none is clear, which Move treats as a signal to stop.
    /// </summary>
    Vector3 SafeHeading(Vector3 desired, bool hunting)
    {
        var best = Vector3.zero;
        float score = -100;
        foreach (float angle in new float[] { 0, 25, -25, 55, -55, 90, -90, 130, -130, 180 })
        {
            var heading = Quaternion.Euler(0, angle, 0) * desired;
            var point = transform.position + heading * 14;
            if (!OrcaWildlife.Corridor(transform.position, point, 2)) continue;
            // A sphere of radius .9 is swept 9 ahead. The mask ~4 leaves out layer 2, and trigger
            // colliders are ignored.
            var hits = Physics.SphereCastAll(transform.position, .9f, heading, 9, ~4, QueryTriggerInteraction.Ignore);
            if (hits.Any(h => Obstacle(h.collider, hunting))) continue;
            // The score favours the desired heading, with a small bonus for staying close to the
            // current facing to avoid jitter.
            float value = Vector3.Dot(heading, desired) + Vector3.Dot(heading, transform.forward) * .22f;
            // Each orca within 15 costs up to 1.5 when it sits near the point 6 ahead; 3 units
            // from that point it costs 1.0.
            foreach (var other in UnityEngine.Object.FindObjectsByType<OrcaCreature>(FindObjectsSortMode.None))
                if (other != this && Distance(other.transform.position, transform.position) < 15)
                    value -= Mathf.Clamp01(1 - Distance(other.transform.position, transform.position + heading * 6) / 9) * 1.5f;
            if (value > score) { score = value; best = heading; }
        }
        // The first candidate with a higher score wins, so ties favour the smaller turn listed
        // earlier.
        return best;
    }
    /// <summary>
    /// Own colliders, water, fish and characters never block. Ships stop blocking while hunting so
    /// the orca can close in on them.
    /// </summary>
    bool Obstacle(Collider col, bool hunting)
    {
        if (col == null) return false;
        if (col.transform.root == transform.root) return false;
        if (col.GetComponentInParent<WaterVolume>() != null || col.gameObject.layer == LayerMask.NameToLayer("Water") || col.name == "WaterSurface") return false;
        if (col.GetComponentInParent<Fish>() != null || col.GetComponentInParent<Character>() != null) return false;
        if (hunting && col.GetComponentInParent<Ship>() != null) return false;
        return true;
    }
    /// <summary>
    /// Starts an attack from the pod lease only when the lease names this orca, has not expired,
    /// and has a start stamp newer than the last one used. Each lease therefore starts at most one
    /// attack.
    /// </summary>
    void ReadLease()
    {
        var pod = Pod;
        if (pod == null || pod.GetZDOID("BA_orca_lease") != Data.m_uid || pod.GetLong("BA_orca_leaseUntil", 0) <= Stamp) return;
        long started = pod.GetLong("BA_orca_leaseStart", 0);
        // The start stamp is stored before the target is checked, so a lease whose target is
        // invalid is used up anyway.
        if (started <= Data.GetLong("BA_orca_usedLease", 0)) return;
        Data.Set("BA_orca_usedLease", started);
        var lease = ZNetScene.instance.FindInstance(pod.GetZDOID("BA_orca_leaseTarget"));
        if (!ValidTarget(lease)) return;
        var kind = (OrcaAttack)pod.GetInt("BA_orca_leaseKind", 0);
        Vector3 origin = transform.position, point = lease.transform.position;
        Vector3 direction = Vector3.ProjectOnPlane(point - origin, Vector3.up).normalized;
        if (kind == OrcaAttack.Tail) direction = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        // The breach flight speed is half the horizontal distance over 1.1, clamped to 3..11; at
        // 15 away it is about 6.8.
        float distance = Mathf.Clamp(Distance(origin, point) / 2.2f, 3, 11);
        if (kind == OrcaAttack.IceGrab && !OrcaIceHunt.Reachable(this, lease.GetComponent<Character>(), out direction)) return;
        if (kind == OrcaAttack.IceGrab) { Data.Set("BA_orca_iceEdge", point); Data.Set("BA_orca_grip", false); }
        // A breach is refused unless a width-4 corridor is clear for the flight length, which is
        // speed times 2.2.
        if (kind == OrcaAttack.Breach && !OrcaWildlife.Corridor(origin, origin + direction * (distance * 2.2f), 4)) return;
        Data.Set("BA_orca_attackKind", (int)kind); Data.Set("BA_orca_attack", Stamp);
        Data.Set("BA_orca_contact", false); Data.Set("BA_orca_splashed", false); Data.Set("BA_orca_attackTarget", pod.GetZDOID("BA_orca_leaseTarget"));
        Data.Set("BA_orca_start", origin); Data.Set("BA_orca_dir", direction);
        Data.Set("BA_orca_flightSpeed", distance); Data.Set("BA_orca_water", OrcaWildlife.Water(origin));
        Data.Set("BA_orca_warning", Stamp);
    }
    internal bool HasLease => Pod != null && Pod.GetZDOID("BA_orca_lease") == Data.m_uid && Pod.GetLong("BA_orca_leaseUntil", 0) > Stamp;
    /// <summary>
    /// Plays out the running attack on the owner. Breach has a scripted flight phase; other kinds
    /// steer by velocity. The attack ends through Finish as soon as the lease is lost.
    /// </summary>
    void TickAttack(float dt)
    {
        var a = AttackAge; float windup = (float)OrcaRules.Windup(Attack); var rb = Character.m_body;
        var direction = Data.GetVec3("BA_orca_dir", transform.forward); var start = Data.GetVec3("BA_orca_start", transform.position);
        float waterY = Data.GetFloat("BA_orca_water", 0);
        // Losing the lease, whether it expired or passed to a podmate, cancels the attack at once.
        if (!HasLease) { Finish(); return; }
        if (Attack == OrcaAttack.IceGrab)
        {
            if (!OrcaIceHunt.Move(this, a, dt) || a >= OrcaRules.Duration(Attack) - .06f) Finish(); return;
        }
        // For 2.2 s after windup the breach is kinematic: it moves along the stored direction at
        // the flight speed, with height above the stored water level taken from OrcaRules.Height
        // and a sideways roll of up to 12 degrees.
        if (Attack == OrcaAttack.Breach && a >= windup && a < windup + 2.2f)
        {
            float progress = a - windup; float speed = Data.GetFloat("BA_orca_flightSpeed", 0);
            var route = start + direction * (speed * progress); route.y = waterY + (float)OrcaRules.Height(progress);
            rb.linearVelocity = Vector3.zero; rb.MovePosition(route);
            rb.MoveRotation(Quaternion.LookRotation(direction) * Quaternion.Euler((float)OrcaRules.Pitch(progress, speed), 0, Mathf.Sin(progress / 2.2f * Mathf.PI) * 12));
            this.speed = speed;
        }
        else
        {
            float contact = (float)OrcaRules.Contact(Attack);
            // After a bite connects, the orca sweeps up to 70 degrees away over .8 s. Even slots
            // turn one way and odd slots the other.
            if (Attack == OrcaAttack.Bite && a > contact + .15f)
                direction = Quaternion.AngleAxis(70 * (float)OrcaRules.Smooth((a - contact - .15f) / .8f) * (Data.GetInt("BA_orca_slot", 0) % 2 == 0 ? 1 : -1), Vector3.up) * direction;
            // The depth under the water level depends on the phase: 2.2 during the breach windup,
            // .6 for Tail, .35 while the bite lands, and 1.5 otherwise.
            float depth = Attack == OrcaAttack.Breach && a < windup ? 2.2f : Attack == OrcaAttack.Tail ? .6f : Attack == OrcaAttack.Bite && a < contact + .25f ? .35f : 1.5f;
            float desired = Attack == OrcaAttack.Tail && a < windup + .65f ? .15f : a < windup ? 1 : a < windup + .45f ? 8 : 5;
            speed = Mathf.MoveTowards(speed, desired, dt * 20);
            if (Attack == OrcaAttack.Bite)
            {
                var prey = ZNetScene.instance.FindInstance(Data.GetZDOID("BA_orca_attackTarget"));
                var sealPrey = prey != null ? prey.GetComponent<Character>() : null;
                if (OrcaWildlife.IsSeal(sealPrey) && !sealPrey.IsDead())
                {
                    // The seal is tracked at up to 10 of its speed, led by the time left to
                    // contact, capped at .3 s.
                    var intercept = sealPrey.transform.position + Vector3.ClampMagnitude(sealPrey.GetVelocity(), 10) * Mathf.Clamp(contact - a, 0, .3f);
                    depth = waterY - HuntingHeight(intercept.y, transform.position);
                    if (a <= contact + .02f)
                    {
                        var toPrey = Vector3.ProjectOnPlane(intercept - transform.position, Vector3.up);
                        if (toPrey.sqrMagnitude > .04f) direction = toPrey.normalized;
                        // Until contact, the speed closes the gap to 3.5, adding the seal's speed
                        // along the heading, capped at 13.
                        float closing = Mathf.Clamp((toPrey.magnitude - 3.5f) * 4 + Vector3.Dot(sealPrey.GetVelocity(), direction), 0, 13);
                        float current = Vector3.ProjectOnPlane(rb.linearVelocity, Vector3.up).magnitude;
                        speed = Mathf.MoveTowards(current, closing, dt * 28);
                    }
                }
            }
            // The vertical speed is four times the depth error, clamped to -9..6.
            var velocity = direction * speed; velocity.y = Mathf.Clamp((waterY - depth - transform.position.y) * 4, -9, 6);
            rb.linearVelocity = velocity;
            float pitch = Attack == OrcaAttack.Tail ? (float)TailLift * 22 : Attack == OrcaAttack.Breach && a < windup ? -35 * (float)OrcaRules.Smooth(a / windup) : Attack == OrcaAttack.Bite && a < contact + .25f ? -12 : 0;
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(direction) * Quaternion.Euler(pitch, 0, 0), 1 - Mathf.Exp(-9 * dt)));
        }
        // The splash is stamped once when the breach flight ends.
        if (Attack == OrcaAttack.Breach && a >= windup + 2.2 && !Data.GetBool("BA_orca_splashed", false))
        {
            Data.Set("BA_orca_splashed", true); Data.Set("BA_orca_splash", Stamp);
        }
        // The contact flag makes the hit happen once per attack, even if Contact returns false.
        if (!Data.GetBool("BA_orca_contact", false) && a >= OrcaRules.Contact(Attack)) Contact();
        if (a >= OrcaRules.Duration(Attack) - .03) Finish();
    }
    /// <summary>
    /// Deals one hit if the attack target's nearest solid collider is within tolerance of a
    /// kind-specific point: the jaw 3.5 ahead for Bite, the tail 3.8 behind for Tail, or the body
    /// for Breach. Returns whether damage was dealt.
    /// </summary>
    internal bool Contact()
    {
        // The flag is set before the target is checked, so a miss still uses up this attack's one
        // contact.
        if (Data == null || !View.IsOwner() || !HasLease || Data.GetBool("BA_orca_contact", false)) return false; Data.Set("BA_orca_contact", true);
        var victimObject = ZNetScene.instance.FindInstance(Data.GetZDOID("BA_orca_attackTarget"));
        if (!ValidTarget(victimObject)) return false;
        Vector3 point = Attack == OrcaAttack.Bite ? transform.TransformPoint(0, -.25f, 3.5f) : Attack == OrcaAttack.Tail ? transform.TransformPoint(0, 0, -3.8f) : transform.position;
        float tolerance = Attack == OrcaAttack.Breach ? 4.8f : Attack == OrcaAttack.Tail ? 3.4f : 2.4f;
        var colliders = victimObject.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
        // A target with no usable colliders counts as 999 away and is never hit.
        float gap = colliders.Length == 0 ? 999 : colliders.Min(c => Vector3.Distance(c.ClosestPoint(point), point));
        if (gap > tolerance) return false;
        var hit = new HitData { m_point = point, m_dir = (victimObject.transform.position - transform.position).normalized, m_pushForce = Attack == OrcaAttack.Breach ? 30 : 12, m_dodgeable = true, m_blockable = true };
        hit.SetAttacker(Character); float amount = (float)OrcaRules.Damage(Attack, Character.GetLevel());
        // A bite deals pierce damage and the other kinds deal blunt. Characters take the hit
        // directly; otherwise the hit goes to a WearNTear component if there is one, as on ships.
        if (Attack == OrcaAttack.Bite) hit.m_damage.m_pierce = amount; else hit.m_damage.m_blunt = amount;
        var victim = victimObject.GetComponent<Character>();
        if (victim != null) victim.Damage(hit); else victimObject.GetComponent<WearNTear>()?.Damage(hit);
        Data.Set("BA_orca_hits", Hits + 1);
        Data.Set("BA_orca_impactPoint", point); Data.Set("BA_orca_impact", Stamp); return true;
    }
    /// <summary>
    /// Ends the attack: it clears the grip and the attack stamp, moves the kind cycle on, starts
    /// the exit phase, sets the cooldown, and forces a retarget.
    /// </summary>
    void Finish()
    {
        Data.Set("BA_orca_grip", false);
        var attacked = ZNetScene.instance.FindInstance(Data.GetZDOID("BA_orca_attackTarget"));
        bool seal = attacked != null && OrcaWildlife.IsSeal(attacked.GetComponent<Character>());
        Data.Set("BA_orca_attack", 0L); Data.Set("BA_orca_cycle", Data.GetInt("BA_orca_cycle", 0) + 1);
        Data.Set("BA_orca_recover", Stamp);
        // The cooldown is 1.05 s after a seal. Otherwise it is 3 s plus .6 per slot, so slot 2
        // waits 4.2 s.
        Data.Set("BA_orca_nextAttack", Stamp + (long)((seal ? 1.05 : 3 + Data.GetInt("BA_orca_slot", 0) * .6) * 10_000_000));
        var exit = transform.position + Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized * 22;
        // The exit point is 22 ahead horizontally, or home when that point leaves the habitat.
        Data.Set("BA_orca_exit", OrcaWildlife.Habitat(exit, 5) ? exit : Data.GetVec3("BA_orca_home", transform.position));
        scan = 0;
    }
    /// <summary>
    /// Schedules a breath stamp for visuals when the blowhole is out of the water, then waits 15 to
    /// 34 whole seconds before the next one.
    /// </summary>
    void Breath()
    {
        if (Stamp < Data.GetLong("BA_orca_nextBreath", 0)) return;
        var head = GetComponent<OrcaVisual>()?.Blowhole?.position ?? transform.TransformPoint(0, 1, 2);
        // While the blowhole is under the water, nextBreath is left unchanged, so the breath fires
        // the first time it surfaces.
        if (head.y < OrcaWildlife.Water(head) + .03f) return;
        Data.Set("BA_orca_breath", Stamp); Data.Set("BA_orca_nextBreath", Stamp + Random.Range(15, 35) * 10_000_000L);
    }
}
