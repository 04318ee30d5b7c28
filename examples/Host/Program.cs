// Example host: does the host game's part for the mod through the stand-in in stubs/. It loads the
// mod from its folder, then runs the commands typed on standard input, one a line.
// Arguments: the mod's folder (default: the current directory), the settings folder (default: Config/).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;

// Startup fills the static DefDatabase and builds the mod objects once. After that, each input
// line is split into words and dispatched on its first word, with guards on argument counts and
// numbers. Game commands act on the single game in Current.Game, which newgame and load replace.
// The settings command primes the static Listing_Standard inputs, draws each mod's window and
// writes its file.
string modDir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
// Set before LoadMod, because GetSettings builds each settings file's path from this folder;
// GetFullPath resolves the relative default against the current directory.
Mod.SettingsFolder = Path.GetFullPath(args.Length > 1 ? args[1] : "Config");

var mods = LoadedModManager.LoadMod(modDir, Assembly.Load("RepeatableResearch"));
var projects = DefDatabase<ResearchProjectDef>.AllDefsListForReading;
foreach (var mod in mods)
    Console.WriteLine($"Loaded mod {mod.Content.Name}, settings category \"{mod.SettingsCategory()}\"");
Console.WriteLine($"{projects.Count} research projects: {string.Join(", ", projects.Select(p => p.defName))}");
Console.WriteLine("At the main menu. Commands: newgame, finish, stat, fuel, settings, save, load.");

const string Usage = "usage: newgame | finish <project> | stat <stat> <baseValue> [player|other] | fuel"
    + " | settings [percent] [reset] | save <file> | load <file>";
string line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries makes a run of spaces count as one, and a blank line gives no words and
    // is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    try
    {
        // A case whose when guard fails, such as finish with no name or stat with a base value
        // that is not a number, falls to default and prints the usage.
        switch (words[0])
        {
            case "newgame":
                Game.StartNew();
                Console.WriteLine("New game started.");
                break;
            case "finish" when words.Length == 2:
                var project = DefDatabase<ResearchProjectDef>.GetNamedSilentFail(words[1]);
                if (Current.Game == null || project == null)
                {
                    Console.WriteLine(Current.Game == null ? "No game: type newgame first." : "No project named " + words[1]);
                    break;
                }
                // The printed progress and IsFinished show the state after FinishProject and
                // whatever the mod attached to it; for a repeatable project the tests expect 0 and
                // False.
                Current.Game.researchManager.FinishProject(project);
                Console.WriteLine($"{project.defName}: progress {Current.Game.researchManager.GetProgress(project)}, IsFinished {project.IsFinished}");
                break;
            // Parsed with the invariant culture, so 1.5 works in any locale and 1,5 falls to the
            // usage line.
            case "stat" when words.Length >= 3 && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float baseValue):
                var stat = DefDatabase<StatDef>.GetNamedSilentFail(words[1]);
                if (stat == null)
                {
                    Console.WriteLine("No stat named " + words[1]);
                    break;
                }
                // Example: stat CookSpeed 2 makes a player pawn, stat CookSpeed 2 other a
                // non-player one; any other fourth word also counts as player.
                bool player = words.Length < 4 || words[3] != "other";
                var pawn = new Pawn { Faction = new Faction { IsPlayer = player } };
                var explanation = new List<string>();
                // The tests expect CookSpeed with base 2 and a +50% bonus to give 3 for a player
                // pawn.
                float value = stat.Compute(StatRequest.For(pawn), baseValue, explanation);
                Console.WriteLine($"{stat.LabelCap} ({(player ? "player" : "other")} pawn): {value.ToString(CultureInfo.InvariantCulture)}");
                explanation.ForEach(text => Console.WriteLine("  " + text));
                break;
            case "fuel":
                foreach (var thing in DefDatabase<ThingDef>.AllDefsListForReading)
                    foreach (var refuelable in thing.comps?.OfType<CompProperties_Refuelable>() ?? [])
                        Console.WriteLine($"{thing.defName}: fuelConsumptionRate {refuelable.fuelConsumptionRate.ToString(CultureInfo.InvariantCulture)}");
                break;
            case "settings" when words.Skip(1).All(w => w == "reset" || float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out _)):
                foreach (var word in words.Skip(1))
                {
                    // These statics stand for the player's input, so they must be set before the
                    // windows draw; several numbers overwrite each other and only the last is
                    // dragged.
                    if (word == "reset")
                        Listing_Standard.ClickButton = "reset";
                    else
                        Listing_Standard.DragSliderTo = float.Parse(word, CultureInfo.InvariantCulture);
                }
                // The base SettingsCategory returns an empty string, which marks a mod with no
                // settings window.
                foreach (var mod in mods.Where(m => m.SettingsCategory() != ""))
                {
                    Console.WriteLine($"== {mod.SettingsCategory()} ==");
                    mod.DoSettingsWindowContents(new Rect(0f, 0f, 860f, 640f));
                    mod.WriteSettings();
                }
                // Slider and ButtonText clear what they use; clearing here too stops a drag or
                // click that no control took from carrying into the next command.
                Listing_Standard.ClickButton = null;
                Listing_Standard.DragSliderTo = null;
                Console.WriteLine("Settings closed and written.");
                break;
            case "save" when words.Length == 2:
                Current.Game?.SaveToFile(words[1]);
                Console.WriteLine(Current.Game == null ? "No game to save." : "Game saved to " + words[1]);
                break;
            case "load" when words.Length == 2:
                Game.LoadFromFile(words[1]);
                Console.WriteLine("Game loaded from " + words[1]);
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception e) when (e is IOException || e is System.Xml.XmlException || e is UnauthorizedAccessException)
    {
        // Only IO, XML and access errors are caught; any other exception ends the loop and the
        // program.
        Console.WriteLine("Error: " + e.Message);
    }
}
