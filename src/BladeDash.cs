/*
 * Dashes the body 16 units along the aim over 0.5 s of eased root motion, passing through enemies
 * and damaging whatever its path sweeps. Each newly struck target freezes movement and animation
 * briefly, up to 0.3 s per dash, and because progress pauses while frozen the dash lasts that much
 * longer. On exit it restores animation and collision and leaves the body moving along the dash at
 * move speed.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public sealed class BladeDash : SynthCast
    {
        private Vector3 dir;
        private Vector3 previous;
        private float moved;
        private float progress;
        private float pauseUntil;
        private float paused;
        /// <summary>
        /// Maps each target to its next allowed hit time; the 10 s delay used below means each
        /// target is hit once per dash.
        /// </summary>
        private readonly Dictionary<HealthComponent, float> struck = new Dictionary<HealthComponent, float>();
        public const float Distance = 16f;
        public const float Duration = 0.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = Plugin.Aim(characterBody).direction;
            // A grounded dash aimed downward is flattened so it runs along the floor.
            if (characterMotor.isGrounded && dir.y < 0f) dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = characterDirection.forward;
            dir.Normalize();
            previous = characterBody.corePosition;
            arsenal.Dashing = true;
            SynthPassThrough.Begin(characterMotor);
            control.Animate("BladeDash", 0.55f);
            SynthThrustVisual.Create(characterBody, dir, 0.55f);
            Gesture("SpiritPunchFinisher", "FireGauntlet.playbackRate", 0.5f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            bool frozen = Time.time < pauseUntil;
            Animator animator = GetModelAnimator();
            if (animator) animator.speed = frozen ? 0f : 1f;
            if (!frozen) progress += Time.fixedDeltaTime;
            if (isAuthority)
            {
                if (frozen) characterMotor.velocity = Vector3.zero;
                else
                {
                    float curved = Distance * SynthAnimations.Ease(Mathf.Clamp01(progress / Duration));
                    // Adds only the difference between the eased distance and what has already
                    // been moved, so the steps sum to the eased curve regardless of frame timing.
                    characterMotor.rootMotion += dir * (curved - moved);
                    moved = curved;
                    // Horizontal velocity is cleared so root motion alone moves the body; vertical
                    // velocity is zeroed too when the dash climbs.
                    characterMotor.velocity = new Vector3(0f, dir.y > 0.05f ? 0f : characterMotor.velocity.y, 0f);
                }
            }
            int before = struck.Count;
            // Contact returns at once off the server, so struck only grows, and hit-stop only
            // triggers, where the server is active.
            BladeDancer.Contact(characterBody, previous, characterBody.corePosition, 2.5f, 0.5f, struck, 10f);
            previous = characterBody.corePosition;
            if (struck.Count > before && paused < 0.3f)
            {
                // Pauses come in slices of at most 0.09 s until 0.3 s is used: four hits pause
                // 0.09, 0.09, 0.09, then 0.03.
                float each = Mathf.Min(0.09f, 0.3f - paused);
                pauseUntil = Time.time + each;
                paused += each;
                Util.PlaySound("Play_merc_sword_impact", gameObject);
            }
            if (isAuthority && progress >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Animator animator = GetModelAnimator();
            if (animator) animator.speed = 1f;
            arsenal.Dashing = false;
            SynthPassThrough.End(characterMotor);
            if (isAuthority) characterMotor.velocity = new Vector3(dir.x * characterBody.moveSpeed, Mathf.Max(characterMotor.velocity.y, dir.y * characterBody.moveSpeed * 0.5f), dir.z * characterBody.moveSpeed);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
