/*
 * Harmony patch that finds each static ItemData.GetTooltip overload whose first two parameters are
 * ItemData and int. After each one runs, it appends the item's legend details from QuestRuntime to
 * the tooltip, in a tinted block after a blank line.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EldeBex {
    [HarmonyPatch]
    internal static class LegendItemTooltip {
        private static IEnumerable<MethodBase> TargetMethods() {
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))) {
                var parameters = method.GetParameters();
                if (method.Name == "GetTooltip" && method.IsStatic && parameters.Length >= 2
                    && parameters[0].ParameterType == typeof(ItemDrop.ItemData) && parameters[1].ParameterType == typeof(int))
                    yield return method;
            }
        }

        private static void Postfix(ItemDrop.ItemData __0, ref string __result) {
            var details = QuestRuntime.LegendDetails(__0);
            // Nothing is appended when the details are null or empty, so ordinary items keep their
            // tooltip unchanged.
            if (!string.IsNullOrEmpty(details)) __result += $"\n\n<color=#CBB996>{details}</color>";
        }
    }
}
