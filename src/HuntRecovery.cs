/*
 * Holds a saved hunt recovery record, starting at stage "prepared", with world, revision, seat and
 * wreck position.
 */
using HarmonyLib;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
namespace BetterAngling
{
    internal sealed class HuntRecovery
    {
        public int Schema = 1; public string Id, Stage = "prepared"; public long World; public long Revision;
        public bool WasGod, Pequod; public int Seat; public float WreckX, WreckZ;
    }
}
