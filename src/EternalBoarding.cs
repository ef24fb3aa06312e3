/*
 * Drives the boarding phase of the white whale fight and the ending that follows it. Validated
 * player actions, stab hits on three wounds and rope or rescue passage requests, become calls on
 * the shared hunt state. The resulting progress is then mirrored into the boss ZDO. Each client
 * reads those ZDO keys every frame to post callouts and to ask for a rescue when left swimming.
 * Passage uses a request/reply RPC pair with a per-client nonce, so only the latest unexpired
 * request is honoured. EternalFinale replays a scripted swim from a pose stored at its start, and
 * EternalFinaleActor starts the local view once the ending flag is set.
 */
using System;
using UnityEngine;

namespace BetterAngling
{
    public sealed class EternalBoarding : MonoBehaviour
    {
        private WhiteWhaleBoss boss;
        private int nonce;
        /// <summary>
        /// Host-side passage throttle, keyed by the account id from Identity and holding the
        /// MobySession time of the last granted passage.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, double> lastPassage =
            new System.Collections.Generic.Dictionary<string, double>();
        /// <summary>
        /// Token of the outstanding passage request; 0 means none. It is matched against the reply
        /// along with pendingSide and pendingUntil.
        /// </summary>
        private int pending;
        private int pendingSide;
        /// <summary>
        /// Unscaled time the local player started swimming, or -1 when not swimming.
        /// </summary>
        private float wetSince = -1f;
        private float pendingUntil;
        private float nextFailure;
        /// <summary>
        /// The -1 starting values of seenHits and seenRound make Update's first frame announce the
        /// round but not a hit count.
        /// </summary>
        private int seenHits = -1;
        private int seenRound = -1;
        private int warnedCycle = -1;
        private bool seenBreak;
        private bool seenFinal;
        private bool calledAlongside;
        private const string Request = "BA_EHBoard_v1";
        private const string Reply = "BA_EHBoardReply_v1";

        /// <summary>
        /// Null when the boss has no hunt record or the record has no boarding progress.
        /// </summary>
        internal HuntBoardingProgress Progress =>
            EternalHuntCombat.Record(boss.Data)?.Boarding;

        private void Start()
        {
            boss = GetComponent<WhiteWhaleBoss>();
            boss.View.Register<ZDOID, int, int>(Request, OnRequest);
            boss.View.Register<int, int>(Reply, OnReply);
        }

        /// <summary>
        /// Returns false if the hunt state refuses to start boarding; exceptions are logged by
        /// Failure and also give false.
        /// </summary>
        internal bool Begin()
        {
            try
            {
                if (!EternalHunt.Instance.State.StartBoarding(
                        EternalHuntCombat.Id(boss.Data), MobySession.Now))
                    return false;
                Mirror();
                return true;
            }
            catch (Exception e) { Failure(e); return false; }
        }

        /// <summary>
        /// Reports whether boarding progress still exists after the round update.
        /// </summary>
        internal bool Tick()
        {
            try
            {
                if (Progress == null) return false;
                EternalHunt.Instance.State.OpenBoardingRound(
                    EternalHuntCombat.Id(boss.Data), MobySession.Now);
                Mirror();
                return Progress != null;
            }
            catch (Exception e) { Failure(e); return false; }
        }

        /// <summary>
        /// Logs at most once every 5 unscaled seconds and changes no state, so a failing checkpoint
        /// is simply retried on the next call.
        /// </summary>
        private void Failure(Exception e)
        {
            // Never award/advance an invalid checkpoint; retry with bounded logging.
            if (Time.unscaledTime < nextFailure) return;
            nextFailure = Time.unscaledTime + 5f;
            Debug.LogWarning("[ETERNAL BOARDING] Checkpoint deferred; no progress awarded: " + e.Message);
        }

        /// <summary>
        /// Copies progress into the boss ZDO for clients and pins the boss's health at the hunt
        /// floor, so damage cannot kill it during boarding.
        /// </summary>
        private void Mirror()
        {
            HuntBoardingProgress p = Progress;
            if (p == null) return;
            boss.Data.Set("eh_linesFast", true);
            boss.Data.Set("ww_scarScale", p.CrewScale);
            for (int i = 0; i < 3; i++)
                boss.Data.Set("ww_scar" + i, p.Wounds[i]);
            float floor = EternalHuntCombat.Floor(boss.Data);
            if (boss.Character.GetHealth() != floor) boss.Character.SetHealth(floor);
            boss.Data.Set("ww_boardRound", p.Round);
            boss.Data.Set("eh_finaleReady", p.FinaleReady);
            MobyStoredTime.WriteMobyTime(boss.Data, "ww_roundUntil", p.RoundUntil);
            MobyStoredTime.WriteMobyTime(boss.Data, "ww_roundBegan", p.RoundBegan);
        }

