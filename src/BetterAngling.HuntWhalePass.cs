/*
 * Plans and replays the path a whale takes around a centre placed at the ship. Plan builds a
 * HuntWhalePass and tries candidate headings, bearings, tow lengths or radii until Safe finds
 * every probe deep enough, returning null if none pass. Once planned, the path is a function of
 * time: Point and Forward give position and direction for any moment, NearSkin tests hits against
 * recent positions, and AtMaelstrom ends the final tow. Stage chooses the shape: a straight first
 * tow, an inward ram, an outward final run, or otherwise a circle.
 */
using System;
using Newtonsoft.Json;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterAngling
{
    internal sealed class HuntWhalePass
    {
        public double Start;
        public double LastPayout;
        public float X, Z, Heading, Radius;
        public float TowBearing, TowLength;
        public int Side;
        public Pursuit Stage;
        public bool WaitingForPassage;
        internal const float TowSpeed = 3.8f;
        /// <summary>
        /// Zero outside the first tow or before any payout; otherwise it ramps to 5 over 0.35 s
        /// after LastPayout and fades out between 1.5 and 4 s, e.g. 5 × 1 × 0.5 = 2.5 at 2.75 s.
        /// </summary>
        internal float PaidSlack(double now) => Stage == Pursuit.FirstTow && LastPayout > 0 ? 5f * Mathf.Clamp01((float)(now - LastPayout) / .35f) * Mathf.Clamp01((4f - (float)(now - LastPayout)) / 2.5f) : 0f;
        internal Vector3 Center => new Vector3(X, 0, Z);
        internal const float TowSeparation = 33f, FinalRun = 52f;
        /// <summary>
        /// Lies Radius + 52 - 33, i.e. Radius + 19 m ahead of the centre along Heading; with Radius
        /// 32 that is 51 m.
        /// </summary>
        internal Vector3 Gate => Center + Quaternion.Euler(0, Heading, 0) * Vector3.forward * (Radius + FinalRun - TowSeparation);
        internal bool AtMaelstrom(Vector3 hull, double now)
        {
            // Only a final tow at least 7 s old can finish; it ends once the flattened hull is
            // within 13 m of Gate, has crossed the plane through Gate facing the run direction, or
            // 29.56 s have passed.
            if (Stage != Pursuit.FinalTow || now < Start + 7.0) return false;
            hull.y = 0;
            Vector3 along = Forward(now);
            return Vector3.Distance(hull, Gate) < 13f || Vector3.Dot(hull - Gate, along) >= 0 || now - Start >= 29.555555f;
        }
        internal Vector3 Point(double now)
        {
            // Times before Start are clamped, so each shape holds its starting point until then.
            float t = Mathf.Max(0, (float)(now - Start));
            Quaternion facing = Quaternion.Euler(0, Heading, 0);
            // The first tow starts Radius metres out along Heading and runs along TowBearing at
            // 3.8 m/s until TowLength, e.g. a 45.6 m tow is fully out after 12 s.
            if (Stage == Pursuit.FirstTow)
                return Center + facing * Vector3.forward * Radius +
                    Quaternion.Euler(0, TowBearing, 0) * Vector3.forward * Mathf.Min(TowLength, t * TowSpeed);
            // bank is in radians, so a circling lap takes 2π/0.17, about 37 s, in the direction
            // given by Side; the ram eases from Radius to 17 m over 3.2 s.
            float bank = Side * t * .17f;
            if (Stage == Pursuit.Ram)
                return Center + facing * Vector3.forward * Mathf.Lerp(Radius, 17f, Mathf.SmoothStep(0, 1, t / 3.2f));
            if (Stage == Pursuit.FinalTow)
                return Center + facing * Vector3.forward * (Radius + Mathf.Min(FinalRun, t * 4.5f));
            return Center + facing * new Vector3(Mathf.Sin(bank) * Radius, 0, Mathf.Cos(bank) * Radius);
        }
        /// <summary>
        /// Ram faces back toward the centre and the final tow away from it; circling stages take a
        /// 0.05 s finite difference.
        /// </summary>
        internal Vector3 Forward(double now) => Stage == Pursuit.FirstTow
            ? Quaternion.Euler(0, TowBearing, 0) * Vector3.forward
            : Stage == Pursuit.Ram || Stage == Pursuit.FinalTow
            ? Quaternion.Euler(0, Heading, 0) * Vector3.forward * (Stage == Pursuit.Ram ? -1 : 1) : (Point(now + .05) - Point(now)).normalized;
        internal bool NearSkin(Vector3 hit, double now)
        {
            if (Mathf.Abs(hit.y - ZoneSystem.instance.m_waterLevel) > 9f) return false;
            hit.y = 0;
            // Tests the position now and at 0.4 s steps back to 1.6 s ago, so hits on the recent
            // wake count; each test is a 14 by 42 m box in that moment's heading frame, and hits
            // over 9 m from the water level never count.
            for (int s = 0; s <= 4; s++)
            {
                double then = now - s * .4;
                Vector3 local = Quaternion.Inverse(Quaternion.LookRotation(Forward(System.Math.Max(Start, then)))) * (hit - Point(then));
                if (Mathf.Abs(local.x) <= 7f && Mathf.Abs(local.z) <= 21f) return true;
            }
            return false;
        }
        internal static bool Deep(Vector3 p) => WorldGenerator.instance != null &&
            WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.Ocean && WorldGenerator.instance.GetHeight(p) < 12f;
        internal bool Safe(Func<Vector3, bool> water)
        {
            if (!water(Center)) return false;
            if (Stage == Pursuit.FirstTow)
            {
                Vector3 from = Point(Start), along = Forward(Start);
                Vector3 side = Vector3.Cross(Vector3.up, along);
                // Probes the tow line every 4 m to 20 m past its end with parallel probes 7 m
                // either side, then seven points between the centre and the tow's start.
                for (float d = 0; d <= TowLength + 20f; d += 4f)
                {
                    Vector3 p = from + along * d;
                    if (!water(p) || !water(p + side * 7f) || !water(p - side * 7f)) return false;
                }
                for (int i = 1; i < 8; i++)
                    if (!water(Vector3.Lerp(Center, from, i / 8f))) return false;
                return true;
            }
            if (Stage == Pursuit.FinalTow || Stage == Pursuit.Ram)
            {
                Quaternion facing = Quaternion.Euler(0, Heading, 0);
                // Probes a 12 m wide strip along Heading out to Radius+72 for the final tow or
                // Radius+20 for the ram.
                for (int d = 0; d <= (int)Radius + (Stage == Pursuit.FinalTow ? 72 : 20); d += 4)
                    for (int side = -6; side <= 6; side += 6)
                        if (!water(Center + facing * new Vector3(side, 0, d))) return false;
                return true;
            }
            // Circling needs water on 36 rays 10 degrees apart from 6 m out to Radius+12.
            for (int i = 0; i < 36; i++)
            {
                Vector3 dir = Quaternion.Euler(0, i * 10, 0) * Vector3.forward;
                for (float d = 6; d <= Radius + 12; d += 4) if (!water(Center + dir * d)) return false;
            }
            return true;
        }
        internal static HuntWhalePass Plan(Vector3 ship, Quaternion yaw, Pursuit stage, double now, HuntWhalePass previous = null, double duration = 48d)
        {
            if (!Deep(ship)) return null;
            // Heading points from the ship toward the previous whale's current position, or along
            // the ship's yaw when there is no previous plan.
            Vector3 back = previous == null ? yaw * Vector3.forward : previous.Point(now) - ship;
            float safeHeading = Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg;
            HuntWhalePass p = new HuntWhalePass { X = ship.x, Z = ship.z, Start = now, Heading = safeHeading, Side = previous != null ? previous.Side : 1, Stage = stage, Radius = 32f };
            if (stage == Pursuit.FirstTow)
            {
                p.Radius = previous == null ? 26f : Mathf.Clamp(new Vector2(back.x, back.z).magnitude, 16f, 42f);
                float side = previous != null && previous.Stage == Pursuit.FirstTow ? previous.TowBearing : safeHeading + p.Side * 90f;
                // Length starts at duration × TowSpeed and halves while at least 16 m: 182.4,
                // 91.2, 45.6, 22.8 for the default 48 s.
                for (float length = (float)duration * TowSpeed; length >= 16f; length *= .5f)
                {
                    p.TowLength = length;
                    for (int step = 0; step < 24; step++)
                    {
                        // Integer division fans candidates out as 0, -15, +15, -30, +30 … degrees,
                        // reaching -180 on the 24th step.
                        p.TowBearing = side + (step % 2 == 0 ? 1 : -1) * ((step + 1) / 2) * 15f;
                        if (p.Safe(Deep)) return p;
                    }
                }
            }
            else if (stage == Pursuit.Ram || stage == Pursuit.FinalTow)
            {
                p.Radius = Mathf.Clamp(new Vector2(back.x, back.z).magnitude, 25f, 38f);
                for (int step = 0; step < 24; step++)
                {
                    p.Heading = safeHeading + (step % 2 == 0 ? 1 : -1) * ((step + 1) / 2) * 15f;
                    if (p.Safe(Deep)) return p;
                }
            }
            else
            {
                // A circle centred within 8 m of a previous circle keeps that centre and radius
                // and starts from the whale's current offset, so the lap continues; if unsafe, the
                // centre returns to the ship and radii 32, 27 and 22 are tried.
                if (previous != null && Vector3.Distance(previous.Center, p.Center) < 8f && previous.Stage != Pursuit.Ram && previous.Stage != Pursuit.FirstTow && previous.Stage != Pursuit.FinalTow)
                {
                    p.X = previous.X;
                    p.Z = previous.Z;
                    Vector3 wake = previous.Point(now) - previous.Center;
                    p.Heading = Mathf.Atan2(wake.x, wake.z) * Mathf.Rad2Deg;
                    p.Radius = previous.Radius;
                    if (p.Safe(Deep)) return p;
                    p.X = ship.x; p.Z = ship.z; p.Heading = safeHeading;
                }
                for (int lead = 32; lead >= 22; lead -= 5)
                {
                    p.Radius = lead;
                    if (p.Safe(Deep)) return p;
                }
            }
            return null;
        }
    }
}
