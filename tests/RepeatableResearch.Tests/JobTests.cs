using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace RepeatableResearch.Tests
{
    // One class, so that the tests, which share the game's static state, never run in parallel.
    public class JobTests
    {
        [Fact]
        public void Start_LoadsSavedSettingsRoundedAndPatchesFinishProject()
        {
            // The saved 0.034 comes back as 0.03, that is, rounded to 0.01 on load.
            Assert.Equal(0.03f, Host.LoadedStep);
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ResearchManager), "FinishProject"));
            // The postfix is recognised by the Harmony id that owns it.
            Assert.Contains(patches.Postfixes, p => p.owner == "Daltevel.RepeatableResearch");
        }

        [Fact]
        public void SettingsPage_SliderDraggedTo2_6_Stores0_03()
        {
            RR_Mod.Settings.permanentBonusPerLevel = 0.02f;
            // Slider uses and clears DragSliderTo, so the drag does not carry into later facts.
            Listing_Standard.DragSliderTo = 2.6f;
            Host.Output(() => Host.Mod.DoSettingsWindowContents(new Rect()));
            Assert.Equal(0.03f, RR_Mod.Settings.permanentBonusPerLevel);
        }

        [Fact]
        public void ResetButton_EmptiesTheGameAndRestoresFuel_OrOnlyShowsTheMessageWithoutAGame()
        {
            var comp = Host.NewGame();
            Host.Finish(Host.Project("EndlessProgress_CookSpeed"));
            Host.Finish(Host.Project("EndlessProgress_fuelConsumptionRate"));
            // ButtonText clicks the first button whose label contains reset, ignoring case.
            Listing_Standard.ClickButton = "reset";
            Host.Output(() => Host.Mod.DoSettingsWindowContents(new Rect()));
            Assert.Empty(comp.levels);
            Assert.Empty(comp.permanentBonuses);
            // Fuel rates return to those recorded when the host loaded, before any research.
            Assert.Equal(Host.BaseFuelRates, Host.FuelRates());

            Current.Game = null;
            // Set again, since the first click cleared it.
            Listing_Standard.ClickButton = "reset";
            string output = Host.Output(() => Host.Mod.DoSettingsWindowContents(new Rect()));
            Assert.Contains("[message NegativeEvent] All repeatable research progress and bonuses have been reset", output);
        }

        [Fact]
        public void Completion_RaisesLevelAndBonus_AndLeavesTheProjectRepeatable()
        {
            var comp = Host.NewGame();
            var project = Host.Project("EndlessProgress_CookSpeed");
            string output = Host.Finish(project);
            // The +2% comes from the 0.02 step that NewGame sets.
            Assert.Contains("[message TaskCompletion] Repeatable research: +2% to Cooking speed.", output);
            Assert.Equal(1, comp.GetLevel(project));
            Assert.Equal(0.02f, comp.permanentBonuses["CookSpeed"]);
            // Progress back at 0 and IsFinished false leave the project open, so finishing it
            // again gives level 2.
            Assert.Equal(0f, Current.Game.researchManager.GetProgress(project));
            Assert.False(project.IsFinished);
            Host.Finish(project);
            Assert.Equal(2, comp.GetLevel(project));
        }

        [Fact]
        public void Caps_ResearchSpeedStopsAt3_AndReportsFinished_AlsoAfterLoad()
        {
            var comp = Host.NewGame();
            var project = Host.Project("EndlessProgress_ResearchSpeed");
            // From 2.99, one 0.02 step would reach 3.01; the bonus stops at the cap of 3, and the
            // message reports the +1% actually added (3 − 2.99).
            comp.permanentBonuses["ResearchSpeed"] = 2.99f;
            string output = Host.Finish(project);
            Assert.Contains("+1% to Research speed (total +300%, cap +300%). Researched 1 times.", output);
            Assert.Equal(3f, comp.permanentBonuses["ResearchSpeed"]);
            Assert.True(project.IsFinished);

            string file = Path.Combine(Host.Folder, "caps.sav");
            Current.Game.SaveToFile(file);
            Game.LoadFromFile(file);
            // The loaded game's ResearchManager is new, so its finished set is empty; the stub
            // getter reads only that set, so the true below comes from the mod's restored state.
            Assert.False(Current.Game.researchManager.IsInFinishedSet(project));
            Assert.True(project.IsFinished);
        }

        [Fact]
        public void Fuel_EachLevelLowersRatesBy5PercentOfBase_To70Percent_ThenStaysFinished()
        {
            Host.NewGame();
            var project = Host.Project("EndlessProgress_fuelConsumptionRate");
            for (int level = 1; level <= 15; level++)
            {
                Host.Finish(project);
                // Reductions are taken from the base, not compounded: level 2 gives base × 0.90
                // rather than × 0.95², and from level 14 on the reduction stays at 0.70.
                float reduction = System.Math.Min(level * 0.05f, 0.7f);
                var expected = Host.BaseFuelRates.Select(rate => rate * (1f - reduction));
                // Compared within 1e-4 to absorb float rounding.
                Assert.Equal(expected, Host.FuelRates(), (a, b) => System.Math.Abs(a - b) < 1e-4f);
                // The project counts as finished from level 14, when the 70% reduction is reached.
                Assert.Equal(level >= 14, project.IsFinished);
            }
        }

        [Fact]
        public void StatBonus_MultipliesPlayerPawnsAndExplains_LeavesOtherFactionsAlone()
        {
            var comp = Host.NewGame();
            comp.permanentBonuses["CookSpeed"] = 0.5f;
            var stat = DefDatabase<StatDef>.GetNamedSilentFail("CookSpeed");
            var lines = new List<string>();
            var player = StatRequest.For(new Pawn { Faction = new Faction { IsPlayer = true } });
            // 2 × (1 + 0.5) = 3 for a player pawn, with one explanation line.
            Assert.Equal(3f, stat.Compute(player, 2f, lines));
            Assert.Equal(new[] { "Repeatable research: perm +50%" }, lines);

            // A new Faction has IsPlayer false, so the value stays 2 and no second line is added.
            var other = StatRequest.For(new Pawn { Faction = new Faction() });
            Assert.Equal(2f, stat.Compute(other, 2f, lines));
            Assert.Single(lines);
        }

        [Fact]
        public void SaveAndLoad_BringsLevelsAndBonusesBack_ClampsCappedStats_AndNewGameRestoresFuel()
        {
            var comp = Host.NewGame();
            var cook = Host.Project("EndlessProgress_CookSpeed");
            Host.Finish(cook);
            Host.Finish(Host.Project("EndlessProgress_fuelConsumptionRate"));
            comp.permanentBonuses["WorkSpeedGlobal"] = 2.5f;
            string file = Path.Combine(Host.Folder, "game.sav");
            Current.Game.SaveToFile(file);
            // The edit relies on the stub Scribe writing each dictionary value as a value element
            // with invariant text such as 2.5; 3.5 is above the cap, and the load brings it back
            // to 3.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<value>2.5</value>", "<value>3.5</value>"));
            // Rates after one fuel level, kept to compare with those after the load.
            var fuelRates = Host.FuelRates();

            Host.NewGame();
            // Starting a new game undoes the earlier fuel reduction.
            Assert.Equal(Host.BaseFuelRates, Host.FuelRates());

            comp = Game.LoadFromFile(file).GetComponent<RR_RepeatableResearchGameComponent>();
            Assert.Equal(1, comp.GetLevel(cook));
            Assert.Equal(0.02f, comp.permanentBonuses["CookSpeed"]);
            Assert.Equal(3f, comp.permanentBonuses["WorkSpeedGlobal"]);
            // Loading reapplies the saved fuel level.
            Assert.Equal(fuelRates, Host.FuelRates());
        }

        [Fact]
        public void Rules_ProjectOutsideTheTabStaysFinished_UnknownKeyOnlyGainsALevel()
        {
            var comp = Host.NewGame();
            var tab = DefDatabase<ResearchTabDef>.GetNamedSilentFail("Repeatables");
            // A project outside the Repeatables tab finishes as usual: finished, progress at its
            // cost of 100, and no level recorded.
            var outside = new ResearchProjectDef { defName = "EndlessProgress_MiningSpeed", tab = new ResearchTabDef { defName = "Main" }, baseCost = 100f };
            Host.Finish(outside);
            Assert.True(outside.IsFinished);
            Assert.Equal(100f, Current.Game.researchManager.GetProgress(outside));
            Assert.Empty(comp.levels);

            // An unknown key on the tab gains a level but no bonus, and prints nothing.
            var unknown = new ResearchProjectDef { defName = "EndlessProgress_Unknown", tab = tab, baseCost = 100f };
            Assert.Equal("", Host.Finish(unknown));
            Assert.Equal(1, comp.GetLevel(unknown));
            Assert.Empty(comp.permanentBonuses);
        }
    }
}
