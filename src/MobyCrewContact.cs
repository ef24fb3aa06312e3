/*
 * Checks each frame whether the boss's active Ram, Jaw, Tail or Breach strike touches the local
 * player aboard the hunt ship, and if so deals blunt damage and flings the player sideways. Update
 * places each Skin sample on the rig's skeleton in world space and tests it against the player's
 * center. Each test sweeps from the sample's offset on the last sampled frame to its offset now,
 * so fast strikes cannot pass through the player between frames. At most one hit lands per value
 * of eh_moveSeq. After ThrowClear starts a throw, AdvanceThrow must be called every frame to carry
 * the player along it for up to 0.72 seconds.
 */
using UnityEngine;

namespace BetterAngling
{
    internal sealed class MobyCrewContact
    {
        /// <summary>
        /// Each entry is a rest point in skeleton space plus a radius. When tested, the radius is
        /// multiplied by the rig root's world x scale and padded by 0.38.
        /// </summary>
        private static readonly Sample[] Skin =
        {
            new Sample(0f, 0.1f, 9.1f, 1.25f, MobySkeleton.Region.Body),
            new Sample(0f, 0.1f, 7f, 1.64f, MobySkeleton.Region.Body),
            new Sample(0f, 0f, 4.5f, 2.12f, MobySkeleton.Region.Body),
            new Sample(0f, 0f, 1f, 2.2f, MobySkeleton.Region.Body),
            new Sample(0f, 0f, -2f, 2.01f, MobySkeleton.Region.Body),
            new Sample(0f, 0f, -4.8f, 1.45f, MobySkeleton.Region.Body),
            new Sample(0f, 0f, -6.8f, 0.84f, MobySkeleton.Region.Body),
            new Sample(0f, 0f, -8.5f, 0.52f, MobySkeleton.Region.Body),
            new Sample(0f, -1.8f, 9f, 0.46f, MobySkeleton.Region.Jaw),
            new Sample(-4.7f, 0f, -11.5f, 0.64f, MobySkeleton.Region.Flukes),
            new Sample(-3.1f, 0f, -11f, 1.04f, MobySkeleton.Region.Flukes),
            new Sample(-1.5f, 0f, -10.5f, 1.03f, MobySkeleton.Region.Flukes),
            new Sample(0f, 0f, -10.1f, 0.9f, MobySkeleton.Region.Flukes),
            new Sample(1.5f, 0f, -10.5f, 1.03f, MobySkeleton.Region.Flukes),
            new Sample(3.1f, 0f, -11f, 1.04f, MobySkeleton.Region.Flukes),
            new Sample(4.7f, 0f, -11.5f, 0.64f, MobySkeleton.Region.Flukes)
        };

        /// <summary>
        /// Offset from each sample point to the player's center on the last frame that completed
        /// sampling. It is only read while sampled is true.
        /// </summary>
        private readonly Vector3[] previous = new Vector3[Skin.Length];
        /// <summary>
        /// Starts at -1 so that the first eh_moveSeq read, which defaults to 0, counts as a new
        /// move and clears sampled and spent.
        /// </summary>
        private int sequence = -1;
        private bool sampled;
        /// <summary>
        /// Set on the first contact and kept until eh_moveSeq changes. It is set even when a dodge
        /// makes the player invincible, so a dodged contact still uses up the move's hit.
        /// </summary>
        private bool spent;
        private Player launched;
        private Vector3 launchFrom;
        private Vector3 launchDirection;
        private float launchAge;
        private float launchSpeed;

