/*
 * Boots the plug-in in process and inspects what its Awake registered. It also checks that the
 * loader refuses the plug-in when a hard dependency is missing, and runs a host process to see its
 * patches removed on quit.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using RoR2.Skills;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Awake_registers_the_survivor_its_skills_and_achievements()
    {
        Assert.True(Game.Boot());
        SurvivorDef survivor = ContentAddition.Survivors.Single();
        Assert.Equal("Synth", survivor.cachedName);
        Assert.Equal("SynthBody", survivor.bodyPrefab.name);
        SkillLocator skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
        SkillFamily[] families = { skills.primary.skillFamily, skills.secondary.skillFamily, skills.utility.skillFamily, skills.special.skillFamily };
        // Variant counts per slot, in the order primary, secondary, utility, special.
        Assert.Equal(new[] { 3, 4, 3, 3 }, families.Select(f => f.variants.Length));
        Assert.Equal("Arkaner Impuls", Language.GetString("SYNTH_PRIMARY_NAME"));
        // GetString returns a token unchanged when it has no translation, so every variant's name
        // must differ from its token.
        Assert.All(families.SelectMany(f => f.variants), v => Assert.NotEqual(v.skillDef.skillNameToken, Language.GetString(v.skillDef.skillNameToken)));
        var achievements = AchievementManager.Find(new[] { SynthHost.PluginAssembly }).ToList();
        Assert.Equal(11, achievements.Count);
        // Each achievement's reward identifier must match a registered unlockable.
        Assert.All(achievements, a => Assert.Contains(ContentAddition.Unlockables, u => u.cachedName == a.attribute.unlockableRewardIdentifier));
    }

    [Fact]
    public void Loader_refuses_a_plugin_whose_hard_dependency_is_missing()
    {
        Game.Boot();
        // Provided is shared loader state, so the finally block puts the networking id back for
        // later tests.
        Chainloader.Provided.Remove("com.bepis.r2api.networking");
        try
        {
            var error = Assert.Throws<InvalidOperationException>(() => Chainloader.Load(SynthHost.PluginAssembly, Game.ConfigFolder));
            Assert.Contains("com.bepis.r2api.networking", error.Message);
        }
        finally { Chainloader.Provided.Add("com.bepis.r2api.networking"); }
    }

    [Fact]
    public void Quitting_the_game_takes_the_plugins_patches_off()
    {
        var (exit, lines) = Game.Host(Game.Folder());
        Assert.Equal(0, exit);
        // Seven methods are patched while the game runs and none are left after quit.
        Assert.Contains("Quit: methods patched by Synth before 7, after 0", lines);
    }
}
