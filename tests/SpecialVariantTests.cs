/*
 * Plays scripted input against a Synth run and checks the combat log, her position, skill
 * availability and buffs for the special-slot variants. Each fact starts a fresh run through
 * Game.Start, feeds SynthRun.Do a semicolon-separated input script and reads the results once it
 * returns. The timing checks rely on each log line starting with a timestamp.
 */
using System.Globalization;
using System.Linq;
using EntityStates;
using RoR2;
using SynthSurvivor;
using UnityEngine;
using Xunit;

public class SpecialVariantTests
{
    static readonly string[] All = { "Skills.Synth.Klingengericht", "Skills.Synth.Tarnfeld" };
    /// <summary>
    /// Parses the first space-separated token of a log line, which is its timestamp, with the
    /// invariant culture so a comma-decimal locale cannot misread it.
    /// </summary>
    static float At(string line) => float.Parse(line.Trim().Split(' ')[0], CultureInfo.InvariantCulture);

    [Fact]
    public void Tausend_Klingen_cuts_every_enemy_around_her_every_008_seconds_for_100_percent()
    {
        SynthRun run = Game.Start(All, 4, false, "SYNTH_DOMAIN");
        run.Do("tap skill4; wait 3");
        // Each of the four dummies must take exactly 27 full-damage cuts within the 3 s wait, so
        // any change to the tick interval or the duration changes this count.
        for (int i = 1; i <= 4; i++)
            Assert.Equal(27, run.Log.Count(l => l.Contains($"SynthBody hits Dummy{i} for 11 = 100 % of damage (direct, Special")));
    }

    [Fact]
    public void Tausend_Klingen_roots_her_and_locks_her_skills_until_it_ends()
    {
        SynthRun run = Game.Start(All, 0, false, "SYNTH_DOMAIN");
        // Forward and jump are held during the cast, so any movement input that gets through would
        // move her off the origin.
        run.Do("tap skill4; down forward; down jump; wait 1");
        Assert.Equal(Vector3.zero, run.Synth.footPosition);
        Assert.False(run.Synth.skillLocator.primary.CanExecute());
        // Once jump is released, the 1.7 s wait outlasts the cast, and the forward input still
        // held carries her past z 0.2.
        run.Do("up jump; wait 1.7");
        Assert.True(run.Synth.skillLocator.primary.CanExecute());
        Assert.True(run.Synth.footPosition.z > 0.2f);
    }

    [Fact]
    public void Klingengericht_strikes_for_1400_percent_086_seconds_after_the_release()
    {
        SynthRun run = Game.Start(All, 4, false, "SYNTH_SPECIAL");
        run.Do("hold skill4 1");
        // Elapsed is read right after the one-second hold, so strike times are measured from the
        // release.
        float release = run.Elapsed;
        run.Do("wait 1.2");
        string[] strikes = run.Log.Where(l => l.Contains("= 1400 % of damage (direct, Special")).ToArray();
        Assert.Equal(4, strikes.Length);
        // The 0.84 to 0.92 window brackets the 0.86 s delay with room for frame steps.
        Assert.InRange(At(strikes[0]) - release, 0.84f, 0.92f);
        run.Do("wait 1");
        Assert.Contains(run.Log, l => l.Contains("= 50 % of damage (direct, Special"));
    }

    [Fact]
    public void Klingengericht_released_while_surfing_drops_four_swords_and_no_greatsword_landing()
    {
        SynthRun run = Game.Start(new[] { "Skills.Synth.Klingengericht", "Skills.Synth.Schwertsurfen" }, 1, false, "SYNTH_SPECIAL", "SYNTH_SURF");
        run.Do("down skill4; wait 0.3; tap skill3; wait 0.3");
        // Sounds are cleared after the surf starts, so only what the release plays is checked.
        Util.SoundsPlayed.Clear();
        run.Do("up skill4; wait 1.2");
        // 1120 is 80 % of the 1400 an unsurfed strike logs.
        Assert.Contains(run.Log, l => l.Contains("= 1120 % of damage (direct, Special"));
        Assert.DoesNotContain("Play_grandparent_attack1_boulderLarge_impact", Util.SoundsPlayed);
    }

    [Fact]
    public void Klingengericht_cut_off_before_015_seconds_casts_nothing()
    {
        SynthRun run = Game.Start(All, 1, false, "SYNTH_SPECIAL");
        run.Do("down skill4; wait 0.1");
        // The 0.1 s hold is under the 0.15 s threshold, and forcing Idle at Death priority cuts
        // the state before anything is cast.
        EntityStateMachine.FindByCustomName(run.Synth.gameObject, "SynthStars").SetInterruptState(new Idle(), InterruptPriority.Death);
        run.Do("up skill4; wait 2");
        Assert.False(run.Synth.GetComponent<SynthArsenal>().StarActive);
        Assert.DoesNotContain(run.Log, l => l.Contains("hits Dummy1"));
    }

    [Fact]
    public void Tarnfeld_cloaks_her_an_attack_reveals_her_for_a_second_and_the_cloak_lingers_after_leaving()
    {
        SynthRun run = Game.Start(All, 1, false, "SYNTH_VEIL");
        BuffDef cloak = RoR2Content.Buffs.Cloak;
        run.Do("hold skill4 0.5; wait 0.3");
        Assert.True(run.Synth.HasBuff(cloak));
        run.Do("tap skill1");
        Assert.False(run.Synth.HasBuff(cloak));
        // The checks at 0.85 s and 1.15 s after the attack bracket the one-second reveal.
        run.Do("wait 0.85");
        Assert.False(run.Synth.HasBuff(cloak));
        run.Do("wait 0.3");
        Assert.True(run.Synth.HasBuff(cloak));
        // Moving her to x 40 takes her out of the field, so the cloak must outlast 1.3 s and be
        // gone by 1.7 s.
        run.Synth.transform.position = new Vector3(40, 0, 0);
        run.Do("wait 1.3");
        Assert.True(run.Synth.HasBuff(cloak));
        run.Do("wait 0.4");
        Assert.False(run.Synth.HasBuff(cloak));
    }
}