        internal void Update(WhiteWhaleBoss boss, SpermWhaleVisual rig)
        {
            WhiteWhaleMove move = boss.Move;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() ||
                !EternalHuntCombat.LocalMember(boss.Data) ||
                boss.Data.GetBool("eh_castaways", false) ||
                EternalFinale.Started(boss.Data) ||
                move != WhiteWhaleMove.Ram && move != WhiteWhaleMove.Jaw &&
                move != WhiteWhaleMove.Tail && move != WhiteWhaleMove.Breach)
            {
                // Clearing sampled on every early exit keeps the next valid frame from sweeping
                // from stale offsets.
                sampled = false;
                return;
            }
            int seq = boss.Data.GetInt("eh_moveSeq", 0);
            if (sequence != seq)
            {
                sequence = seq;
                sampled = false;
                spent = false;
            }
            if (spent) return;
            Ship ship = EternalHuntCombat.Ship(EternalHuntCombat.Id(boss.Data));
            if (ship == null)
            {
                sampled = false;
                return;
            }
            Vector3 local = ship.transform.InverseTransformPoint(player.transform.position);
            // Anyone inside the lookout volume counts as aboard, even when swimming. Outside it,
            // the player must be out of the water and either in the boat or standing on this ship.
            if (!PequodShipArt.LookoutVolume.Contains(local) &&
                (player.IsSwimming() ||
                 !ship.IsPlayerInBoat(player) && player.GetStandingOnShip() != ship))
            {
                sampled = false;
                return;
            }
            // Strike time is counted from the end of the windup and must fall between 0 and
            // StrikeDuration. For Breach, the window opens only at BreachDuration - 0.65.
            float strike = boss.Age - MobyRealmRules.Windup(move);
            if (strike > MobyRealmRules.StrikeDuration(move) ||
                strike < (move == WhiteWhaleMove.Breach
                    ? MobyRealmRules.BreachDuration - 0.65f : 0f))
            {
                sampled = false;
                return;
            }
            Vector3 center = player.GetCenterPoint();
            float scale = rig.Root.lossyScale.x;
            for (int i = 0; i < Skin.Length; i++)
            {
                Sample sample = Skin[i];
                Vector3 point = rig.Root.TransformPoint(
                    rig.Skeleton.Point(sample.Rest, sample.Region));
                Vector3 offset = center - point;
                Vector3 closest = offset;
                // Finds the point nearest the player's center on the segment from last frame's
                // offset to this frame's offset. For example, previous (2,0,0) and current
                // (-2,0,0) give a sweep of (-4,0,0) and t = 8/16 = 0.5, so closest = (0,0,0).
                // Sweeps shorter than 0.01 or at least 12 units long use only the current offset.
                if (sampled)
                {
                    Vector3 sweep = offset - previous[i];
                    if (sweep.sqrMagnitude > 0.0001f && sweep.sqrMagnitude < 144f)
                        closest = previous[i] + sweep * Mathf.Clamp01(
                            -Vector3.Dot(previous[i], sweep) / sweep.sqrMagnitude);
                }
                previous[i] = offset;
                // Ignores up to 0.5 units of vertical offset. A y of 0.8 becomes 0.3, and a y of
                // 0.3 becomes 0.
                closest.y -= Mathf.Clamp(closest.y, -0.5f, 0.5f);
                if (closest.magnitude > sample.Radius * scale + 0.38f) continue;
                spent = true;
                if (!player.IsDodgeInvincible())
                {
                    var hit = new HitData
                    {
                        m_point = center,
                        m_dir = offset.normalized,
                        m_dodgeable = true,
                        m_blockable = move != WhiteWhaleMove.Breach,
                        m_hitType = HitData.HitType.EnemyHit
                    };
                    // Contact damage is 35% of the move's damage for the current phase. Breach
                    // hits can be dodged but not blocked.
                    hit.m_damage.m_blunt = MobyRealmRules.Damage(move, boss.Phase) * 0.35f;
                    hit.SetAttacker(boss.Character);
                    player.Damage(hit);
                    ThrowClear(player, ship, boss, move);
                }
                // Returns without setting sampled; from here on, frames exit early at the spent
                // check until the sequence changes.
                return;
            }
            // Set only after every sample has been tested without contact, so previous is fully
            // refreshed.
            sampled = true;
        }

