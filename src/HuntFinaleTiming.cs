/*
 * These are fixed timeline points for the hunt finale, running from the horns through the crash,
 * coffin and raven sequences to End. The horns are chained: ThirdHorn anchors them, and each
 * earlier horn sits HornSpacing before the next one.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace BetterAngling;

internal static class HuntFinaleTiming
{
    internal const float HornSpacing = 3f;
    internal const float ThirdHorn = 17.65f;
    /// <summary>
    /// With a spacing of 3, SecondHorn is 14.65 and FirstHorn is 11.65.
    /// </summary>
    internal const float SecondHorn = ThirdHorn - HornSpacing;
    internal const float FirstHorn = SecondHorn - HornSpacing;
    internal const float Shadow = 6f;
    internal const float Rise = 10f;
    internal const float Throw = 3.6f;
    internal const float Impact = 18f;
    internal const float CrashFade = 18.3f;
    internal const float CrashBlack = 19f;
    internal const float CoffinReveal = 22f;
    internal const float CoffinClear = 23.4f;
    internal const float Adrift = 20f;
    internal const float RavenApproach = 26.9f;
    internal const float RavenLanding = 30.9f;
    internal const float Fade = 33.4f;
    internal const float Black = 35.4f;
    internal const float End = 36.4f;
}
