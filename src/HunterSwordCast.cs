/*
 * Short cast state that takes the next free sword slot, stamps its launch time and sends a
 * SynthHunterSword out from it. The first cast alternates hands via NextHand. The authority
 * returns to the main state after 0.18 s, and the state yields only to Skill priority or higher.
 */
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace SynthSurvivor
{
    public sealed class HunterSwordCast : SynthCast
    {
        public override void OnEnter()
        {
            base.OnEnter();
            int slot = arsenal.NextSword();
            // A negative slot means no sword is free; the animation still plays.
            if (slot >= 0)
            {
                arsenal.SwordLaunch[slot] = Time.time;
                SynthHunterSword.Launch(characterBody, arsenal, slot);
            }
            control.Animate("HunterCast", 0.45f, control.NextHand % 2);

            // NextHand is read for the animation above and only incremented here, so both use the
            // same parity.
            Gesture(((control.NextHand++) % 2 == 0) ? "Cast1Right" : "Cast1Left", "FireGauntlet.playbackRate", 0.3f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.18f) outer.SetNextStateToMain();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
