// Stand-in for the host game's API: research, stats, factions and refuelable comps, as the mod
// calls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Verse;

namespace RimWorld
{
    public class ResearchTabDef : Def
    {
    }

    public class ResearchManager
    {
        // The mod reads both fields by reflection, so their names and types must stay as they are.
        private Dictionary<ResearchProjectDef, float> progress = new Dictionary<ResearchProjectDef, float>();
        private HashSet<ResearchProjectDef> finishedProjects = new HashSet<ResearchProjectDef>();

        /// <summary>Completes a project: its progress is its whole cost and it counts as finished.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishProject(ResearchProjectDef proj)
        {
            progress[proj] = proj.baseCost;
            finishedProjects.Add(proj);
        }

        public float GetProgress(ResearchProjectDef proj) =>
            progress.TryGetValue(proj, out var value) ? value : 0f;

        public bool IsInFinishedSet(ResearchProjectDef proj) => finishedProjects.Contains(proj);
    }

    public class StatDef : Def
    {
        public List<StatPart> parts;

        public override void ResolveReferences()
        {
            if (parts != null)
                foreach (var part in parts)
                    part.parentStat = this;
        }

        /// <summary>
        /// Passes a base value through each part in order and collects the parts' explanation
        /// lines, as the game does when it computes a stat.
        /// </summary>
        public float Compute(StatRequest req, float value, List<string> explanation)
        {
            if (parts != null)
            {
                foreach (var part in parts)
                {
                    part.TransformValue(req, ref value);
                    string line = part.ExplanationPart(req);
                    if (!string.IsNullOrEmpty(line))
                        explanation.Add(line);
                }
            }
            return value;
        }
    }

    public abstract class StatPart
    {
        public StatDef parentStat;

        public abstract void TransformValue(StatRequest req, ref float val);

        public abstract string ExplanationPart(StatRequest req);
    }

    public struct StatRequest
    {
        public Thing Thing { get; private set; }

        public bool HasThing => Thing != null;

        public static StatRequest For(Thing thing) => new StatRequest { Thing = thing };
    }

    public class Faction
    {
        public bool IsPlayer;
    }

    public class CompProperties_Refuelable : CompProperties
    {
        public float fuelConsumptionRate;
    }
}
