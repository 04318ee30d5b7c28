/*
 * Defines which permanent bonus keys have a ceiling and what that ceiling is. Only ResearchSpeed
 * and WorkSpeedGlobal are capped, both at 3.0, which StatPart_RepeatableResearch turns into a 4x
 * multiplier. The completion patch and IsResearchCapped query TryGetCap. The game component
 * applies ClampPermanentBonuses to stored totals after each scribe pass.
 */
using System.Collections.Generic;

namespace RepeatableResearch
{
    /// <summary>
    /// Central caps for repeatable/endless research bonuses.
    ///
    /// The player-facing balance decision here is intentionally asymmetric:
    /// only ResearchSpeed and WorkSpeedGlobal are capped, because they influence nearly
    /// every colony operation and are useful as scenario-safe universal RPG progression.
    ///
    /// Food, butchery, mining, plant-harvest, child-learning, and cooking-speed
    /// repeatables intentionally remain uncapped so players can still design high-yield
    /// resource rooms or automation specialists.
    /// </summary>
    public static class RR_RepeatableResearchCaps
    {
        /// <summary>
        /// Stat keys used by permanent repeatable-research bonuses.
        /// </summary>
        public const string ResearchSpeedKey = "ResearchSpeed";
        /// <summary>
        /// These strings serve at once as bonus dictionary keys, stat defNames for the stat part,
        /// and project suffixes after the EndlessProgress_ prefix, so they must match all three.
        /// </summary>
        public const string WorkSpeedGlobalKey = "WorkSpeedGlobal";

        /// <summary>
        /// Maximum cumulative permanent bonus for organization/work speed stats.
        ///
        /// 3.00f means +300% total, e.g. normal 10 work speed can rise to 40 before world,
        /// facility, or pawn caps interfere.
        /// </summary>
        public const float MaxWorkAndResearchBonus = 3.00f;

        /// <summary>
        /// Tries to get the configured cap for an optional stat name.
        /// Uncapped repeatables intentionally return false.
        /// </summary>
        public static bool TryGetCap(string statName, out float cap)
        {
            // Any other name, including null and the fuel key, sets cap to 0 and returns false, so
            // callers must check the return value rather than the out value.
            if (statName == ResearchSpeedKey ||
                statName == WorkSpeedGlobalKey)
            {
                cap = MaxWorkAndResearchBonus;
                return true;
            }

            cap = 0f;
            return false;
        }

        /// <summary>
        /// Clamps saved values after loading old saves/settings.
        /// </summary>
        public static void ClampPermanentBonuses(Dictionary<string, float> bonuses)
        {
            if (bonuses == null)
                return;

            ClampBonus(bonuses, ResearchSpeedKey);
            ClampBonus(bonuses, WorkSpeedGlobalKey);
        }

        /// <summary>
        /// Only values above the cap are lowered; for example, a stored 3.5 becomes 3.0. Missing
        /// keys are not added, and values at or below the cap, negatives included, are left alone.
        /// </summary>
        private static void ClampBonus(Dictionary<string, float> bonuses, string key)
        {
            if (!bonuses.TryGetValue(key, out var value))
                return;

            if (value > MaxWorkAndResearchBonus)
                bonuses[key] = MaxWorkAndResearchBonus;
        }
    }
}