        /// <summary>
        /// Picks a horizontal direction from the boss toward the player and adds the ship's right
        /// axis, scaled by 1.3 toward the player's side. When the player lies nearly along the
        /// ship's axis (|side| &lt; 0.25), the side comes from the player's local x on the ship
        /// instead. Mathf.Sign treats 0 as positive.
        /// </summary>
        private void ThrowClear(Player p, Ship ship, WhiteWhaleBoss boss, WhiteWhaleMove move)
        {
            Vector3 away = Vector3.ProjectOnPlane(
                p.GetCenterPoint() - boss.transform.position, Vector3.up).normalized;
            float side = Vector3.Dot(away, ship.transform.right);
            if (Mathf.Abs(side) < 0.25f)
                side = ship.transform.InverseTransformPoint(p.transform.position).x;
            Vector3 direction = Vector3.ProjectOnPlane(
                away + ship.transform.right * (Mathf.Sign(side) * 1.3f), Vector3.up).normalized;
            // Releases any controls or attachment before the forced jump, then records the throw
            // state that AdvanceThrow reads.
            p.StopDoodadControl();
            p.AttachStop();
            p.TimeoutGroundForce(0.6f);
            launched = p;
            launchFrom = p.m_body.position;
            launchDirection = direction;
            launchAge = 0f;
            // Tail and Breach throw at 11 units per second, other moves at 9. The upward speed is
            // always 7.5.
            launchSpeed = move == WhiteWhaleMove.Tail || move == WhiteWhaleMove.Breach ? 11f : 9f;
            p.ForceJump(direction * launchSpeed + Vector3.up * 7.5f, false);
        }

        internal void AdvanceThrow(WhiteWhaleBoss boss, float dt)
        {
            Player p = launched;
            if (p == null) return;
            // The throw is cancelled if the player changes, dies, teleports, or drifts more than
            // 14 units from the launch point.
            if (p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() ||
                !EternalHuntCombat.LocalMember(boss.Data) ||
                EternalFinale.Started(boss.Data) ||
                Vector3.Distance(p.m_body.position, launchFrom) > 14f)
            {
                launched = null;
                return;
            }
            launchAge += dt;
            Vector3 position = p.m_body.position;
            float travelled = Vector3.Dot(position - launchFrom, launchDirection);
            // Keeps progress along the throw direction at least launchAge × launchSpeed. For
            // example, at speed 9 and age 0.2, the player should have covered 1.8; with only 1.0
            // travelled, the body is pushed 0.8 further.
            position += launchDirection * Mathf.Max(0f, launchAge * launchSpeed - travelled);
            // Height floor follows a ballistic arc with an initial speed of 7.5 and gravity of 12.
            // At age 0.5 it is launchFrom.y + 2.25, and it peaks at about 2.34 when the age is
            // 0.625.
            position.y = Mathf.Max(position.y, launchFrom.y + launchAge * (7.5f - 6f * launchAge));
            p.m_body.position = position;
            Vector3 velocity = p.m_body.linearVelocity;
            velocity += launchDirection * Mathf.Max(0f,
                launchSpeed - Vector3.Dot(velocity, launchDirection));
            // Vertical velocity floor is the slope of the same arc, so position and velocity stay
            // consistent.
            velocity.y = Mathf.Max(velocity.y, 7.5f - 12f * launchAge);
            p.m_body.linearVelocity = velocity;
            if (launchAge >= 0.72f)
                launched = null;
        }

        /// <summary>
        /// Region defaults to Body.
        /// </summary>
        private struct Sample
        {
            internal readonly Vector3 Rest;
            internal readonly float Radius;
            internal readonly MobySkeleton.Region Region;

            internal Sample(float x, float y, float z, float radius,
                MobySkeleton.Region region = MobySkeleton.Region.Body)
            {
                Rest = new Vector3(x, y, z);
                Radius = radius;
                Region = region;
            }
        }
    }
}
