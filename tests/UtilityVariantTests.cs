/*
 * Plays scripted input against a Synth run to pin down the utility-slot variants: the sword swap,
 * blade surfing and the arcane echo rush. Each fact loads both utility skills with feature flags,
 * drives SynthRun.Do or single Frame steps, and then checks the log, her movement, her speed, her
 * buffs and the goals raised. Speed checks assume a base move speed of 7 that the buffs multiply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using SynthSurvivor;
using UnityEngine;
using Xunit;

public class UtilityVariantTests
{
    static readonly string[] All = { "Skills.Synth.Schwertsurfen", "Skills.Synth.Raubtierlauf" };

    [Fact]
    public void Klingentausch_swaps_her_to_the_sword_and_cuts_around_for_300_percent_counting_swap_kills()
    {
        SynthRun run = Game.Start(All, 3, false, "SYNTH_SWAP");
        // Low health lets the 300 % cut kill all three enemies, so the count of swap-kill goals
        // can reach three.
        foreach (CharacterBody e in run.Enemies) e.healthComponent.health = 20f;
        // Game.Goals collects the goals raised while the action runs, so only goals from the two
        // taps are counted.
        var goals = Game.Goals(() => run.Do("tap skill3; wait 1; tap skill3; wait 0.5"));
        Assert.Contains(run.Log, l => l.Contains("Synth moves from"));
        Assert.True(run.Synth.footPosition.z > 2.5f);
        Assert.Contains(run.Log, l => l.Contains("= 300 % of damage (direct, Utility"));
        Assert.Equal(3, goals.Count(g => g == SynthGoals.SwapKill));
    }

    [Fact]
    public void Klingentausch_swaps_only_within_four_seconds_of_the_landing()
    {
        SynthRun run = Game.Start(All, 1, false, "SYNTH_SWAP");
        // Waiting 4.6 s lets the four-second window lapse, so the second tap must not move her and
        // she stays at the origin.
        run.Do("tap skill3; wait 4.6; tap skill3; wait 0.5");
        Assert.DoesNotContain(run.Log, l => l.Contains("Synth moves from"));
        Assert.Equal(Vector3.zero, run.Synth.footPosition);
    }

    [Fact]
    public void Schwertsurfen_rides_faster_with_contact_hits_and_ends_on_a_fresh_press()
    {
        SynthRun run = Game.Start(All, 1, false, "SYNTH_SURF");
        run.Do("tap skill3; down forward; wait 1");
        Assert.True(run.Synth.HasBuff(BladeDancer.SurfBuff));
        // Surf speed is the base of 7 times 1.7, which is 11.9.
        Assert.Equal(7f * 1.7f, run.Synth.moveSpeed, 3);
        Assert.Contains(run.Log, l => l.Contains("SynthBody hits Dummy1 for 13.2 = 120 % of damage (direct, Utility"));
        run.Do("tap skill3; wait 0.1");
        Assert.False(run.Synth.HasBuff(BladeDancer.SurfBuff));
        // The press that ends the surf leaves the utility charge spent.
        Assert.Equal(0, run.Synth.skillLocator.utility.stock);
    }

    [Fact]
    public void Surfing_locks_secondary_and_special_but_not_primary()
    {
        SynthRun run = Game.Start(All, 1, false, "SYNTH_SURF");
        SkillLocator skills = run.Synth.skillLocator;
        Assert.True(skills.secondary.CanExecute() && skills.special.CanExecute());
        run.Do("tap skill3; wait 0.2");
        Assert.False(skills.secondary.CanExecute());
        Assert.False(skills.special.CanExecute());
        Assert.True(skills.primary.CanExecute());
    }

    [Fact]
    public void The_surf_contact_hits_one_target_at_most_every_half_second()
    {
        SynthRun run = Game.Start(All, 1, false, "SYNTH_SURF");
        CharacterBody dummy = run.Enemies[0];
        run.Do("tap skill3; down forward");
        // The dummy is put back 0.3 ahead of her every frame, so contact stays constant and only
        // the per-target cooldown limits hits.
        for (int i = 0; i < 60; i++) { dummy.transform.position = run.Synth.footPosition + Vector3.forward * 0.3f; run.Frame(); }
        float[] hits = run.Log.Where(l => l.Contains("hits Dummy1")).Select(l => float.Parse(l.Trim().Split(' ')[0], CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(3, hits.Length);
        // Consecutive hit timestamps are paired and every gap must fall between 0.49 s and 0.55 s,
        // which brackets the half-second cooldown.
        Assert.All(hits.Zip(hits.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 0.49f, 0.55f));
    }

    [Fact]
    public void Surf_speed_builds_up_and_air_time_runs_out_into_a_fall()
    {
        SynthRun run = Game.Start(All, 0, false, "SYNTH_SURF");
        run.Do("tap skill3; down forward; wait 0.1");
        // Horizontal speed is taken by dropping the vertical part of the velocity.
        float early = Vector3.ProjectOnPlane(run.Synth.characterMotor.velocity, Vector3.up).magnitude;
        run.Do("wait 1.5");
        float later = Vector3.ProjectOnPlane(run.Synth.characterMotor.velocity, Vector3.up).magnitude;
        // Speed must grow by more than 2 over 1.5 s and then settle exactly at moveSpeed, its cap.
        Assert.True(early < later - 2f);
        Assert.Equal(run.Synth.moveSpeed, later, 2);
        float top = 0;
        run.Do("down jump");
        // The highest foot height over 75 frames of held jump measures the climb that the air time
        // allows.
        for (int i = 0; i < 75; i++) { run.Frame(); top = Mathf.Max(top, run.Synth.footPosition.y); }
        Assert.InRange(top, 6.5f, 7.1f);
        run.Do("up jump; wait 0.4");
        // After release, the vertical speed drops below GlideFall, which shows she is falling
        // rather than gliding.
        Assert.True(run.Synth.characterMotor.velocity.y < BladeSurf.GlideFall, "falls once the air time is spent");
        run.Do("wait 1.5");
        Assert.True(run.Synth.characterMotor.isGrounded);
    }

    [Fact]
    public void Arkanes_Echo_repeats_each_bolt_from_its_spot_at_75_percent_until_it_fades()
    {
        SynthRun run = Game.Start(All, 1, false, "SYNTH_PRIMARY", "SYNTH_AECHO");
        SynthArsenal arsenal = run.Synth.GetComponent<SynthArsenal>();
        run.Do("tap skill3; wait 0.1");
        Assert.True(run.Synth.HasBuff(SynthMomentum.RushBuff));
        // Rush speed is 7 times 1.6, which is 11.2.
        Assert.Equal(7f * 1.6f, run.Synth.moveSpeed, 3);
        Vector3 spot = arsenal.EchoSpots.Single();
        // Strafing right for 0.3 s moves her more than 1 away from the echo spot, so echo hits
        // come from the spot and not from her.
        run.Do("hold right 0.3; wait 0.3");
        Assert.True(Vector3.Distance(run.Synth.corePosition, spot) > 1f);
        // Aim is pointed straight at the first enemy so the primary bolts and their echoes land on
        // it.
        run.Synth.inputBank.aimDirection = run.Enemies[0].corePosition - run.Synth.inputBank.aimOrigin;
        run.Do("hold skill1 1");
        Assert.Contains(run.Log, l => l.Contains("= 90 % of damage (SynthArcaneEcho, Utility"));
        run.Do("wait 3; hold skill1 1.5");
        // Primary hits logged after the last echo line show that bolts still land once the echo
        // has faded.
        int after = run.Log.FindLastIndex(l => l.Contains("SynthArcaneEcho"));
        Assert.Contains(run.Log.Skip(after + 1), l => l.Contains("(SynthArcaneImpulse, Primary"));
    }
}
