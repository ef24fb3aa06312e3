using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    // While swimming, a player may equip and keep a knife in the right hand; every other
    // item keeps the stock restrictions.
    internal static class SwimmingKnives
    {
        internal static bool IsKnife(ItemDrop.ItemData item)
        {
            return item?.m_shared != null
                && item.m_shared.m_skillType == Skills.SkillType.Knives
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        internal static bool BlocksEquip(Character character, ItemDrop.ItemData item)
        {
            // Outside water nothing is blocked; in water, non-players are always blocked and
            // players only without a knife.
            return character.IsSwimming() && (!(character is Player) || !IsKnife(item));
        }

        internal static bool HideForSwimming(Character character)
        {
            if (!character.IsSwimming()) return false;
            return !(character is Player player) || !IsKnife(player.m_rightItem);
        }
    }

    // Humanoid.EquipItem refuses any item while swimming. Let a player's knife through.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class SwimmingKnifeEquipPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            MethodInfo swim = AccessTools.Method(typeof(Character), nameof(Character.IsSwimming));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(swim))
                {
                    // The character stays on the stack; the item argument joins it for the check.
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_1);
                    // Labels move to the new first instruction so jumps into the check still land
                    // before it.
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return load;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SwimmingKnives), nameof(SwimmingKnives.BlocksEquip)));
                    count++;
                }
                else yield return instruction;
            }
            // Failing at patch time is preferable to silently guarding the wrong check if the
            // method body changes.
            if (count != 1) throw new System.InvalidOperationException("Knife swimming equip guard changed; expected one water check.");
        }
    }

    // Humanoid.UpdateEquipment hides equipped items while swimming. Keep a player's
    // right-hand knife instead.
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
    internal static class SwimmingKnifeKeepPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            // This only acts when swimming off the ground, matching the attack rule.
            if (__instance is Player && __instance.IsSwimming() && !__instance.IsOnGround()
                && SwimmingKnives.IsKnife(__instance.m_rightItem) && __instance.m_leftItem != null)
            {
                // A knife is held alone while swimming, so the left-hand item is put away.
                __instance.UnequipItem(__instance.m_leftItem, false);
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            MethodInfo swim = AccessTools.Method(typeof(Character), nameof(Character.IsSwimming));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(swim))
                {
                    // Keep the call and its branch target; the replacement check is false for a
                    // right-hand knife, so the stock hiding is skipped.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(SwimmingKnives), nameof(SwimmingKnives.HideForSwimming));
                    count++;
                }
                yield return instruction;
            }
            if (count != 1) throw new System.InvalidOperationException("Knife swimming equipment guard changed; expected one water check.");
        }
    }
}
