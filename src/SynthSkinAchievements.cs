/*
 * Skin unlocks for Synth. SynthWinAchievement is the client-side half: it needs SynthBody and
 * turns server tracking on and off with that requirement. SynthMithrixServer listens for character
 * deaths and grants once when BrotherHurtBody dies while the tracked body is Synth and the
 * subclass's Ok accepts the run. Gold asks only for the Albtraum difficulty. Void also checks the
 * simulated players, initial karma and artifacts. The registered ids and reward names equal the
 * constants in SynthSkins.
 */
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace SynthSurvivor;

public abstract class SynthWinAchievement : BaseAchievement
{
    protected override BodyIndex LookUpRequiredBodyIndex()
        => BodyCatalog.FindBodyIndex("SynthBody");

    protected override void OnBodyRequirementMet()
    {
        base.OnBodyRequirementMet();
        // Server-side tracking runs only while the local user is on SynthBody. When the
        // requirement breaks, it is switched off before the base teardown.
        SetServerTracked(true);
    }

    protected override void OnBodyRequirementBroken()
    {
        SetServerTracked(false);
        base.OnBodyRequirementBroken();
    }
}

// Granted when Mithrix dies while the local user plays Synth and the run passes Ok.
public abstract class SynthMithrixServer : BaseServerAchievement
{
    /// <summary>
    /// Blocks a repeat Grant for as long as this instance stays installed.
    /// </summary>
    private bool granted;

    protected abstract bool Ok(Run run);

    public override void OnInstall()
    {
        base.OnInstall();
        GlobalEventManager.onCharacterDeathGlobal += Death;
    }

    public override void OnUninstall()
    {
        GlobalEventManager.onCharacterDeathGlobal -= Death;
        base.OnUninstall();
    }

    private void Death(DamageReport r)
    {
        // The null-conditional test covers a missing report or victim, and the Unity test covers a
        // destroyed body.
        if (granted || r?.victimBody == null || !r.victimBody) return;
        if (r.victimBody.bodyIndex != BodyCatalog.FindBodyIndex("BrotherHurtBody")) return;
        var run = Run.instance;
        var body = GetCurrentBody();
        // The killer does not matter, only that the tracked user's current body is Synth at the
        // moment of death.
        if (!run || !body || !Plugin.IsSynth(body) || !Ok(run)) return;
        granted = true;
        Grant();
    }

    protected static bool Albtraum(Run run)
    {
        var d = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
        // The difficulty is matched by its name token, and a missing def counts as failing.
        return d != null && d.nameToken == "RISKHUB_ALBTRAUM_NAME";
    }

    protected static RuleChoiceDef Choice(Run run, string rule)
    {
        var r = RuleCatalog.FindRuleDef(rule);
        // Returns null for a rule that isn't registered, so callers treat an absent rule as not
        // met.
        return r != null ? run.ruleBook.GetRuleChoice(r) : null;
    }
}

// Gold does not inspect artifacts, simulated players or the initial karma.
public sealed class SynthGoldServer : SynthMithrixServer
{
    protected override bool Ok(Run run) => Albtraum(run);
}

[RegisterAchievement("EllaDorSynthGoldklinge", "Skins.Synth.Goldklinge", null, 0u, typeof(SynthGoldServer))]
public sealed class SynthGoldSkinAchievement : SynthWinAchievement { }

// Void asks for 16 simulated players, the last initial karma choice and no artifacts.
public sealed class SynthVoidServer : SynthMithrixServer
{
    protected override bool Ok(Run run)
    {
        if (!Albtraum(run)) return false;
        var players = Choice(run, "RiskHub.SimulatedPlayers");
        // Compared by the choice's localName.
        if (players == null || players.localName != "Players16") return false;
        var karma = RuleCatalog.FindRuleDef("Karma.InitialLevel");
        var c = karma != null ? run.ruleBook.GetRuleChoice(karma) : null;
        // Needs the rule's last listed choice. For example, with five choices the run must be on
        // the one at index 4. A missing rule or choice fails.
        if (karma == null || c == null || c != karma.choices[karma.choices.Count - 1]) return false;
        for (var i = 0; i < ArtifactCatalog.artifactCount; i++)
        {
            var d = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
            // Any enabled artifact fails the run. When there is no RunArtifactManager instance, no
            // artifact counts as enabled.
            if (d && RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(d))
                return false;
        }
        return true;
    }
}

[RegisterAchievement("EllaDorSynthLeere", "Skins.Synth.Leerenwandlerin", null, 0u, typeof(SynthVoidServer))]
public sealed class SynthVoidSkinAchievement : SynthWinAchievement { }
