/*
 * Registers one restart-required step slider per float entry in HunterBalance.Entries with
 * RiskOfOptions, taking each slider's limits from the entry's acceptable value range.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace SynthSurvivor {
    public static class HunterOptions {
        /// <summary>
        /// Not inlining keeps the RiskOfOptions type references inside this method's own
        /// compilation rather than its caller's.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register() {
            ModSettingsManager.SetModDescription("Jägerfähigkeiten: Testwerte für Schaden, Dauer, Abklingzeiten und Bewegung. Änderungen nach vollständigem Spielneustart.", "com.ellador.synth", "Synth");
            foreach (ConfigEntry<float> config in HunterBalance.Entries) {
                // Each entry must carry an AcceptableValueRange<float>. Any other kind of
                // acceptable values fails the cast, and none at all leads to a null reference on
                // the next line.
                AcceptableValueRange<float> range = (AcceptableValueRange<float>)config.Description.AcceptableValues;
                // Ranges whose maximum is 30 or less step by 0.5, and larger ones step by 1.
                ModSettingsManager.AddOption(new StepSliderOption(config, new StepSliderConfig { min = range.MinValue, max = range.MaxValue, increment = range.MaxValue <= 30f ? 0.5f : 1f, restartRequired = true }), "com.ellador.synth", "Synth");
            }
        }
    }
}
