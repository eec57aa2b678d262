/*
 * Holds the Raubtierlauf pose settings as twelve float config entries in one section. Each entry
 * has a clamped range. Load must run before Options, since Options reads the entries and their
 * ranges. Options turns each entry into a Risk of Options step slider whose limits come from that
 * entry's range.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace SynthSurvivor
{
    /// The Raubtierlauf pose, adjustable through the config.
    public static class FeralTune
    {
        public static ConfigEntry<float> HipDrop;
        public static ConfigEntry<float> TorsoBend;
        public static ConfigEntry<float> HeadUp;
        public static ConfigEntry<float> ArmReach;
        public static ConfigEntry<float> ArmHeight;
        public static ConfigEntry<float> ArmSpread;
        public static ConfigEntry<float> LegStride;
        public static ConfigEntry<float> KneeBend;
        public static ConfigEntry<float> ThighForward;
        public static ConfigEntry<float> Gait;
        public static ConfigEntry<float> TailDroop;
        public static ConfigEntry<float> TailWag;

        static ConfigEntry<float> Bind(ConfigFile c, string key, float defaultValue, float min, float max, string description)
        {
            // The AcceptableValueRange is both the config clamp and, later, the source of the
            // slider limits.
            return c.Bind("Raubtierlauf Pose", key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        public static void Load(ConfigFile c)
        {
            // The keys are what saved values are stored under, so renaming one drops its saved
            // setting.
            HipDrop = Bind(c, "Hüfte absenken", 0.3f, 0f, 0.9f, "Meter, wie tief die Hüfte sinkt.");
            TorsoBend = Bind(c, "Oberkörper neigen", 54f, 0f, 100f, "Grad nach vorne.");
            HeadUp = Bind(c, "Kopf heben", 46f, 0f, 90f, "Grad, um die der Kopf wieder hochschaut.");
            ArmReach = Bind(c, "Arme Reichweite", 0.45f, 0f, 1.2f, "Wie weit die Hände nach vorne/hinten greifen (Anteil der Armlänge).");
            ArmHeight = Bind(c, "Arme Bodenabstand", 0f, -0.4f, 0.8f, "Höhe der aufgesetzten Hand über dem Boden.");
            ArmSpread = Bind(c, "Arme Abstand", 0.85f, 0.3f, 1.6f, "Seitlicher Abstand der Hände (1 = Schulterbreite).");
            LegStride = Bind(c, "Beine Schrittweite", 20f, 0f, 50f, "Grad, um die die Oberschenkel vor und zurück schwingen.");
            KneeBend = Bind(c, "Knie beugen", 62f, 0f, 120f, "Grad.");
            ThighForward = Bind(c, "Oberschenkel nach vorne", 46f, 0f, 100f, "Grad (Hocke).");
            Gait = Bind(c, "Galopptempo", 1f, 0.3f, 3f, "Multiplikator für das Tempo der Lauf-Animation.");
            TailDroop = Bind(c, "Schwanz hängen", 38f, -30f, 90f, "Grad nach unten.");
            TailWag = Bind(c, "Schwanz wedeln", 22f, 0f, 60f, "Grad hin und her.");
        }

        /// Built on demand, so the mod also runs without Risk of Options installed.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Options()
        {
            // Slider order follows this array, and an entry left out of it gets no slider.
            ConfigEntry<float>[] all =
            {
                HipDrop, TorsoBend, HeadUp, ArmReach, ArmHeight, ArmSpread,
                LegStride, KneeBend, ThighForward, Gait, TailDroop, TailWag
            };
            foreach (ConfigEntry<float> e in all)
            {
                // The cast relies on every entry being bound through Bind with a range.
                AcceptableValueRange<float> range = (AcceptableValueRange<float>)e.Description.AcceptableValues;
                // Fine ranges get 0.01 steps and wide ones whole steps: HipDrop (0–0.9) and Gait
                // (0.3–3, span 2.7) step by 0.01, while TorsoBend (0–100) steps by 1.
                float span = range.MaxValue - range.MinValue;
                ModSettingsManager.AddOption(new StepSliderOption(e, new StepSliderConfig
                {
                    min = range.MinValue,
                    max = range.MaxValue,
                    increment = span <= 3f ? 0.01f : 1f
                }), "com.ellador.synth", "Synth");
            }
        }
    }
}