        /// <summary>
        /// Counts only melee pierce hits from polearms, spears or knives by a verified hunt member
        /// standing on the whale's back, with finite damage. The hit point must be within 5.5 m of
        /// the player and within 2.25 m of a wound. The lowest-index wound in range wins.
        /// </summary>
        internal void Strike(HitData hit, long sender)
        {
            if (boss.Move != WhiteWhaleMove.Boarding || !EternalHuntCombat.Active(boss.Data) ||
                hit == null || !(hit.GetAttacker() is Player player) ||
                !EternalHunt.Instance.Identity(sender, player.GetZDOID(), out string accountId) ||
                !EternalHuntCombat.Member(boss.Data, player) || !boss.Boarding.WithinBack(player) ||
                hit.m_ranged || hit.m_damage.m_pierce <= 0f || float.IsInfinity(hit.GetTotalDamage()) ||
                float.IsNaN(hit.GetTotalDamage()) || (hit.m_skill != Skills.SkillType.Polearms &&
                hit.m_skill != Skills.SkillType.Spears && hit.m_skill != Skills.SkillType.Knives))
                return;
            if (Vector3.Distance(player.GetCenterPoint(), hit.m_point) > 5.5f) return;
            int wound = -1;
            for (int i = 0; i < 3; i++)
                if (Vector3.Distance(hit.m_point, boss.Boarding.WoundWorld(i)) < 2.25f) { wound = i; break; }
            if (wound < 0) return;
            try
            {
                if (EternalHunt.Instance.State.StabWound(
                        EternalHuntCombat.Id(boss.Data), accountId, wound, MobySession.Now))
                {
                    Mirror();
                    MobyStoredTime.WriteMobyTime(boss.Data, "eh_hurt", MobySession.Now);
                }
            }
            catch (Exception e) { Failure(e); }
        }

        internal bool RequestPassage(Player p, int side)
        {
            // A new request is refused while an unexpired one is pending, unless it asks for a
            // rope and the pending one is a rescue. Example: a pending rescue (side 0) can be
            // replaced by side 1, but not the other way round.
            if (EternalFinale.Started(boss.Data) || p != Player.m_localPlayer || !EternalHuntCombat.LocalMember(boss.Data) ||
                boss.Move != WhiteWhaleMove.Boarding ||
                (pending != 0 && Time.unscaledTime < pendingUntil && (side == 0 || pendingSide != 0)) ||
                side < -1 || side > 1)
                return false;
            // The incremented nonce lets OnReply ignore replies to earlier requests.
            pending = ++nonce;
            pendingSide = side;
            pendingUntil = Time.unscaledTime + 5f;
            boss.View.InvokeRPC(boss.Data.GetOwner(), Request, p.GetZDOID(), side, pending);
            return true;
        }

        /// <summary>
        /// Runs only on the server that owns the boss and re-checks everything the client checked.
        /// It also grants each account at most one passage every 2 s.
        /// </summary>
        private void OnRequest(long sender, ZDOID playerId, int side, int token)
        {
            if (EternalFinale.Started(boss.Data) || !ZNet.instance.IsServer() || !boss.View.IsOwner() || !EternalHuntCombat.Active(boss.Data) ||
                boss.Move != WhiteWhaleMove.Boarding ||
                side < -1 || side > 1 || token <= 0 ||
                !EternalHunt.Instance.Identity(sender, playerId, out string who))
                return;
            GameObject go = ZNetScene.instance.FindInstance(playerId);
            Player p = go?.GetComponent<Player>();
            if (!EternalHuntCombat.Member(boss.Data, p) || p.IsDead() ||
                boss.Boarding.WithinBack(p) ||
                (lastPassage.TryGetValue(who, out double at) && MobySession.Now - at < 2d))
                return;
            // Side 0 is a rescue to the ship; the player must be at most 1.5 m above and 25 m
            // below the arena centre height, and within 120 m of the hull.
            if (side == 0)
            {
                Ship hull = EternalHuntCombat.Ship(EternalHuntCombat.Id(boss.Data));
                if (hull == null || p.transform.position.y > EternalHuntArena.Center.y + 1.5f ||
                    p.transform.position.y < EternalHuntArena.Center.y - 25f ||
                    Vector3.Distance(p.transform.position, hull.transform.position) > 120f)
                    return;
            }
            else if (Vector3.Distance(p.transform.position, boss.Boarding.RopePoint(side)) > 7f ||
                     (Progress == null && !Begin()))
                return;
            lastPassage[who] = MobySession.Now;
            boss.View.InvokeRPC(sender, Reply, side, token);
        }

