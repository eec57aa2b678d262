using EntityStates;
using RoR2;
using UnityEngine;

namespace SynthSurvivor
{
    // Dab emote: the pose is held while B is held, ends on moving or one second after release.
    // Started from SynthDabInput.
    public sealed class SynthDab : BaseState
    {
        /// <summary>
        /// Dab animation length in seconds. It is re-applied every tick, so the pose never runs out
        /// while the state lasts.
        /// </summary>
        public const float Duration = 0.9f;
        private SynthController c;
        private float releasedAt = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            c = GetComponent<SynthController>();
            if (c)
            {
                c.Animate("Dab", Duration);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The Motion is a 0.9 s pulse; hold it for as long as the pose lasts.
            if (c && c.Motion == "Dab")
            {
                // Pinning MotionStart 0.2 s back on every tick keeps the 0.9 s motion frozen at
                // its 0.2 s point.
                c.MotionStart = Time.time - 0.2f;
                c.MotionDuration = Duration;
            }
            // The animation pinning runs on every instance. Input and the decision to leave the
            // state run only where this body has authority.
            if (!isAuthority)
            {
                return;
            }
            bool held = Input.GetKey(KeyCode.B);
            bool moving = inputBank && inputBank.moveVector.sqrMagnitude > 0.01f;
            if (held && !moving)
            {
                releasedAt = -1f;
                return;
            }
            // Movement is ignored for the first 0.15 s.
            if (moving && fixedAge > 0.15f)
            {
                outer.SetNextStateToMain();
                return;
            }
            // The release time is recorded once. Holding B again resets it to -1, so a new release
            // restarts the one-second wait.
            if (releasedAt < 0f)
            {
                releasedAt = fixedAge;
            }
            // For example, a release at age 2.0 s ends the dab at 3.0 s.
            if (fixedAge - releasedAt >= 1f)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (c && c.Motion == "Dab")
            {
                // Jump ahead so the animation plays out its tail instead of stopping in the pose.
                c.MotionStart = Time.time - 0.75f;
                c.MotionDuration = Duration;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Any skill may interrupt the emote.
            return InterruptPriority.Any;
        }
    }
}
