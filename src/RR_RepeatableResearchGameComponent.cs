/*
 * Holds per-game repeatable research state: completion counts keyed by project def, and cumulative
 * bonus fractions keyed by stat name. The FinishProject patch writes both. The stat part and the
 * IsFinished patch read the bonuses, and the settings reset clears them. Both dictionaries are
 * saved with the game, recreated if loading leaves them null, and clamped after each scribe pass.
 * FinalizeInit pushes the stored fuel reduction onto the shared refuelable defs.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace RepeatableResearch
{
    /// <summary>
    /// GameComponent that stores, per game (per colony):
    /// - How many times each repeatable research project has been completed.
    /// - Which global/work stats have received permanent research bonuses.
    /// </summary>
    public class RR_RepeatableResearchGameComponent : GameComponent
    {
        // How many times each repeatable project has been completed (per game/colony).
        public Dictionary<ResearchProjectDef, int> levels = new Dictionary<ResearchProjectDef, int>();

        // Accumulated permanent bonuses by stat name
        public Dictionary<string, float> permanentBonuses = new Dictionary<string, float>();

        /// <summary>
        /// Takes the Game so the engine can construct one component per game; no reference to it is
        /// kept.
        /// </summary>
        public RR_RepeatableResearchGameComponent(Game game)
        {
        }

        public override void ExposeData()
        {
            base.ExposeData();

            // LookMode.Def stores each project key as a def reference, and the int values are
            // stored as plain values.
            Scribe_Collections.Look(ref levels, "RR_RepeatableResearchLevels",
                LookMode.Def, LookMode.Value);

            Scribe_Collections.Look(ref permanentBonuses, "RR_PermanentBonuses",
                LookMode.Value, LookMode.Value);

            // Recreating a dictionary that loading left null keeps every later TryGetValue and
            // indexer call from throwing.
            if (levels == null)
                levels = new Dictionary<ResearchProjectDef, int>();

            if (permanentBonuses == null)
                permanentBonuses = new Dictionary<string, float>();

            // This runs on both save and load passes. It only lowers the two capped stats to 3.0
            // and leaves all other keys as read.
            RR_RepeatableResearchCaps.ClampPermanentBonuses(permanentBonuses);
        }

        /// <summary>
        /// Reapplies stored permanent bonuses after the game and component are initialized,
        /// so behavior is identical whether the game is new or loaded.
        /// </summary>
        public override void FinalizeInit()
        {
            base.FinalizeInit();

            // Fuel rates live on defs shared by every game in the session, so this must run per
            // game. A game with no stored reduction applies 0, which restores base rates that a
            // previously loaded game lowered.
            RR_FuelConsumptionUtility.ApplyFromCurrentBonuses();
        }

        /// <summary>
        /// Convenience accessor to get the component for the current game.
        /// Returns null if there is no current game (e.g. in the main menu).
        /// </summary>
        public static RR_RepeatableResearchGameComponent Instance
        {
            get
            {
                var game = Current.Game;
                return game?.GetComponent<RR_RepeatableResearchGameComponent>();
            }
        }

        /// <summary>
        /// Gets the number of times the given project has been completed in this game.
        /// </summary>
        public int GetLevel(ResearchProjectDef proj)
        {
            if (proj == null)
                return 0;

            return levels.TryGetValue(proj, out var value) ? value : 0;
        }

        /// <summary>
        /// Increments the completion count for the given project by one.
        /// </summary>
        public void IncrementLevel(ResearchProjectDef proj)
        {
            if (proj == null)
                return;

            // A project with no entry starts at 0, so its first completion stores 1.
            if (!levels.TryGetValue(proj, out var current))
                current = 0;

            current++;
            levels[proj] = current;
        }

        /// <summary>
        /// Looks up the current level for a defName, for display purposes
        /// (e.g. hover tooltips showing how many times a bonus was researched).
        /// Returns 0 if this project was never completed in this game.
        /// </summary>
        public int GetLevelForProjectDefName(string defName)
        {
            if (string.IsNullOrEmpty(defName) || levels == null)
                return 0;

            // This is a linear scan because the keys are defs, not names; it returns the first
            // match.
            foreach (var kvp in levels)
            {
                if (kvp.Key != null && kvp.Key.defName == defName)
                    return kvp.Value;
            }

            return 0;
        }

        /// <summary>
        /// Returns true if the given stat bonus has reached its cap.
        /// Used to keep repeatable projects that are maxed out permanently visible as complete.
        ///
        /// This is checked at query time rather than writing to finishedProjects,
        /// because some repeatables must remain researchable for their non-cap effects.
        /// </summary>
        public bool IsResearchCapped(string statName)
        {
            if (string.IsNullOrEmpty(statName) || permanentBonuses == null)
                return false;

            // A missing key counts as 0, so a stat that was never researched is never capped.
            if (!permanentBonuses.TryGetValue(statName, out var current))
                current = 0f;

            // Fuel is compared against its 0.7 limit. AddLevel clamps the total to exactly that
            // value, so equality can be reached.
            if (statName == RR_FuelConsumptionUtility.BonusKey)
                return current >= RR_FuelConsumptionUtility.MaxReduction;

            if (RR_RepeatableResearchCaps.TryGetCap(statName, out var cap))
                return current >= cap;

            return false;
        }

        /// <summary>
        /// Helper to know if a project belongs to the 'Repeatables' tab.
        /// You must name your tab exactly "Repeatables" in the research def for this to match.
        /// </summary>
        public static bool IsRepeatable(ResearchProjectDef proj)
        {
            // A null project or a null tab yields false rather than throwing.
            return proj?.tab?.defName == "Repeatables";
        }
    }
}
