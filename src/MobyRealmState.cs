/*
 * Three enums define the pursuit steps, the hunt combat stages and the overall state of the realm,
 * each in declaration order.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace BetterAngling;
internal enum Pursuit { Legacy, Sighting, FirstCast, FirstTow, Mist, Ram, Repel, Storm,
    LastCast, FinalTow }
internal enum HuntCombat { Waiting, Leviathan, Wrath, BoardingReady }
internal enum MobyRealmState { Opening, Battle, Victory, Returning, Failed }
