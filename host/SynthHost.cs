// The host's part of the game, on the stand-in: the game starts, BepInEx loads Synth.dll, the
// game finishes loading, and what the plug-in registered can be listed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

public static class SynthHost
{
    /// <summary>The R2API modules the stand-in serves, which count as loaded plug-ins.</summary>
    public static readonly string[] R2ApiModules =
    {
        "com.bepis.r2api", "com.bepis.r2api.content_management", "com.bepis.r2api.prefab", "com.bepis.r2api.language",
        "com.bepis.r2api.damagetype", "com.bepis.r2api.networking", "com.bepis.r2api.recalculatestats"
    };
    public static BaseUnityPlugin Plugin { get; private set; }
    public static Assembly PluginAssembly { get; private set; }

    /// <summary>Starts the game once per process: content, the options plug-in if asked for, Synth.dll, then the end of loading.</summary>
    public static BaseUnityPlugin Boot(string configFolder, bool options)
    {
        if (Plugin) return Plugin;
        GameContent.Boot();
        Chainloader.Provided.UnionWith(R2ApiModules);
        if (options) Chainloader.Load(typeof(RiskOfOptions.ModSettingsManager).Assembly, configFolder);
        PluginAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Synth.dll"));
        Plugin = Chainloader.Load(PluginAssembly, configFolder);
        RoR2Application.FinishLoading();
        // The achievements live on the local user from here on.
        AchievementManager.Install(SynthRun.Local, new[] { PluginAssembly });
        return Plugin;
    }

    /// <summary>The character-select screen: the display prefab is instantiated and shown for a moment, with no body.</summary>
    public static string CharacterSelect()
    {
        GameObject display = UnityEngine.Object.Instantiate(ContentAddition.Survivors.First().displayPrefab);
        Engine.Step(0.1f);
        string shown = "Character select: " + display.name + " shows " + SynthRun.Model(display.transform.GetChild(0));
        UnityEngine.Object.DestroyImmediate(display);
        return shown;
    }

    static string Name(string token) => $"{token} \"{Language.GetString(token)}\"";

    /// <summary>What the plug-in registered, one line per entry.</summary>
    public static IEnumerable<string> Registered()
    {
        foreach (SurvivorDef s in ContentAddition.Survivors)
            yield return $"Survivor {s.cachedName} {Name(s.displayNameToken)}: body {s.bodyPrefab.name}, display {s.displayPrefab.name}";
        GameObject bodyPrefab = ContentAddition.Survivors.First().bodyPrefab;
        SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();
        foreach (var (slot, skill) in new[] { ("primary", locator.primary), ("secondary", locator.secondary), ("utility", locator.utility), ("special", locator.special) })
        {
            yield return $"Skill family {slot}: {skill.skillFamily.name}";
            foreach (SkillFamily.Variant v in skill.skillFamily.variants)
                yield return $"  {Name(v.skillDef.skillNameToken)} state {v.skillDef.activationState.stateType?.Name} on {v.skillDef.activationStateMachineName}, unlock {(v.unlockableDef ? v.unlockableDef.cachedName : "none")}";
        }
        yield return $"Passive {Name(locator.passiveSkill.skillNameToken)}";
        yield return "Buffs: " + string.Join(", ", ContentAddition.Buffs.Select(b => b.name));
        yield return "Unlockables: " + string.Join(", ", ContentAddition.Unlockables.Select(u => u.cachedName));
        foreach (var (type, a) in AchievementManager.Find(new[] { PluginAssembly }))
            yield return $"Achievement {a.identifier} ({type.Name}) rewards {a.unlockableRewardIdentifier}";
        yield return "Projectiles: " + string.Join(", ", ContentAddition.Projectiles.Select(p => p.name));
        foreach (GameObject m in ContentAddition.Masters)
            yield return $"AI master {m.name} for body {m.GetComponent<CharacterMaster>().bodyPrefab.name}";
        yield return "Network messages: " + string.Join(", ", R2API.Networking.NetworkingAPI.MessageTypes.Select(t => t.Name));
        yield return $"Config {Plugin.Config.ConfigFilePath}: " + string.Join(", ", Plugin.Config.Entries.Select(e => $"[{e.Definition.Section}] {e.Definition.Key} = {Convert.ToString(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture)}"));
        foreach (var (guid, name, option) in RiskOfOptions.ModSettingsManager.Options)
            if (option is RiskOfOptions.Options.StepSliderOption slider)
                yield return FormattableString.Invariant($"Options slider {name}: {slider.Entry.Definition.Key} from {slider.Config.min} to {slider.Config.max} step {slider.Config.increment}, value {slider.Entry.BoxedValue}");
    }
}
