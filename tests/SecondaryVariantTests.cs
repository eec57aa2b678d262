/*
 * Starts runs with every secondary unlocked and checks each variant through log lines whose first
 * word is the time, which At parses. Cluster places the dummies close ahead so area hits can reach
 * several of them. Goal tests set dummy health low and collect the goals raised during the waits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using SynthSurvivor;
using UnityEngine;
using Xunit;

public class SecondaryVariantTests
{
    static readonly string[] All = { "Skills.Synth.Klingenschritt", "Skills.Synth.Klingenkaefig", "Skills.Synth.Spiegelklinge" };
    /// <summary>
    /// Log lines begin with their time in seconds, and the invariant culture keeps the decimal
    /// point.
    /// </summary>
    static float At(string line) => float.Parse(line.Trim().Split(' ')[0], CultureInfo.InvariantCulture);

    [Fact]
    public void Ansturm_sticks_for_100_percent_and_explodes_for_220_percent_045_seconds_later()
    {
        SynthRun run = Game.Start(All, 3, false, "SYNTH_COMET");
        Cluster(run);
        run.Do("tap skill2; wait 1.5");
        string stick = run.Log.First(l => l.Contains("= 100 % of damage"));
        string blast = run.Log.First(l => l.Contains("= 220 % of damage"));
        // The blast must come 0.4 to 0.5 s after the stick.
        Assert.InRange(At(blast) - At(stick), 0.4f, 0.5f);
        // The dummy name is the first word starting with Dummy, so more than one distinct name
        // means the blast spread.
        Assert.True(run.Log.Where(l => l.Contains("= 220 % of damage")).Select(l => l.Split(' ').First(w => w.StartsWith("Dummy"))).Distinct().Count() > 1);
    }

    [Fact]
    public void Five_kills_with_one_Ansturm_volley_raise_the_Schritt_goal()
    {
        SynthRun run = Game.Start(All, 5, false, "SYNTH_COMET");
        Cluster(run);
        // At 0.55 s the stick has landed but no blast has come yet.
        run.Do("tap skill2; wait 0.55");
        Assert.DoesNotContain(run.Log, l => l.Contains("= 220 % of damage"));
        // Five health lets the coming blast kill all five dummies with one volley.
        foreach (CharacterBody e in run.Enemies) e.healthComponent.health = 5f;
        Assert.Contains(SynthGoals.Schritt, Game.Goals(() => run.Do("wait 1")));
    }

    /// <summary>Puts the dummies close around the aim line, 5 m ahead.</summary>
    static void Cluster(SynthRun run)
    {
        // Five spots lie 3.5 to 5.5 m ahead and within 1 m of the aim line, so a run may hold at
        // most five dummies.
        Vector3[] spots = { new Vector3(0, 0, 3.5f), new Vector3(-1f, 0, 4.5f), new Vector3(1f, 0, 4.5f), new Vector3(0, 0, 5.5f), new Vector3(-1f, 0, 3.5f) };
        for (int i = 0; i < run.Enemies.Count; i++) run.Enemies[i].transform.position = spots[i];
    }

    [Fact]
    public void Klingenhammer_strikes_the_ground_ahead_for_200_percent()
    {
        SynthRun run = Game.Start(All, 5, false, "SYNTH_HAMMER");
        run.Do("tap skill2; wait 1.5");
        string[] hits = run.Log.Where(l => l.Contains("= 200 % of damage")).ToArray();
        // Four or more distinct hit times show separate strikes.
        Assert.True(hits.Select(At).Distinct().Count() >= 4, "one strike after another");
        Assert.True(hits.Select(l => l.Split(' ').First(w => w.StartsWith("Dummy"))).Distinct().Count() > 2);
    }

    [Fact]
    public void Bannkreis_pulls_and_cuts_then_breaks_and_four_kills_at_the_break_raise_Kaefig()
    {
        SynthRun run = Game.Start(All, 4, false, "SYNTH_BANISH");
        Cluster(run);
        // At 70 health the dummies last until the break, where the four kills the goal needs can
        // land.
        foreach (CharacterBody e in run.Enemies) e.healthComponent.health = 70f;
        // Dummy 3 starts farthest out, 5.5 m ahead.
        Vector3 centre = SynthArsenal.Target(run.Synth), outer = run.Enemies[3].corePosition;
        var goals = Game.Goals(() => run.Do("tap skill2; wait 1.5"));
        Assert.True(run.Log.Count(l => l.Contains("= 80 % of damage")) >= 8);
        // Pulled means at least 0.5 m closer to the orb centre than where it started.
        Assert.True(Vector3.Distance(run.Enemies[3].corePosition, centre) < Vector3.Distance(outer, centre) - 0.5f, "pulled toward the orb");
        // Goals from both waits are combined, since the break comes in the second.
        goals.AddRange(Game.Goals(() => run.Do("wait 2.5")));
        Assert.Equal(4, run.Log.Count(l => l.Contains("dies")));
        Assert.Contains(SynthGoals.Kaefig, goals);
    }

    [Fact]
    public void Spiegelparade_blocks_a_hit_in_its_window_and_strikes_back_five_times()
    {
        SynthRun run = Game.Start(All, 1, true, "SYNTH_MIRROR");
        // The parry comes at 0.9 s, just before the dummy's strike near 1 s.
        run.Do("wait 0.9; tap skill2; wait 0.5");
        Assert.Contains(run.Log, l => l.Contains("SynthBody blocks a hit"));
        // 22 is 200 % of 11, and the parry strikes back five times.
        Assert.Equal(5, run.Log.Count(l => l.Contains("SynthBody hits Dummy1 for 22 = 200 % of damage")));
        Assert.Equal(run.Synth.maxHealth, run.Synth.healthComponent.health);
    }

    [Fact]
    public void Spiegelparade_without_a_hit_cuts_forward_once_at_the_end()
    {
        SynthRun run = Game.Start(All, 1, false, "SYNTH_MIRROR");
        // Nothing hits within 0.3 s, and the single forward cut comes by 0.6 s.
        run.Do("tap skill2; wait 0.3");
        Assert.DoesNotContain(run.Log, l => l.Contains("hits Dummy1"));
        run.Do("wait 0.3");
        Assert.Equal(1, run.Log.Count(l => l.Contains("SynthBody hits Dummy1 for 22 = 200 % of damage")));
    }
}
