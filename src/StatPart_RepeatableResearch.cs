/*
 * Applies the stored bonuses to pawn stats at calculation time. For a player-faction pawn, it
 * looks up the cumulative fraction stored under the stat's own defName and multiplies the value by
 * one plus that fraction. The tooltip part repeats the same checks, so it adds a line exactly when
 * the value was changed. Nothing is cached, so a new completion or a reset affects the next stat
 * calculation.
 */
using RimWorld;
using Verse;

namespace RepeatableResearch
{
    /// <summary>
    /// Applies a permanent percentage bonus to a stat
    /// based on how many times the player has completed repeatable research bonuses
    /// that target that stat.
    ///
    /// Each qualifying completion adds a small percentage (determined by settings) to the
    /// per-colony cumulative total in RR_RepeatableResearchGameComponent.permanentBonuses.
    /// </summary>
    public class StatPart_RepeatableResearch : StatPart
    {
        public override void TransformValue(StatRequest req, ref float val)
        {
            // We only care about stats attached to a specific Thing (pawn/colony/etc.)
            if (!req.HasThing)
                return;

            // Only affect pawns (not turrets, buildings, etc.)
            if (!(req.Thing is Pawn pawn))
                return;

            // Only affect pawns of the player's faction, no enemies/wildlife.
            if (pawn.Faction == null || !pawn.Faction.IsPlayer)
                return;

            // Game-level component contains permanent bonuses for this colony
            var comp = RR_RepeatableResearchGameComponent.Instance;
            if (comp == null)
                return;

            // Look up the cumulative bonus for this stat
            float bonus = 0f;
            // Bonus keys are stat defNames, so a stat with no entry gets 0 and is left unchanged.
            if (comp.permanentBonuses != null)
                comp.permanentBonuses.TryGetValue(parentStat.defName, out bonus);

            // The whole cumulative total is applied in one multiply, not once per level.
            // Twenty-five levels at 0.02 store 0.5 and give 1.5x, not 1.02 to the 25th power.
            if (bonus <= 0f)
                return;

            // Multiply the existing value by (1 + bonus), e.g. +2% => 1.02x
            val = val * (1f + bonus);
        }

        /// <summary>
        /// Adds a line to the inspection tooltip so the player can see
        /// that a stat has been boosted by repeatable research.
        /// </summary>
        public override string ExplanationPart(StatRequest req)
        {
            if (!req.HasThing)
                return null;

            if (!(req.Thing is Pawn pawn))
                return null;

            if (pawn.Faction == null || !pawn.Faction.IsPlayer)
                return null;

            var comp = RR_RepeatableResearchGameComponent.Instance;
            if (comp == null)
                return null;

            float bonus = 0f;
            if (comp.permanentBonuses != null)
                comp.permanentBonuses.TryGetValue(parentStat.defName, out bonus);

            if (bonus <= 0f)
                return null;

            if (parentStat.defName == RR_RepeatableResearchCaps.ResearchSpeedKey ||
                parentStat.defName == RR_RepeatableResearchCaps.WorkSpeedGlobalKey)
            {
                // Rebuilds the project defName with the same prefix the completion patch strips,
                // so a count is found only for projects that follow that naming.
                int level = comp.GetLevelForProjectDefName("EndlessProgress_" + parentStat.defName);

                return $"Repeatable research: perm +{bonus * 100f:0.##}% (researched {level} times)";
            }

            return $"Repeatable research: perm +{bonus * 100f:0.##}%";
        }
    }
}
