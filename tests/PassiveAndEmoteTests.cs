/*
 * Runs Synth against dummies to check the Klingenwacht block and its goal. It also drives key
 * scripts that start and end the dab and six-seven emotes, which are read from weapon state
 * changes in the log. Strikes readies the guard directly between strikes to script block patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using SynthSurvivor;
using Xunit;

public class PassiveAndEmoteTests
{
    [Fact]
    public void Klingenwacht_blocks_the_next_strike_and_is_ready_again_ten_seconds_later()
    {
        // The third argument is true in the tests where the dummy strikes Synth.
        SynthRun run = Game.Start(new string[0], 1, true, "SYNTH_PRIMARY");
        Assert.True(run.Synth.HasBuff(SynthGuard.Ready));
        run.Do("wait 1.05");
        Assert.Contains(run.Log, l => l.Contains("SynthBody blocks a hit of 8 from Dummy1"));
        // The first strike of 8 is blocked, so health stays at 80.
        Assert.Equal(80f, run.Synth.healthComponent.health);
        Assert.False(run.Synth.HasBuff(SynthGuard.Ready));
        run.Do("wait 1");
        Assert.Contains(run.Log, l => l.Contains("Dummy1 hits SynthBody for 8"));
        run.Do("wait 10");
        float[] blocks = run.Log.Where(l => l.Contains("blocks a hit")).Select(l => float.Parse(l.Trim().Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(2, blocks.Length);
        // The second block falls about ten seconds after the first, and the range allows for
        // one-second strike timing.
        Assert.InRange(blocks[1] - blocks[0], 9.99f, 11.01f);
    }

    /// <summary>Strikes Synth once a second, with the guard made ready before each strike that should be blocked.</summary>
    static List<string> Strikes(SynthRun run, string pattern)
    {
        SynthGuardState guard = run.Synth.GetComponent<SynthGuardState>();
        // Setting ReadyAt to 0 readies the guard before a 'b' strike, and any other character
        // leaves it on cooldown so the hit lands. Game.Goals returns the goals raised while the
        // action runs.
        return Game.Goals(() => { foreach (char c in pattern) { if (c == 'b') guard.ReadyAt = 0; run.Do("wait 1"); } });
    }

    [Fact]
    public void Five_blocks_in_a_row_raise_the_Spiegel_goal_but_not_with_damage_taken_between()
    {
        SynthRun run = Game.Start(new string[0], 1, true, "SYNTH_PRIMARY");
        // The pattern bbbbhbb gives four blocks, a hit, then two more blocks: six blocks, but
        // never five in a row.
        Assert.DoesNotContain(SynthGoals.Spiegel, Strikes(run, "bbbbhbb"));
        Assert.Equal(6, run.Log.Count(l => l.Contains("blocks a hit")));
        // Three more blocks continue the two at the end of the last pattern and make five in a
        // row, so the streak carries across calls.
        Assert.Contains(SynthGoals.Spiegel, Strikes(run, "bbb"));
    }

    [Fact]
    public void The_dab_starts_with_A_and_D_held_and_B_pressed_and_ends_when_she_moves()
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        // A and D stay held while B is tapped.
        run.Do("down A; down D; tap B; wait 0.5; up A; up D");
        Assert.Contains(run.Log, l => l.Contains("Synth Weapon: Idle -> SynthDab"));
        run.Do("wait 0.2; down forward; wait 0.1");
        Assert.Contains(run.Log, l => l.Contains("Synth Weapon: SynthDab -> Idle"));
    }

    /// <summary>
    /// Six presses that alternate 6 and 7, from both the number row and the keypad, 0.3 s apart.
    /// </summary>
    const string SixSeven = "tap Alpha6; wait 0.3; tap Alpha7; wait 0.3; tap Keypad6; wait 0.3; tap Alpha7; wait 0.3; tap Alpha6; wait 0.3; tap Keypad7; wait 0.1";

    [Fact]
    public void Six_alternating_presses_of_6_and_7_start_the_pose_on_the_sixth()
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        // Cutting at the last tap leaves five presses, one short of the six needed.
        run.Do(SixSeven.Substring(0, SixSeven.LastIndexOf("; tap")));
        Assert.DoesNotContain(run.Log, l => l.Contains("SynthSixSeven"));
        run.Do("tap Keypad7; wait 0.1");
        Assert.Contains(run.Log, l => l.Contains("Synth Weapon: Idle -> SynthSixSeven"));
        // The pose ends on its own within 0.8 s.
        run.Do("wait 0.8");
        Assert.Contains(run.Log, l => l.Contains("Synth Weapon: SynthSixSeven -> Idle"));
    }

    /// <summary>
    /// In the first script 7 is pressed twice in a row; in the second a 0.8 s gap follows the third
    /// press.
    /// </summary>
    [Theory]
    [InlineData("tap Alpha6; wait 0.3; tap Alpha7; wait 0.3; tap Alpha7; wait 0.3; tap Alpha6; wait 0.3; tap Alpha7; wait 0.3; tap Alpha6; wait 0.3; tap Alpha7; wait 0.1")]
    [InlineData("tap Alpha6; wait 0.3; tap Alpha7; wait 0.3; tap Alpha6; wait 0.8; tap Alpha7; wait 0.3; tap Alpha6; wait 0.3; tap Alpha7; wait 0.1")]
    public void A_repeated_key_or_a_gap_over_07_seconds_breaks_the_6_7_chain(string script)
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        run.Do(script);
        Assert.DoesNotContain(run.Log, l => l.Contains("SynthSixSeven"));
    }

    [Fact]
    public void Nothing_starts_while_the_user_interface_has_focus()
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        // UI focus is shared static state, so the finally block resets it for other tests.
        SynthRun.Local.isUIFocused = true;
        try { run.Do("down A; down D; tap B; wait 0.2; up A; up D; " + SixSeven); }
        finally { SynthRun.Local.isUIFocused = false; }
        Assert.DoesNotContain(run.Log, l => l.Contains("Synth Weapon"));
    }
}
