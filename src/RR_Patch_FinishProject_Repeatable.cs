/*
 * Turns each repeatable research completion into a leveled bonus. After the engine's FinishProject
 * runs, the postfix checks that the project is in the Repeatables tab and bumps its level in the
 * game component. It then maps the project's defName to a stat key and adds one step to that key's
 * cumulative total, or one fuel-reduction step. Finally it sets the project's progress back to
 * zero and, unless the stat hit its cap, removes it from the manager's private finished set by
 * reflection. Only the fuel key and the two capped speed stats can ever report a cap.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RepeatableResearch
{
    /// <summary>
    /// Patch ResearchManager.FinishProject so that projects in the 'Repeatables' research tab:
    /// - Work as normal the first time (so prerequisites, research point costs and effects take place).
    /// - After completion, increment a per-colony level in a GameComponent.
    /// - Apply a small permanent bonus to scenario-safe work and research stats.
    /// - Then reset progress and, unless capped, leave the finished list so they can be researched again.
    /// </summary>
    [HarmonyPatch(typeof(ResearchManager), "FinishProject")]
    public static class RR_Patch_FinishProject_Repeatable
    {
        /// <summary>
        /// Project defNames must be this prefix followed by a stat key, e.g.
        /// "EndlessProgress_CookSpeed" maps to "CookSpeed".
        /// </summary>
        private const string ProjectPrefix = "EndlessProgress_";

        /// <summary>
        /// These are private ResearchManager fields read by reflection. If either lookup fails, the
        /// matching step in Postfix is skipped rather than throwing.
        /// </summary>
        private static readonly FieldInfo ProgressField =
            AccessTools.Field(typeof(ResearchManager), "progress");

        private static readonly FieldInfo FinishedProjectsField =
            AccessTools.Field(typeof(ResearchManager), "finishedProjects");

        /// <summary>
        /// Stats that are safe to modify deterministically under the mod scenario.
        /// - ResearchSpeed / WorkSpeedGlobal: capped to keep them from dominating.
        /// - fuelConsumptionRate: trickle-based sustainability research.
        /// The uncapped production stats intentionally remain available for project design.
        /// </summary>
        private static readonly HashSet<string> ResearchableStats = new HashSet<string>
        {
            "DrugSynthesisSpeed",
            "CookSpeed",
            "ButcheryFleshSpeed",
            "ButcheryFleshEfficiency",
            "PlantHarvestYield",
            "GlobalLearningFactor",
            "MeatAmount",
            "LeatherAmount",
            "ResearchSpeed",
            "ConstructionSpeed",
            "MiningSpeed",
            "PlantWorkSpeed",
            "WorkSpeedGlobal",
            "fuelConsumptionRate",
        };

        /// <summary>
        /// Called after ResearchManager.FinishProject.
        /// </summary>
        public static void Postfix(ResearchManager __instance, ResearchProjectDef proj)
        {
            // Each early return leaves the vanilla completion untouched: a non-repeatable project,
            // or a missing game or component, gets no level or bonus and keeps its finished state.
            if (proj == null)
                return;

            if (!RR_RepeatableResearchGameComponent.IsRepeatable(proj))
                return;

            var game = Current.Game;
            if (game == null)
                return;

            // The level is incremented before the bonus step, so the "Researched N times" text in
            // the messages already counts this completion.
            var comp = game.GetComponent<RR_RepeatableResearchGameComponent>();
            if (comp == null)
                return;

            // Increment the repeatable level for this project
            comp.IncrementLevel(proj);

            // Apply tiny permanent bonus
            // Returns true if a stat hit its cap and the project should stay capped.
            bool capReached = ApplyPermanentBonus(comp, proj);

            // Vanilla FinishProject left the project at 100% progress.
            // We need to reset progress back to 0 so the next cycle's
            // IncrementProgress call resolves to 0 rather than being
            // immediately capped at the last known progress value.
            if (ProgressField != null)
            {
                // The dictionary is changed in place, so the manager sees the zero on its next
                // progress read. If the field holds some other type, the reset is skipped.
                if (ProgressField.GetValue(__instance) is Dictionary<ResearchProjectDef, float> progressDict)
                {
                    progressDict[proj] = 0f;
                }
            }

            // Also make sure the project won't be marked as "finished"
            // unless its defName is in a capped stat project.
            if (FinishedProjectsField != null)
            {
                if (FinishedProjectsField.GetValue(__instance) is HashSet<ResearchProjectDef> finished)
                {
                    // When capReached is true the def is left in the set; when false it is taken
                    // out, so the project can be started again.
                    if (finished.Contains(proj))
                    {
                        // If a capped Repeatables project reached its cap, allow Harmony's
                        // IsFinished postfix to report it as complete so unlocks can continue.
                        // Otherwise (i.e. a non-capped Repeatables project),
                        // still make sure this def isn't considered finished.
                        if (!capReached)
                            finished.Remove(proj);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a tiny permanent percentage bonus (e.g. +2%) to the relevant stat for
        /// this project's colony. The total is stored in RR_RepeatableResearchGameComponent.
        ///
        /// This uses cumulative totals so small bonuses are NOT rounded away.
        ///
        /// Returns true if this project's stat has reached and will not grow beyond its cap.
        /// </summary>
        private static bool ApplyPermanentBonus(RR_RepeatableResearchGameComponent comp,
                                               ResearchProjectDef proj)
        {
            // Every early false return means the caller removes the project from the finished set,
            // so it stays repeatable.
            var settings = RR_Mod.Settings;
            if (settings == null)
                return false;

            // A Repeatables project whose defName does not map to a listed stat still gains a
            // level, but it gets no bonus and no message.
            string statName = GetStatNameForProject(proj);
            if (string.IsNullOrEmpty(statName))
                return false;

            // Special handling for fuel consumption reduction
            if (statName == RR_FuelConsumptionUtility.BonusKey)
            {
                // AddLevel has already stored the new total and rewritten fuel rates on the defs.
                // capped becomes true once the stored value reaches 0.7, which AddLevel clamps to
                // exactly. For example, a stored 0.65 becomes 0.7, the message says 70%, and the
                // project stays finished.
                float newReduction = RR_FuelConsumptionUtility.AddLevel(comp);
                bool capped = newReduction >= RR_FuelConsumptionUtility.MaxReduction;

                Messages.Message(
                    $"Repeatable research: fuel consumption rate reduced by {newReduction * 100f:0.##}% (cap {RR_FuelConsumptionUtility.MaxReduction * 100f:0.##}%). Researched {comp.GetLevel(proj)} times.",
                    MessageTypeDefOf.TaskCompletion,
                    true
                );
                return capped;
            }

            float bonusStep = settings.permanentBonusPerLevel; // e.g. 0.02f = +2% each completion

            // A non-positive step writes no total and shows no message, and the project stays
            // repeatable.
            if (bonusStep <= 0f)
                return false;

            // Get current cumulative bonus
            comp.permanentBonuses.TryGetValue(statName, out var prevTotal);

            // TryGetValue leaves prevTotal at 0 when the stat has no entry yet, so the first
            // completion stores exactly one step.
            float newTotal = prevTotal + bonusStep;

            // Only ResearchSpeed and WorkSpeedGlobal have a cap (3.0). For every other stat hasCap
            // is false and the total grows without limit. Worked case: a step of 0.02 on a
            // prevTotal of 2.99 gives 3.01, which is clamped to 3.0; capReached is true and delta
            // is 0.01, reported as +1%.
            bool hasCap = RR_RepeatableResearchCaps.TryGetCap(statName, out var cap);
            if (hasCap && newTotal > cap)
                newTotal = cap;

            bool capReached = hasCap && newTotal >= cap;

            // Store cumulative total
            comp.permanentBonuses[statName] = newTotal;

            // Friendly stat label
            string statLabel = statName;
            // GetNamedSilentFail returns null for an unknown name, which leaves the raw key as the
            // label.
            var statDef = DefDatabase<StatDef>.GetNamedSilentFail(statName);
            if (statDef != null)
                statLabel = statDef.LabelCap;

            // Message to the player
            float delta = newTotal - prevTotal;

            // Capped stats get a message with the running total and the cap. A delta of 0 means
            // the total was already at the cap, which selects the "is capped" text.
            if (statName == RR_RepeatableResearchCaps.ResearchSpeedKey ||
                statName == RR_RepeatableResearchCaps.WorkSpeedGlobalKey)
            {
                string msg = delta > 0f
                    ? $"Repeatable research: +{delta * 100f:0.##}% to {statLabel} (total +{newTotal * 100f:0.##}%, cap +{cap * 100f:0.##}%). Researched {comp.GetLevel(proj)} times."
                    : $"Repeatable research: {statLabel} is capped at +{cap * 100f:0.##}%. Researched {comp.GetLevel(proj)} times.";

                Messages.Message(msg, MessageTypeDefOf.TaskCompletion, true);
                return capReached;
            }
            else
            {
                // Uncapped stats fall through to return false, so their projects are always taken
                // out of the finished set.
                Messages.Message(
                    $"Repeatable research: +{delta * 100f:0.##}% to {statLabel}.",
                    MessageTypeDefOf.TaskCompletion,
                    true
                );
            }

            return false;
        }

        /// <summary>
        /// Derives the stat name from the project's defName by stripping the
        /// known prefix and verifying it appears in ResearchableStats.
        /// </summary>
        private static string GetStatNameForProject(ResearchProjectDef proj)
        {
            if (proj == null || string.IsNullOrEmpty(proj.defName))
                return null;

            // The suffix must match a set entry exactly, since the HashSet uses the default
            // case-sensitive string comparer; "EndlessProgress_cookspeed" yields null.
            if (!proj.defName.StartsWith(ProjectPrefix))
                return null;

            string suffix = proj.defName.Substring(ProjectPrefix.Length);
            return ResearchableStats.Contains(suffix) ? suffix : null;
        }

        /// <summary>
        /// Returns the stat name for repeatable capped projects.
        /// This includes fuelConsumptionRate, which is a special CompProperties-driven bonus.
        /// </summary>
        public static string GetStatNameForCappedProject(ResearchProjectDef proj)
        {
            // Narrows GetStatNameForProject to keys that can reach a cap: the fuel key, plus
            // ResearchSpeed and WorkSpeedGlobal, for which TryGetCap succeeds.
            string statName = GetStatNameForProject(proj);
            if (string.IsNullOrEmpty(statName))
                return null;

            if (statName == RR_FuelConsumptionUtility.BonusKey)
                return statName;

            return RR_RepeatableResearchCaps.TryGetCap(statName, out _)
                ? statName
                : null;
        }
    }
}
