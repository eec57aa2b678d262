using RoR2;
using UnityEngine;
namespace SynthSurvivor
{
    public sealed partial class BladeSurf
    {
        /// <summary>
        /// Radians per second the glide turns toward the input, and the shares of move speed per
        /// second it gains with input and loses without.
        /// </summary>
        private const float Turn = 2.5f, Build = 0.7f, Drag = 1.2f;
        /// <summary>
        /// Called by the motor patch after the motor's own update. The horizontal part is the
        /// slippery glide; the vertical part follows the air time that jumps buy.
        /// </summary>
        public void Velocity(ref Vector3 velocity, float deltaTime)
        {
            float speed = characterBody.moveSpeed;
            Vector3 wish = inputBank ? Vector3.ProjectOnPlane(inputBank.moveVector, Vector3.up) : Vector3.zero;
            float glide = Glide.magnitude;
            if (wish.sqrMagnitude > 0.01f)
            {
                Vector3 from = glide > 0.01f ? Glide / glide : wish.normalized;
                float angle = Vector3.Angle(from, wish) * Mathf.Deg2Rad;
                // Turning is capped per step, so a sharp turn takes several steps.
                Vector3 dir = angle > 1e-4f ? Vector3.Slerp(from, wish.normalized, Mathf.Clamp01(Turn * deltaTime / angle)).normalized : from;
                Glide = dir * Mathf.MoveTowards(glide, speed, speed * Build * deltaTime);
            }
            else Glide = glide > 0.01f ? Glide / glide * Mathf.MoveTowards(glide, 0f, speed * Drag * deltaTime) : Vector3.zero;
            bool grounded = characterMotor.isGrounded;
            // Landing ends the air time; until the next jump the motor's own vertical speed applies.
            if (Air >= 0f && grounded && vy <= 0f) Air = -1f;
            if (Air < 0f) groundY = characterBody.footPosition.y;
            if (inputBank && inputBank.jump.justPressed)
            {
                if (Air < 0f) { Air = BaseAir; vy = Mathf.Max(velocity.y, RiseSpeed); }
                else Air += AirPerJump;
            }
            if (Air < 0f)
            {
                vy = velocity.y;
            }
            else if (Air > 0f)
            {
                Air = Mathf.Max(0f, Air - deltaTime);
                float ceiling = groundY + MaxRise + RisePerJump * Mathf.Max(0, characterBody.maxJumpCount - 1);
                if (inputBank && inputBank.jump.down) vy = characterBody.footPosition.y < ceiling ? RiseSpeed : 0f;
                else vy = Mathf.Max(vy + Physics.gravity.y * deltaTime, GlideFall);
            }
            else vy += Physics.gravity.y * deltaTime;
            velocity = Glide + Vector3.up * vy;
        }
    }
}
