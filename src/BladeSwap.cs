/*
 * The two halves of the blade swap. The throw plays its animation, hands the flight to
 * SynthSwapSword.Throw and returns to main after 0.2 seconds. The arrival reads the owner's sword,
 * takes its landing point (or stays at the feet when there is none) and consumes the sword. The
 * authority then teleports the body there, and six slashes plus an area hit burst around that
 * point. Kills from that hit report the swap-kill goal.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SynthSurvivor
{
    /// Swap throw. The sword flies along the aim; where it stops becomes the place to reappear.
    public sealed class BladeSwapThrow : SynthCast
    {
        public override void OnEnter()
        {
            base.OnEnter();
            control.Animate("HunterCast", 0.4f, 0);
            Gesture("Cast1Right", "FireGauntlet.playbackRate", 0.3f);
            SynthSwapSword.Throw(characterBody);
            Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.2f)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    /// Swap arrival (the utility key, while the sword is out): the body moves to the sword and slashes burst around the landing point.
    public sealed class BladeSwapArrive : SynthCast
    {
        public const float BaseRadius = 5f;
        public const float Coefficient = 3f;

        public override void OnEnter()
        {
            base.OnEnter();
            SynthSwapSword sword = SynthSwapSword.Of(characterBody);
            // With no sword, the body arrives where it stands, so the burst happens in place.
            Vector3 arrive = sword ? sword.LandPoint : characterBody.footPosition;
            // Consuming marks the sword used, which stops its Update and makes
            // SynthSwapSword.Active false.
            if (sword) sword.Consume();
            if (isAuthority)
            {
                TeleportHelper.TeleportBody(characterBody, arrive, false);
                // Zeroing velocity stops any momentum from before the teleport from carrying on
                // after arrival.
                if (characterMotor) characterMotor.velocity = Vector3.zero;
            }
            control.Animate("BladeDash", 0.35f, 0);
            // Radius scales with body size; at Size 1.2 it is 6, so the slashes sit 3 units out
            // with size 5.4.
            float radius = BaseRadius * SynthArsenal.Size(characterBody);
            SynthVisuals.Impact(arrive + Vector3.up);
            for (int i = 0; i < 6; i++)
            {
                // Angles step by 60 degrees, so the six slashes form an even ring.
                float a = i * Mathf.PI / 3f;
                SynthAirSlash.Create(arrive + new Vector3(Mathf.Cos(a) * radius * 0.5f, 1f + UnityEngine.Random.Range(-0.3f, 0.6f), Mathf.Sin(a) * radius * 0.5f), radius * 0.9f);
            }
            // The body is copied into a local so the kill callback has its own reference to it.
            CharacterBody me = characterBody;
            SynthFx.Area(characterBody, arrive + Vector3.up, radius, Coefficient, 1f, DamageSource.Utility, delegate(CharacterBody x)
            {
                // Called per body hit; only bodies that are no longer alive count toward the goal.
                if (x.healthComponent && !x.healthComponent.alive) SynthGoals.Done(me, SynthGoals.SwapKill);
            });
            Util.PlaySound("Play_merc_sword_impact", gameObject);
            Util.PlaySound("Play_huntress_shift_end", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.15f)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Death priority matches the interrupt SynthSwapSword uses to enter this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