        private void OnReply(long sender, int side, int token)
        {
            // Accepts only the server's reply to the current token and side, before pendingUntil.
            if (sender != ZRoutedRpc.instance.GetServerPeerID() || token != pending || side != pendingSide ||
                Time.unscaledTime > pendingUntil || !EternalHuntCombat.LocalMember(boss.Data) || boss.Move != WhiteWhaleMove.Boarding)
                return;
            pending = 0; pendingUntil = 0f;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            if (side != 0) { boss.Boarding.Board(p, side, true); return; }
            Ship hull = EternalHuntCombat.Ship(EternalHuntCombat.Id(boss.Data));
            if (hull == null) return;
            MobySession.MovePlayer(p, hull.transform.TransformPoint(0f, 2.2f, 0f), hull.transform.rotation);
            p.Message(MessageHud.MessageType.Center, "A rope from the Pequod pulls you aboard.");
            wetSince = -1f;
        }

        /// <summary>
        /// Client-side callouts. Until the lines are made fast, only the alongside call is posted,
        /// once, and swimmers are recovered. After that, at most one of the finale, intermission,
        /// new-round or hit messages is posted per frame, in that order of priority.
        /// </summary>
        private void Update()
        {
            if (boss?.Data == null || EternalFinale.Started(boss.Data) || !EternalHuntCombat.LocalMember(boss.Data) ||
                boss.Move != WhiteWhaleMove.Boarding) return;
            int hits = boss.Boarding.Stabs;
            int round = boss.Boarding.Round;
            bool intermission = boss.Boarding.Intermission;
            bool finale = boss.Data.GetBool("eh_finaleReady", false);
            if (!boss.Data.GetBool("eh_linesFast", false))
            {
                if (!calledAlongside) { calledAlongside = true; MobyRealm.Say("ALONGSIDE — make fast the boarding line at the rail."); }
                RecoverSwimmer(); return;
            }
            if (finale && !seenFinal) MobyRealm.Say("THE LAST HARPOON HOLDS — Moby falls still. Hold fast.");
            else if (intermission && !seenBreak) MobyRealm.Say("HOLD FAST — he seals the wounds and rolls! Crouch to brace.");
            else if (round != seenRound) MobyRealm.Say("ROUND " + (round + 1) + " — board him and stab each old wound " + boss.Boarding.PerWound + " times!");
            else if (seenHits >= 0 && hits != seenHits) MobyRealm.Say("THE OLD WOUND OPENS — " + hits + " / " + (boss.Boarding.MaxWoundHits * 3));
            // Rolls repeat every 13 s from the round start, and the warning fires once per cycle
            // when past 7 s. Example: age 21 gives cycle 1 with remainder 8, so it warns; age 26
            // is still cycle 1, so it stays silent.
            double age = MobySession.Now - MobyStoredTime.ReadMobyTime(boss.Data, "ww_roundBegan", MobySession.Now);
            int cycle = (int)(age / 13d);
            if (!intermission && !finale && age % 13d > 7d && warnedCycle != cycle)
            {
                warnedCycle = cycle;
                MobyRealm.Say("HE IS ROLLING — move against the tilt! Crouch to brace.");
            }
            // Runs after the warning check, so a new round can warn again in cycle 0.
            if (round != seenRound) warnedCycle = -1;
            seenHits = hits; seenRound = round; seenBreak = intermission; seenFinal = finale;
            RecoverSwimmer();
        }

