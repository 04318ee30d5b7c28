/*
 * Persists the single per-level bonus fraction. After each scribe pass it forces the value into
 * 0.01–0.05 and rounds it to a whole percent, which matches the settings slider's range.
 */
using Verse;
using UnityEngine;

namespace RepeatableResearch
{
    /// <summary>
    /// Mod settings for Repeatable Research.
    /// These are saved with the mod's configuration.
    /// </summary>
    public class RR_Settings : ModSettings
    {
        // How much permanent bonus EACH repeatable completion gives to its stat.
        // Stored as a fraction: 0.02 = 2% (applies the same to all qualifying stats)
        public float permanentBonusPerLevel = 0.02f;

        public override void ExposeData()
        {
            base.ExposeData();

            // The default 0.02 is used when the saved node is missing. Passing false means the
            // value is written only when it differs from that default.
            Scribe_Values.Look(ref permanentBonusPerLevel,
                "RR_permanentBonusPerLevel",
                0.02f,
                false);

            // Safety clamp and rounding to whole percent after loading
            if (permanentBonusPerLevel < 0.01f)
                permanentBonusPerLevel = 0.01f;
            if (permanentBonusPerLevel > 0.05f)
                permanentBonusPerLevel = 0.05f;

            // Example: a stored 0.034 becomes 3.4, rounds to 3, and is saved as 0.03.
            permanentBonusPerLevel = Mathf.Round(permanentBonusPerLevel * 100f) / 100f;
        }
    }
}
