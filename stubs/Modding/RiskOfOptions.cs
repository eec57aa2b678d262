// Stand-in for the options-menu plug-in (Risk of Options): it keeps the options other plug-ins
// give it, so they can be listed. The host loads it only when asked for it.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.2")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public static class ModSettingsManager
    {
        public static readonly List<(string guid, string name, BaseOption option)> Options = new List<(string, string, BaseOption)>();
        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>();
        /// <summary>
        /// Options are only recorded here; no menu entry is built and no setting is tied to a
        /// control.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName) => Options.Add((modGuid, modName, option));
        public static void SetModDescription(string description, string modGuid, string modName) => Descriptions[modGuid] = description;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig { public bool restartRequired; }
    public class StepSliderConfig : BaseOptionConfig { public float min, max = 100, increment = 1; }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption { public abstract ConfigEntryBase Entry { get; } }
    public class StepSliderOption : BaseOption
    {
        readonly ConfigEntry<float> entry;
        public StepSliderConfig Config { get; }
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) { entry = configEntry; Config = config; }
        public override ConfigEntryBase Entry => entry;
    }
}