        /// <summary>
        /// After more than 8 s of continuous swimming, a rescue is requested. RequestPassage's
        /// pending check limits this to one request per 5 s.
        /// </summary>
        private void RecoverSwimmer()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !p.IsSwimming()) { wetSince = -1f; return; }
            if (wetSince < 0f) wetSince = Time.unscaledTime;
            if (Time.unscaledTime - wetSince > 8f) RequestPassage(p, 0);
        }
    }

    internal static class EternalFinale
    {
        /// <summary>
        /// Shared by every boss; after a failure, all finale ticks pause for 2 s.
        /// </summary>
        private static float retryAt;

        internal static bool Started(ZDO z) => z?.GetBool("eh_ending", false) ?? false;

        /// <summary>
        /// Returns false only while the finale is not ready; otherwise it returns true, even while
        /// paused or after an error.
        /// </summary>
        internal static bool Tick(WhiteWhaleBoss boss)
        {
            HuntRecord hunt = EternalHuntCombat.Record(boss.Data);
            if (hunt?.Boarding?.FinaleReady != true) return false;
            if (Time.unscaledTime < retryAt) return true;
            try
            {
                var state = EternalHunt.Instance.State;
                // First successful tick: records the whale's pose and the hull position, then
                // damages the hull by its current health minus 18 % of m_health. Example: 800
                // current of 1000 gives 620 damage.
                if (hunt.Finale == null)
                {
                    if (!state.StartFinale(hunt.Id, MobySession.Now)) return true;
                    boss.Data.Set("eh_endPosition", boss.transform.position);
                    boss.Data.Set("eh_endYaw", boss.transform.eulerAngles.y);
                    hunt = state.Find(hunt.Id);
                    Ship hull = EternalHuntCombat.Ship(hunt.Id);
                    WearNTear wear = hull?.GetComponent<WearNTear>();
                    boss.Data.Set("eh_endHull", hull != null ? hull.m_body.position : EternalHuntArena.ShipPoint);
                    if (wear != null) wear.ApplyDamage(Mathf.Max(0f,
                        wear.m_nview.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) -
                        wear.m_health * 0.18f), null);
                }
                MobyStoredTime.WriteMobyTime(boss.Data, "eh_endTime", hunt.Finale.Began);
                boss.Data.Set("eh_ending", true);
                float age = (float)(MobySession.Now - hunt.Finale.Began);
                // After 18 s, the ship is doomed and cleaned up once, guarded by the eh_shipDoomed
                // flag.
                if (age >= 18f &&
                    !boss.Data.GetBool("eh_shipDoomed", false) && state.DoomShip(hunt.Id, MobySession.Now))
                {
                    EternalHuntArena.CleanupShip(hunt.Id);
                    boss.Data.Set("eh_shipDoomed", true);
                }
                Vector3 origin = boss.Data.GetVec3("eh_endPosition", boss.transform.position);
                Quaternion rotation = Quaternion.Euler(0f, boss.Data.GetFloat("eh_endYaw", 0f), 0f);
                Vector3 storedHull = boss.Data.GetVec3("eh_endHull", EternalHuntArena.ShipPoint);
                // The hull offset in the whale's starting frame, so the scripted path is computed
                // locally and then placed with origin and rotation.
                Vector3 body = Quaternion.Inverse(rotation) * (storedHull - origin);
                Vector3 position = HuntFinaleSwim.Position(age, body);
                // A central difference over 0.05 s, times 20, gives velocity per second.
                Vector3 velocity = (HuntFinaleSwim.Position(age + 0.025f, body) -
                                    HuntFinaleSwim.Position(age - 0.025f, body)) * 20f;
                Vector3 worldPosition = origin + rotation * position;
                Quaternion worldRotation = rotation * HuntFinaleSwim.Rotation(age, velocity);
                boss.Speed = velocity.magnitude;
                boss.Data.Set("eh_speed", boss.Speed);
                boss.Character.m_body.MovePosition(worldPosition);
                boss.Character.m_body.MoveRotation(worldRotation);
                // The hunt state is told the finale has finished from 36.4 s on.
                if (age >= 36.4f)
                    state.FinishFinale(hunt.Id, MobySession.Now);
            }
            catch (Exception e)
            {
                retryAt = Time.unscaledTime + 2f;
                Debug.LogWarning("[ETERNAL ENDING] Checkpoint deferred safely: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Maps age from start to end into the range 0..1 with smoothstep easing, clamped outside
        /// the range.
        /// </summary>
        internal static float Smooth(float age, float start, float end) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, age));
    }

    public sealed class EternalFinaleActor : MonoBehaviour
    {
        private WhiteWhaleBoss boss;

        private void Awake() => boss = GetComponent<WhiteWhaleBoss>();

        /// <summary>
        /// Calls Begin every frame while the ending runs, passing the stored start time, or 0 if it
        /// is missing.
        /// </summary>
        private void Update()
        {
            if (EternalFinale.Started(boss.Data) && EternalHuntCombat.LocalMember(boss.Data))
                EternalFinaleView.Begin(boss, MobyStoredTime.ReadMobyTime(boss.Data, "eh_endTime", 0d));
        }
    }
}
