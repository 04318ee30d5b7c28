/*
 * A static constructor does all setup on first use: it finds the repository by walking up from the
 * test binary, writes the settings file into a fresh temporary folder, loads the mod, and records
 * the loaded step and the fuel rates before anything changes them.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace RepeatableResearch.Tests
{
    /// <summary>
    /// Sets the host up once, as the example host does: the repository's Defs/, Patches/ and the
    /// stand-in's data loaded, and RR_Mod made from a settings folder holding a saved 0.034.
    /// </summary>
    public static class Host
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "rr-tests-" + Guid.NewGuid());
        public static readonly RR_Mod Mod;
        public static readonly float LoadedStep;
        public static readonly float[] BaseFuelRates;

        static Host()
        {
            string root = AppContext.BaseDirectory;
            // If no ancestor holds the file, root becomes null and Path.Combine throws, so Host's
            // type initializer fails.
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
                root = Path.GetDirectoryName(root);
            Verse.Mod.SettingsFolder = Directory.CreateDirectory(Folder).FullName;
            // The name follows Mod's settings path, Mod_ plus PackageId plus the settings type's
            // name, so the file is read only if About.xml's packageId and the settings type match
            // it.
            File.WriteAllText(Path.Combine(Folder, "Mod_Daltevel.RepeatableResearch_RR_Settings.xml"),
                "<SettingsBlock><RR_permanentBonusPerLevel>0.034</RR_permanentBonusPerLevel></SettingsBlock>");
            Mod = (RR_Mod)LoadedModManager.LoadMod(root, typeof(RR_Mod).Assembly).Single();
            LoadedStep = RR_Mod.Settings.permanentBonusPerLevel;
            BaseFuelRates = FuelRates();
        }

        public static RR_RepeatableResearchGameComponent NewGame()
        {
            // Each game starts from a 0.02 step, whatever was loaded or set by an earlier test.
            RR_Mod.Settings.permanentBonusPerLevel = 0.02f;
            return Game.StartNew().GetComponent<RR_RepeatableResearchGameComponent>();
        }

        public static ResearchProjectDef Project(string defName) => DefDatabase<ResearchProjectDef>.GetNamedSilentFail(defName);

        /// <summary>Finishes the project as when research completes; returns what was printed.</summary>
        public static string Finish(ResearchProjectDef project) =>
            Output(() => Current.Game.researchManager.FinishProject(project));

        public static string Output(Action action)
        {
            var writer = new StringWriter();
            var console = Console.Out;
            // Console.Out is restored in finally, so an action that throws does not leave output
            // captured.
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }

        public static float[] FuelRates() => DefDatabase<ThingDef>.AllDefsListForReading
            .SelectMany(d => d.comps?.OfType<CompProperties_Refuelable>() ?? [])
            .Select(c => c.fuelConsumptionRate).ToArray();
    }
}
