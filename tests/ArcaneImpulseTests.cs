/*
 * Holds or waits on the primary in a run with one dummy, then checks bolt damage and Einklang
 * stacks against the run log and the buff count.
 */
using System.Globalization;
using System.Linq;
using RoR2;
using SynthSurvivor;
using Xunit;

public class ArcaneImpulseTests
{
    [Fact]
    public void Holding_primary_fires_bolts_that_hit_for_120_percent_and_build_Einklang()
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        run.Do("hold skill1 2");
        // 13.2 is 120 % of a base damage of 11.
        Assert.Contains(run.Log, l => l.Contains("SynthBody hits Dummy1 for 13.2 = 120 % of damage (SynthArcaneImpulse, Primary"));
        Assert.True(run.Synth.GetBuffCount(SynthArsenal.Resonance) >= 3);
    }

    [Fact]
    public void Einklang_stops_at_eight_stacks_and_each_stack_adds_three_percent_attack_speed()
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        run.Do("hold skill1 7");
        Assert.True(run.Log.Count(l => l.Contains("hits Dummy1")) > 8);
        Assert.Equal(8, run.Synth.GetBuffCount(SynthArsenal.Resonance));
        // Eight stacks at three percent each give 1 + 0.24 = 1.24.
        Assert.Equal(1.24f, run.Synth.attackSpeed, 3);
    }

    [Fact]
    public void Einklang_decays_one_stack_per_half_second_from_three_seconds_after_the_last_hit()
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        run.Do("hold skill1 2; wait 0.6");
        // Each log line starts with its time in seconds, parsed with the invariant culture so the
        // decimal point is read the same everywhere.
        float lastHit = run.Log.Where(l => l.Contains("hits Dummy1")).Select(l => float.Parse(l.Trim().Split(' ')[0], CultureInfo.InvariantCulture)).Max();
        int stacks = run.Synth.GetBuffCount(SynthArsenal.Resonance);
        run.Wait(lastHit + 2.9f - run.Elapsed);
        Assert.Equal(stacks, run.Synth.GetBuffCount(SynthArsenal.Resonance));
        // Wait takes a duration, hence the target time minus elapsed. By 3.55 s after the last
        // hit, decay has run at 3.0 and 3.5 s and removed two stacks.
        run.Wait(lastHit + 3.55f - run.Elapsed);
        Assert.Equal(stacks - 2, run.Synth.GetBuffCount(SynthArsenal.Resonance));
    }
}
