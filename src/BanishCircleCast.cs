/*
 * BanishCircleCast is a short skill state: it starts the "Mirror" animation, spawns a SynthBanish
 * at the owner's target point, plays a gesture and sound, and after 0.35 s the authority returns
 * to the main state. SynthBanish lives on its own GameObject and times everything from Time.time
 * at creation. Update moves the ball along its 0.3 s flight, orbits the blades, draws the ground
 * ring and fires the burst at 3.3 s. FixedUpdate pulls enemies and deals server-side ticks in
 * between. The shared burst flag stops both loops once the burst has happened.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    // Banishing circle: a glowing ball flies out to the target spot and the blades circle
    // round it. For three seconds enemies inside are pulled toward the ball and take damage
    // every tick; then the ball bursts.
    public sealed class BanishCircleCast : SynthCast
    {
        public override void OnEnter()
        {
            base.OnEnter();
            control.Animate("Mirror", 0.45f);
            SynthBanish.Create(characterBody, SynthArsenal.Target(characterBody));
            Gesture("Cast1Left", "FireGauntlet.playbackRate", 0.3f);
            Util.PlaySound("Play_mage_m2_shoot", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.35f)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // Flight (0.3 s) -> swarm of blades around it for 3 s -> burst.
    public sealed class SynthBanish : MonoBehaviour
    {
        public const float Flight = 0.3f;
        public const float Life = 3f;
        public const float BaseRadius = 6f;
        public const float Tick = 0.5f;
        public const float TickCoefficient = 0.8f;
        public const float BurstCoefficient = 3f;
        public const float Pull = 14f;

        private CharacterBody owner;
        private Vector3 from, centre;
        private float began;
        private float nextTick;
        private Transform core;
        private LineRenderer ring;
        private bool burst;
        private readonly List<Transform> swords = new List<Transform>();
        private float size = 1f; // Size stat scale

        private float Radius { get { return BaseRadius * size; } }

        public static void Create(CharacterBody owner, Vector3 at)
        {
            // The returned GameObject owns the core, ball, swords and ring, so destroying it after
            // the burst removes them all.
            GameObject go = new GameObject("SynthBannkreis");
            SynthBanish b = go.AddComponent<SynthBanish>();
            b.owner = owner;
            b.began = Time.time;
            b.size = SynthArsenal.Size(owner);
            b.from = owner.corePosition + Vector3.up * 0.3f;
            b.centre = SynthMagicFx.Ground(at) + Vector3.up * 1.2f; // hovering above the ground
            // First damage tick comes 0.8 s after creation (0.3 s flight plus one 0.5 s tick), not
            // on arrival.
            b.nextTick = Time.time + Flight + Tick;
            b.core = new GameObject("BanishCore").transform;
            b.core.SetParent(go.transform, false);
            b.core.position = b.from;
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's collider is removed so the ball does not collide physically.
            Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(b.core, false);
            ball.transform.localScale = Vector3.one * 0.45f;
            Renderer r = ball.GetComponent<Renderer>();
            r.sharedMaterial = SynthVisuals.Glow;
            // Reading .material gives this renderer its own material instance, so the tint does
            // not change the shared Glow material.
            r.material.color = new Color(0.75f, 0.35f, 1f, 0.9f);
            SynthArsenal arsenal = owner.GetComponent<SynthArsenal>();
            // One orbiting sword is created per blade count; with zero, no swords are made and the
            // orbit loop in Update never runs.
            int count = BladeDomain.Swords(arsenal);
            for (int i = 0; i < count; i++)
            {
                b.swords.Add(SynthFx.TrailSword(go.transform, "BanishSword" + i, SynthVisuals.SlotPosition(owner, i, owner.corePosition), 1.1f, 0.25f));
            }
            if (arsenal)
            {
                // Pushed to 3.6 s after creation, past the 3.3 s burst.
                arsenal.HideUntil = Time.time + Flight + Life + Flight;
            }
            b.ring = go.AddComponent<LineRenderer>();
            b.ring.useWorldSpace = true;
            b.ring.loop = true;
            b.ring.positionCount = 64;
            b.ring.widthMultiplier = 0.07f;
            b.ring.sharedMaterial = SynthAirSlash.Material;
            b.ring.startColor = b.ring.endColor = new Color(0.8f, 0.45f, 1f, 0.8f);
            // Hidden until the flight ends; Update turns it on.
            b.ring.enabled = false;
            SynthTint.Apply(go);
        }

        private void Update()
        {
            SynthTint.Use(owner);
            float age = Time.time - began;
            Vector3 at;
            if (age < Flight)
            {
                float k = SynthAnimations.Ease(age / Flight);
                // The extra sine term lifts the ball on an arc that is 0 at both ends and 1.2
                // units high at mid-flight.
                at = Vector3.Lerp(from, centre, k) + Vector3.up * Mathf.Sin(age / Flight * Mathf.PI) * 1.2f;
            }
            else
            {
                at = centre + Vector3.up * Mathf.Sin(age * 4f) * 0.08f;
            }
            core.position = at;
            // Pulses the core between 0.85x and 1.15x scale.
            core.localScale = Vector3.one * (1f + 0.15f * Mathf.Sin(age * 18f));
            for (int i = 0; i < swords.Count; i++)
            {
                // Swords are spaced evenly and turn at 5 rad/s; with 4 swords the offsets are 0,
                // π/2, π and 3π/2.
                float a = age * 5f + i * Mathf.PI * 2f / swords.Count;
                Vector3 target = at + new Vector3(Mathf.Cos(a), Mathf.Sin(age * 3f + i) * 0.15f, Mathf.Sin(a)) * (1.4f * size);
                if (age < Flight)
                {
                    // During flight, swords ease from their start slots with frame-rate
                    // independent smoothing; at 60 fps about 18% of the gap closes each frame.
                    swords[i].position = Vector3.Lerp(swords[i].position, target, 1f - Mathf.Exp(-12f * Time.deltaTime));
                }
                else
                {
                    swords[i].position = target;
                }
                // Points each sword along its orbit tangent, the derivative of (cos a, sin a).
                SynthFx.Point(swords[i], new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)));
            }
            // The ring shows only between arrival and the burst, drawn on the ground below the
            // centre with 64 points at the current Radius.
            ring.enabled = age >= Flight && !burst;
            if (ring.enabled)
            {
                Vector3 g = SynthMagicFx.Ground(centre);
                for (int i = 0; i < 64; i++)
                {
                    float a = i * Mathf.PI * 2f / 64f;
                    ring.SetPosition(i, g + new Vector3(Mathf.Cos(a), 0.08f, Mathf.Sin(a)) * Radius);
                }
            }
            if (age >= Flight + Life && !burst)
            {
                // Set first so the burst runs once and FixedUpdate stops pulling and ticking.
                burst = true;
                SynthVisuals.Impact(at);
                // The burst: arcs flying out of the centre.
                for (int i = 0; i < 8; i++)
                {
                    // Slash spots fall inside 80% of the radius, at random heights from 0.8 below
                    // to 1.2 above the ball.
                    Vector2 d = Random.insideUnitCircle * Radius * 0.8f;
                    SynthAirSlash.Create(at + new Vector3(d.x, Random.Range(-0.8f, 1.2f), d.y), Random.Range(2.5f, 4f));
                }
                // The callback counts kills by this burst; the pre-increment equals 4 only once,
                // so SynthGoals.Done is called at most once here.
                int burstKills = 0;
                SynthFx.Area(owner, at, Radius, BurstCoefficient, 1f, DamageSource.Secondary,
                    x => { if (x.healthComponent && !x.healthComponent.alive && ++burstKills == 4) SynthGoals.Done(owner, SynthGoals.Kaefig); });
                Util.PlaySound("Play_mage_m2_impact", gameObject);
                foreach (Transform s in swords)
                {
                    s.gameObject.SetActive(false);
                }
                core.gameObject.SetActive(false);
                // Swords and core are already hidden and the ring is off; the object stays 0.4 s
                // before removal.
                Destroy(gameObject, 0.4f);
            }
        }

        // While active: enemies inside are pulled toward the ball and take a tick of damage.
        private void FixedUpdate()
        {
            float age = Time.time - began;
            // No pull or damage during flight, after the burst, or once the owner is gone.
            if (burst || age < Flight || !owner)
            {
                return;
            }
            // Falls back to the fixed centre if the core transform no longer exists.
            Vector3 at = core ? core.position : centre;
            foreach (HurtBox hb in HurtBox.readOnlyBullseyesList)
            {
                // Skips destroyed, dead or same-team hurtboxes.
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive || hb.teamIndex == owner.teamComponent.teamIndex)
                {
                    continue;
                }
                CharacterBody body = hb.healthComponent.body;
                if (!body)
                {
                    continue;
                }
                Vector3 pull = at - body.corePosition;
                // Bodies within 0.8 units of the ball are left alone, so pull.normalized is never
                // taken of a near-zero vector and they are not jerked across the centre.
                if (pull.magnitude > Radius || pull.magnitude < 0.8f)
                {
                    continue;
                }
                // Velocity is only changed where this peer has authority over the body. Each step
                // moves 25% toward 14 units/s at the ball; champions aim for 4.2.
                if (body.characterMotor && Util.HasEffectiveAuthority(body.gameObject))
                {
                    body.characterMotor.velocity = Vector3.Lerp(body.characterMotor.velocity, pull.normalized * Pull * (body.isChampion ? 0.3f : 1f), 0.25f);
                }
                else if (body.rigidbody && Util.HasEffectiveAuthority(body.gameObject) && !body.isChampion)
                {
                    // Rigidbody bodies without a motor are pulled at full strength, but champions
                    // are skipped.
                    body.rigidbody.velocity = Vector3.Lerp(body.rigidbody.velocity, pull.normalized * Pull, 0.25f);
                }
            }
            if (NetworkServer.active && Time.time >= nextTick)
            {
                // Advancing from the scheduled time keeps a steady 0.5 s rhythm: ticks at 0.8 s,
                // 1.3 s, 1.8 s and so on after creation.
                nextTick += Tick;
                SynthFx.Area(owner, at, Radius, TickCoefficient, 0.3f, DamageSource.Secondary);
            }
        }
    }
}
