/*
 * Starts runs with each primary variant unlocked. It checks hunting-sword damage, return and rest,
 * retargeting after a kill, and Kreuzhieb's hit pattern and Schwung stacks.
 */
using System.Linq;
using RoR2;
using SynthSurvivor;
using UnityEngine;
using Xunit;

public class PrimaryVariantTests
{
    static readonly string[] Meute = { "Skills.Synth.Klingenmeute" };

    [Fact]
    public void A_hunting_sword_cuts_for_130_percent_returns_and_rests_its_own_five_seconds()
    {
        SynthRun run = Game.Start(Meute, 1, false, "SYNTH_HUNTERS");
        SynthArsenal arsenal = run.Synth.GetComponent<SynthArsenal>();
        run.Do("tap skill1; wait 1");
        // 14.3 is 130 % of a base damage of 11.
        Assert.Contains(run.Log, l => l.Contains("SynthBody hits Dummy1 for 14.3 = 130 % of damage"));
        Assert.Equal(4, arsenal.FreeSwords());
        // Primary stock follows the count of free swords.
        Assert.Equal(4, run.Synth.skillLocator.primary.stock);
        run.Do("wait 6.5");
        // A slot whose ready time lies in the future holds a returned sword that is resting: not
        // launched, yet not free.
        int slot = System.Array.FindIndex(arsenal.SwordReady, t => t > Time.time);
        Assert.True(slot >= 0, "the returned sword rests");
        Assert.True(arsenal.SwordLaunch[slot] <= 0f);
        Assert.Equal(4, arsenal.FreeSwords());
        run.Do("wait 5");
        // After its own five seconds of rest the sword is free again, and stock is back to five.
        Assert.Equal(5, arsenal.FreeSwords());
        Assert.Equal(5, run.Synth.skillLocator.primary.stock);
    }

    [Fact]
    public void A_hunting_sword_takes_the_next_enemy_after_a_kill()
    {
        SynthRun run = Game.Start(Meute, 2, false, "SYNTH_HUNTERS");
        CharacterBody first = run.Enemies[0];
        // At 20 health the first dummy dies to one cut, so the sword must go on to the second.
        first.healthComponent.health = 20f;
        run.Synth.inputBank.aimDirection = first.corePosition - run.Synth.inputBank.aimOrigin;
        run.Do("tap skill1; wait 3");
        int death = run.Log.FindIndex(l => l.Contains("Dummy1 dies"));
        Assert.True(death >= 0);
        Assert.Contains(run.Log.Skip(death), l => l.Contains("SynthBody hits Dummy2"));
    }

    [Fact]
    public void Kreuzhieb_cuts_for_170_percent_every_third_for_260_and_Schwung_caps_at_five()
    {
        SynthRun run = Game.Start(new[] { "Skills.Synth.Kreuzhieb" }, 1, false, "SYNTH_SLASH");
        run.Do("hold skill1 2.5");
        string[] cuts = run.Log.Where(l => l.Contains("SynthBody hits Dummy1")).ToArray();
        Assert.Contains("= 170 % of damage", cuts[0]);
        Assert.Contains("= 170 % of damage", cuts[1]);
        // The third cut of the chain deals 260 %.
        Assert.Contains("= 260 % of damage", cuts[2]);
        Assert.True(cuts.Length > 5);
        Assert.Equal(5, run.Synth.GetBuffCount(SynthMomentum.Buff));
        // Five Schwung stacks bring attack speed to 1.5.
        Assert.Equal(1.5f, run.Synth.attackSpeed, 3);
    }
}
