/*
 * Drives whole runs to check Synth's achievements end to end. Each test clears the profile file
 * and plays until a goal is met. It then reads the run log for the grant line and the profile for
 * the stored unlockable. Often it starts a second run on the same profile to see the reward
 * applied. Register adds a difficulty, two rules and an artifact once per process through static
 * fields, and KillTheFinalBoss spawns the boss and kills it with Synth credited.
 */
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using Xunit;

public class AchievementTests
{
    /// <summary>
    /// Builds settings on the shared profile file with the given dummy count and skill tokens, so
    /// Settings(0, token) starts a run with no dummies.
    /// </summary>
    static RunSettings Settings(int enemies, params string[] tokens) => new RunSettings { ProfilePath = Game.ProfilePath, Enemies = enemies, Tokens = tokens.ToList() };

    [Fact]
    public void Five_kills_with_one_Ansturm_grant_Klingenschritt_which_unlocks_Klingenhammer_in_the_next_run()
    {
        // An empty profile means nothing is unlocked, so the hammer start below must throw.
        File.WriteAllLines(Game.ProfilePath, new string[0]);
        Assert.Throws<System.InvalidOperationException>(() => Game.Start(Settings(0, "SYNTH_HAMMER")));
        SynthRun run = Game.Start(new RunSettings { ProfilePath = Game.ProfilePath, Enemies = 5, EnemyHealth = 60, Tokens = { "SYNTH_COMET" } });
        run.Do("tap skill2; wait 1.5");
        Assert.Contains(run.Log, l => l.Contains("Achievement EllaDorSynthSchritt granted: adds Skills.Synth.Klingenschritt"));
        Assert.Contains("Skills.Synth.Klingenschritt", File.ReadAllLines(Game.ProfilePath));
        // A fresh run reading the same profile now accepts the hammer as secondary, which shows
        // that the unlock persisted across runs.
        Assert.Equal("SYNTH_HAMMER", Game.Start(Settings(0, "SYNTH_HAMMER")).Synth.skillLocator.secondary.skillDef.skillName);
    }

    /// <summary>Moves Synth 4.9 m a step (less than a teleport) back and forth on the stage over the given distance.</summary>
    static void Travel(SynthRun run, float metres)
    {
        // The direction flips every 100 steps: step / 100 is even for steps 0 to 99 and odd for
        // 100 to 199. Synth therefore paces over a 490 m span instead of leaving the stage, and
        // each step is followed by one frame so the distance is counted.
        int step = 0;
        for (float done = 0; done < metres; done += 4.9f, step++) { run.Synth.transform.position += (step / 100 % 2 == 0 ? Vector3.right : Vector3.left) * 4.9f; run.Frame(); }
    }

    [Fact]
    public void Five_kilometres_in_one_run_grant_Raubtierlauf_which_unlocks_Arkanes_Echo()
    {
        File.WriteAllLines(Game.ProfilePath, new string[0]);
        SynthRun run = Game.Start(Settings(0, "SYNTH_PRIMARY"));
        // About 4900 m is just under the 5 km goal, and the next 150 m crosses it.
        Travel(run, 4900);
        Assert.DoesNotContain(run.Log, l => l.Contains("granted"));
        Travel(run, 150);
        Assert.Contains(run.Log, l => l.Contains("Achievement EllaDorSynthFeral granted: adds Skills.Synth.Raubtierlauf"));
        Assert.Equal("SYNTH_AECHO", Game.Start(Settings(0, "SYNTH_AECHO")).Synth.skillLocator.utility.skillDef.skillName);
    }

    [Fact]
    public void A_new_run_starts_the_distance_afresh()
    {
        File.WriteAllLines(Game.ProfilePath, new string[0]);
        SynthRun run = Game.Start(Settings(0, "SYNTH_PRIMARY"));
        Travel(run, 4900);
        // Creating a new Run makes the counted distance start again, so 4900 plus 150 m never
        // reaches the goal.
        new GameObject("NextRun").AddComponent<Run>();
        Travel(run, 150);
        Assert.DoesNotContain(run.Log, l => l.Contains("granted"));
    }

