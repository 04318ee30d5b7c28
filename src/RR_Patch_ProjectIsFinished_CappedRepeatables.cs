/*
 * Postfixes the IsFinished getter and can only turn a false result into true. For a Repeatables
 * project tied to the fuel key or a capped speed stat, it reports the project finished once the
 * game component's stored total has reached the cap. This holds even when the project is not in
 * the manager's finished set.
 */
using HarmonyLib;
using Verse;

namespace RepeatableResearch
{
    /// <summary>
    /// Makes capped repeatable projects report as complete once their permanent
    /// work/research bonus reaches the configured cap.
    ///
    /// The normal repeatable completion patch intentionally removes Repeatables projects
    /// from finishedProjects so they can be researched repeatedly. Once a cap is reached,
    /// that would block downstream research. This patch bypasses that for ResearchSpeed,
    /// WorkSpeedGlobal and fuelConsumptionRate once their cumulative bonus is at the cap.
    /// </summary>
    [HarmonyPatch(typeof(ResearchProjectDef), nameof(ResearchProjectDef.IsFinished), MethodType.Getter)]
    public static class RR_Patch_ProjectIsFinished_CappedRepeatables
    {
        public static void Postfix(ResearchProjectDef __instance, ref bool __result)
        {
            if (__result)
                return;

            if (!RR_RepeatableResearchGameComponent.IsRepeatable(__instance))
                return;

            string statName = RR_Patch_FinishProject_Repeatable.GetStatNameForCappedProject(__instance);
            if (string.IsNullOrEmpty(statName))
                return;

            // Instance is null outside a game, which leaves the original false result in place.
            var comp = RR_RepeatableResearchGameComponent.Instance;
            if (comp != null && comp.IsResearchCapped(statName))
                __result = true;
        }
    }
}
