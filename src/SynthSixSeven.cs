/*
 * Holds the "SixSeven" pose while presses keep coming. Each FixedUpdate pins the clip 0.2 s into a
 * 1 s motion. The authority ends the state on movement after 0.2 s or when no press has come for
 * 0.7 s. OnExit jumps to 0.85 s so the tail plays out.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace SynthSurvivor
{
    // "67" meme: alternate 6 and 7 presses -> the controller loops the animation until you
    // start moving or no press came within 0.7 s.
    public sealed class SynthSixSeven : BaseState
    {
        /// <summary>
        /// Static, shared by every instance; the input handler sets it on each counted press.
        /// </summary>
        public static float LastPress = -10f;
        private SynthController c;

        public override void OnEnter()
        {
            base.OnEnter();
            c = GetComponent<SynthController>();
            if (c)
            {
                c.Animate("SixSeven", 1f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (c && c.Motion == "SixSeven")
            {
                c.MotionStart = Time.time - 0.2f;
                c.MotionDuration = 1f;
            }
            if (!isAuthority)
            {
                return;
            }
            bool moving = inputBank && inputBank.moveVector.sqrMagnitude > 0.01f;
            if ((moving && fixedAge > 0.2f) || Time.time - LastPress > 0.7f)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (c && c.Motion == "SixSeven")
            {
                c.MotionStart = Time.time - 0.85f;
                c.MotionDuration = 1f;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }
    }
}
