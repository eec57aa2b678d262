// Stand-in for the game's character motor (RoR2.CharacterMotor over the kinematic character
// controller): each fixed step it asks UpdateVelocity for the new velocity (the method the
// plug-in patches), moves the body by it and by root motion, and keeps it on the world's ground.
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, rootMotion, moveDirection;
        public float mass = 100, airControl = 0.25f, acceleration = 80;
        public bool disableAirControlUntilCollision;
        public int jumpCount;
        public bool isGrounded { get; private set; } = true;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
        CharacterBody body;
        void Awake() { body = GetComponent<CharacterBody>(); }

        /// <summary>The velocity the motor wants this step: horizontal speed eases toward the move direction, gravity pulls in the air.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            float speed = body ? body.moveSpeed : 7f;
            Vector3 target = moveDirection * speed;
            Vector3 flat = new Vector3(currentVelocity.x, 0, currentVelocity.z);
            float control = isGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl;
            flat = Vector3.MoveTowards(flat, new Vector3(target.x, 0, target.z), acceleration * control * deltaTime);
            float vy = currentVelocity.y;
            if (!isGrounded) vy += Physics.gravity.y * deltaTime;
            currentVelocity = new Vector3(flat.x, vy, flat.z);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Vector3 v = velocity;
            UpdateVelocity(ref v, dt);
            velocity = v;
            Vector3 next = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            bool unground = Motor && Motor.forceUnground; if (Motor) Motor.forceUnground = false;
            // The ground is whatever world collider lies under the feet.
            float ground = float.NegativeInfinity;
            if (Physics.Raycast(next + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) ground = hit.point.y;
            if (next.y <= ground + 0.01f && velocity.y <= 0.01f && !unground)
            {
                next.y = ground;
                if (!isGrounded) { disableAirControlUntilCollision = false; jumpCount = 0; }
                isGrounded = true; velocity.y = 0;
            }
            else isGrounded = false;
            transform.position = next;
        }

        /// <summary>Launches the body upward (a jump), leaving the ground.</summary>
        public void Jump(float power) { velocity.y = power; isGrounded = false; jumpCount++; if (Motor) Motor.ForceUnground(); }
    }
}
