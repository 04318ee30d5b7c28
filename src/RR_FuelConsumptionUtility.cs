/*
 * Applies the fuel reduction bonus by rewriting fuelConsumptionRate on every
 * CompProperties_Refuelable in the ThingDef database. The rates seen on first use are cached, and
 * each apply sets rate = base × (1 − reduction) from that cache, so repeated calls replace the
 * result rather than compound it. AddLevel updates the stored total and applies it. The
 * component's FinalizeInit and the settings reset call the apply step directly.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace RepeatableResearch
{
    /// <summary>
    /// Handles reductions to fuelConsumptionRate on CompProperties_Refuelable.
    /// Bonus key: "fuelConsumptionRate"
    /// Each repeatable adds only 5% reduction (0.05).
    /// Max reduction is 70% (0.7).
    /// </summary>
    public static class RR_FuelConsumptionUtility
    {
        public const string BonusKey = "fuelConsumptionRate";

        public const float ReductionPerLevel = 0.05f; // 5%
        public const float MaxReduction = 0.7f;       // 70%

        /// <summary>
        /// Keyed by the comp properties object itself. It is filled once per session and never
        /// cleared, so it keeps the rates seen at the first call.
        /// </summary>
        private static readonly Dictionary<CompProperties_Refuelable, float> BaseRates =
            new Dictionary<CompProperties_Refuelable, float>();

        /// <summary>
        /// Apply stored bonuses after load.
        /// </summary>
        public static void ApplyFromCurrentBonuses()
        {
            var comp = RR_RepeatableResearchGameComponent.Instance;
            float total = 0f;

            // With no game, or no stored entry, total stays 0, which restores the base rates.
            if (comp != null && comp.permanentBonuses != null)
                comp.permanentBonuses.TryGetValue(BonusKey, out total);

            ApplyReduction(total);
        }

        /// <summary>
        /// Adds one stack of reduction (5%) up to the cap.
        /// Returns the new reduction value.
        /// </summary>
        public static float AddLevel(RR_RepeatableResearchGameComponent comp)
        {
            if (comp == null)
                return 0f;

            if (comp.permanentBonuses == null)
                comp.permanentBonuses = new Dictionary<string, float>();

            comp.permanentBonuses.TryGetValue(BonusKey, out var total);
            total += ReductionPerLevel;

            // Example: a stored 0.65 plus 0.05 gives 0.7, and every later call also stores 0.7.
            if (total > MaxReduction)
                total = MaxReduction;

            comp.permanentBonuses[BonusKey] = total;

            ApplyReduction(total);

            return total;
        }

        /// <summary>
        /// Applies a total reduction amount.
        /// Caps at MaxReduction.
        /// </summary>
        public static void ApplyReduction(float reduction)
        {
            if (reduction < 0f)
                reduction = 0f;

            if (reduction > MaxReduction)
                reduction = MaxReduction;

            CacheBaseRates();

            // Example: a reduction of 0.15 gives a multiplier of 0.85, so a base rate of 2.0
            // becomes 1.7. A reduction of 0 writes the base rates back unchanged.
            float multiplier = 1f - reduction;

            foreach (var kvp in BaseRates)
            {
                kvp.Key.fuelConsumptionRate = kvp.Value * multiplier;
            }
        }

        private static void CacheBaseRates()
        {
            // Once the cache is filled, later calls reuse that first snapshot. Reading live rates
            // again would capture values that were already reduced.
            if (BaseRates.Count > 0)
                return;

            foreach (var thingDef in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                if (thingDef.comps == null)
                    continue;

                foreach (var prop in thingDef.comps)
                {
                    if (prop is CompProperties_Refuelable cr)
                    {
                        BaseRates[cr] = cr.fuelConsumptionRate;
                    }
                }
            }
        }
    }
}
