/*
 * Builds a no-harm sphere around Ishmael's cabin and keeps every enabled one in a static list.
 * Shelters checks a position against that list, and the Harmony prefix uses it to cancel damage to
 * players inside.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace BetterAngling;

public sealed class IshmaelRefuge : MonoBehaviour
{
    internal const float Radius = 18f;
    static readonly List<IshmaelRefuge> Loaded = new();

    internal static void Create(Transform cabin)
    {
        GameObject refuge = new("Ishmael’s refuge");
        // The object stays inactive while its components are added, so OnEnable registers it only
        // once it is fully built.
        refuge.SetActive(false);
        refuge.transform.SetParent(cabin, false);
        refuge.transform.localPosition = Vector3.up;
        refuge.AddComponent<IshmaelRefuge>();
        GameObject? field = PrefabManager.Instance.GetPrefab("ForceField");
        if (field != null)
        {
            GameObject visual = Instantiate(field, refuge.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            var sphere = visual.GetComponentInChildren<SphereCollider>(true);
            // Scales the force-field visual so its sphere collider matches Radius; a collider
            // radius of 9 gives a scale of 2.
            visual.transform.localScale = Vector3.one * (Radius / sphere.radius);
        }
        else
        {
            // Without the ForceField prefab, a plain trigger sphere with a NoMonsters effect area
            // is used instead.
            refuge.layer = LayerMask.NameToLayer("character_trigger");
            refuge.AddComponent<SphereCollider>().radius = Radius;
            refuge.AddComponent<EffectArea>().m_type = EffectArea.Type.NoMonsters;
        }
        refuge.SetActive(true);
    }

    void OnEnable() => Loaded.Add(this);
    void OnDisable() => Loaded.Remove(this);

    internal static bool Shelters(Vector3 position)
    {
        foreach (IshmaelRefuge refuge in Loaded)
            if ((position - refuge.transform.position).sqrMagnitude <= Radius * Radius) return true;
        return false;
    }
}

[HarmonyPatch]
internal static class IshmaelRefugeDamage
{
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Character), "RPC_Damage");
        yield return AccessTools.Method(typeof(Character), "ApplyDamage");
    }

    /// <summary>
    /// Returning false skips both damage methods for players inside a refuge; every other character
    /// takes damage as usual.
    /// </summary>
    static bool Prefix(Character __instance) =>
        __instance is not Player || !IshmaelRefuge.Shelters(__instance.transform.position);
}
