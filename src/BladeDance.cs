/*
 * Deals three cone strikes ahead of the character at 0.3, 0.9 and 1.5 s and returns to the main
 * state at 1.8 s, alongside a fan visual of the same length. Dancing stays set from enter to exit;
 * only the server strikes, and only the authority ends the state.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public sealed class BladeDance : SynthCast
    {
        public override void OnEnter()
        {
            base.OnEnter();
            arsenal.Dancing = true;
            control.Animate("BladeDance", 1.8f, 0);
            SynthFanVisual.Create(characterBody, 1.8f);
        }

        private int beat;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Catches up every beat whose time has already passed, so one long frame can fire more
            // than one.
            while (beat < 3 && fixedAge >= 0.3f + beat * 0.6f)
            {
                if (NetworkServer.active) Strike(beat);
                beat++;
            }
            if (isAuthority && fixedAge >= 1.8f) outer.SetNextStateToMain();
        }

        private void Strike(int index)
        {
            Vector3 aim = Plugin.Aim(characterBody).direction;
            HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
            foreach (HurtBox hurt in HurtBox.readOnlyBullseyesList)
            {
                // The hit set keeps one entry per health component, so a target with several
                // bullseye hurt boxes is struck once per beat.
                if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || hurt.teamIndex == teamComponent.teamIndex || !hit.Add(hurt.healthComponent)) continue;
                Vector3 delta = hurt.transform.position - characterBody.corePosition;
                // Within 10 units and a dot of at least 0.5, that is, no more than 60° off the
                // aim.
                if (delta.magnitude > 10f || Vector3.Dot(delta.normalized, aim) < 0.5f) continue;
                if (Physics.Linecast(characterBody.corePosition, hurt.transform.position, out _, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // The third beat hits harder, 3 instead of 2; surfing scales by 0.8, so it becomes
                // 2.4.
                float coefficient = index == 2 ? 3f : 2f;
                BladeDancer.Hit(characterBody, hurt, coefficient * (arsenal.Surfing ? 0.8f : 1f), 0.7f, DamageSource.Secondary);
            }
        }

        public override void OnExit()
        {
            arsenal.Dancing = false;
            base.OnExit();
        }
    }
}