    [Fact]
    public void Server_tracking_is_off_while_another_body_is_played()
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        run.Do("wait 0.1");
        // While Synth is the played body, every installed achievement is tracked on the server.
        Assert.All(AchievementManager.Installed, a => Assert.True(a.serverTracked));
        Object.DestroyImmediate(run.Synth.gameObject);
        // Swaps in the Commando body on the same master, so the played body is no longer Synth.
        run.Master.bodyPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
        run.Master.SpawnBody(Vector3.zero, Quaternion.identity);
        run.Do("wait 0.1");
        Assert.All(AchievementManager.Installed, a => Assert.False(a.serverTracked));
    }

    static DifficultyIndex albtraum = DifficultyIndex.Invalid;
    static RuleDef players, karma;
    static ArtifactDef artifact;
    /// <summary>The difficulty, rules and artifact another plug-in would register.</summary>
    static void Register()
    {
        // The catalog entries outlive a single test, so the difficulty index doubles as a flag
        // that registration already ran.
        if (albtraum != DifficultyIndex.Invalid) return;
        albtraum = DifficultyCatalog.Register(new DifficultyDef(4, "RISKHUB_ALBTRAUM_NAME"));
        // Choice index 1 is Players16 here and Max for karma, and the Leere test applies both.
        players = new RuleDef("RiskHub.SimulatedPlayers"); players.AddChoice("Players1"); players.AddChoice("Players16"); RuleCatalog.Register(players);
        karma = new RuleDef("Karma.InitialLevel"); karma.AddChoice("Low"); karma.AddChoice("Max"); RuleCatalog.Register(karma);
        artifact = ScriptableObject.CreateInstance<ArtifactDef>(); artifact.cachedName = "Command"; ArtifactCatalog.Register(artifact);
    }

    static void KillTheFinalBoss(SynthRun run)
    {
        // Spawns the boss body 4 m ahead on the monster team.
        GameObject brother = Object.Instantiate(BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("BrotherHurtBody")), new Vector3(0, 0, 4), Quaternion.identity);
        brother.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        run.Do("wait 0.1");
        // The huge damage is credited to Synth's object as attacker, so one hit kills and the kill
        // counts as hers. The following wait lets the death be handled.
        brother.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { attacker = run.Synth.gameObject, damage = 1e6f, position = brother.transform.position });
        run.Do("wait 0.1");
    }

    [Fact]
    public void Killing_the_final_boss_on_Albtraum_grants_Goldklinge()
    {
        Register();
        File.WriteAllLines(Game.ProfilePath, new string[0]);
        SynthRun run = Game.Start(Settings(0, "SYNTH_PRIMARY"));
        KillTheFinalBoss(run);
        // On the default difficulty the kill grants nothing.
        Assert.DoesNotContain(run.Log, l => l.Contains("granted"));
        // Switching difficulty mid-run is enough, and the second kill then grants the skin.
        Run.instance.selectedDifficulty = albtraum;
        KillTheFinalBoss(run);
        Assert.Contains(run.Log, l => l.Contains("Achievement EllaDorSynthGoldklinge granted: adds Skins.Synth.Goldklinge"));
        Assert.Contains("Skins.Synth.Goldklinge", File.ReadAllLines(Game.ProfilePath));
        SynthRun gold = Game.Start(new RunSettings { ProfilePath = Game.ProfilePath, Skin = 4, Tokens = { "SYNTH_PRIMARY" } });
        // Skin 4 in the settings becomes skin index 4 on the model's skin controller.
        Assert.Equal(4, gold.Synth.modelLocator.modelTransform.GetComponent<ModelSkinController>().currentSkinIndex);
    }

    [Fact]
    public void Leere_is_refused_while_an_artifact_is_on()
    {
        Register();
        File.WriteAllLines(Game.ProfilePath, new[] { "Skins.Synth.Goldklinge" });
        SynthRun run = Game.Start(Settings(0, "SYNTH_PRIMARY"));
        Run.instance.selectedDifficulty = albtraum;
        Run.instance.ruleBook.ApplyChoice(players.choices[1]);
        Run.instance.ruleBook.ApplyChoice(karma.choices[1]);
        RunArtifactManager.instance.SetArtifactEnabled(artifact, true);
        KillTheFinalBoss(run);
        // With Albtraum, 16 players and max karma set, the enabled artifact alone keeps Leere from
        // being granted.
        Assert.DoesNotContain(run.Log, l => l.Contains("EllaDorSynthLeere"));
        RunArtifactManager.instance.SetArtifactEnabled(artifact, false);
        KillTheFinalBoss(run);
        Assert.Contains(run.Log, l => l.Contains("Achievement EllaDorSynthLeere granted: adds Skins.Synth.Leerenwandlerin"));
    }
}
