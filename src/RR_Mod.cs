/*
 * Boots the mod and draws its settings page. The constructor loads the saved RR_Settings into a
 * static field, which the completion patch reads on every repeatable finish. It then applies every
 * Harmony patch class in the assembly. The settings page edits the per-level bonus in place. Its
 * reset button empties the current game component's level and bonus dictionaries and puts
 * refuelable fuel rates back to their cached base values.
 */
using HarmonyLib;
using Verse;
using UnityEngine;

namespace RepeatableResearch
{
    /// <summary>
    /// Mod entry point for Repeatable Research.
    /// Initializes mod settings and Harmony patches.
    /// Also provides a simple utility button to reset all progress and bonuses.
    /// </summary>
    public class RR_Mod : Mod
    {
        /// <summary>
        /// Global settings instance for the mod. These values control the per-research
        /// permanent bonus increment and other options; configurable from the Mod Settings UI.
        /// </summary>
        public static RR_Settings Settings;

        /// <summary>
        /// Runs when the engine loads the mod, so Settings is set before any game can finish a
        /// project.
        /// </summary>
        public RR_Mod(ModContentPack content) : base(content)
        {
            // Initialize our persistent settings
            Settings = GetSettings<RR_Settings>();

            // Initialize and apply Harmony patches in this assembly.
            // This includes:
            // - Repeatable research level tracking + permanent bonuses
            // - Reporting capped repeatable projects as finished
            var harmony = new Harmony("Daltevel.RepeatableResearch");
            // PatchAll scans this assembly for classes marked HarmonyPatch, which covers both the
            // FinishProject postfix and the IsFinished getter postfix.
            harmony.PatchAll();
        }

        /// <summary>
        /// Category name shown in the Mod Settings list.
        /// </summary>
        public override string SettingsCategory() => "Repeatable Research";

        /// <summary>
        /// Renders the Mod Settings UI for this mod:
        /// - Adjustable increment per repeatable research
        /// - A simple 'Reset repeatable research progress and bonuses' button for the current colony.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            // Adjustable increment per repeatable research

            listing.Label("Permanent research bonus per level:");
            listing.Label($"  Current: {Settings.permanentBonusPerLevel * 100f:0}% per level");

            // Slider from 1% to 5% in 1% steps
            float percent = Mathf.Round(Settings.permanentBonusPerLevel * 100f);
            // The stored fraction becomes a whole percent for the slider and is rounded again on
            // the way back, so the slider snaps to whole steps. Dragging to 2.6 stores
            // Mathf.Round(2.6)/100 = 0.03. This runs each time the window is drawn, so the value
            // is written back even when the slider is not moved.
            percent = listing.Slider(percent, 1f, 5f);
            Settings.permanentBonusPerLevel = Mathf.Round(percent) / 100f;

            listing.GapLine();

            // Reset progress and bonuses (current colony only)

            listing.Label("Utilities (current colony only):");
            if (listing.ButtonText("Reset repeatable research progress and bonuses"))
            {
                var game = Current.Game;
                // With no game loaded, as in the main menu, the button only shows the message and
                // nothing is cleared.
                if (game != null)
                {
                    var comp = game.GetComponent<RR_RepeatableResearchGameComponent>();
                    if (comp != null)
                    {
                        // Clearing levels resets the counts shown in messages and tooltips.
                        // Clearing permanentBonuses removes every stat bonus, including the stored
                        // fuel total, and StatPart_RepeatableResearch reads these live, so pawn
                        // stats drop on their next calculation.
                        comp.levels.Clear();
                        comp.permanentBonuses.Clear();

                        // Reset fuel consumption reduction back to its base
                        RR_FuelConsumptionUtility.ApplyReduction(0f);
                    }
                }

                Messages.Message(
                    "All repeatable research progress and bonuses have been reset for this colony.",
                    MessageTypeDefOf.NegativeEvent,
                    true
                );
            }

            listing.End();
            base.DoSettingsWindowContents(inRect);
        }
    }
}
