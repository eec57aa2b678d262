/*
 * Runs the blade whirl skill state. On entry it marks the arsenal as dancing, plays the animations
 * and spawns a SynthWhirlVisual with one orbiting sword for each sword counted by
 * BladeDomain.Swords. FixedUpdate then fires five timed area hits around the body, followed by one
 * wider burst that also knocks enemies back. Each hit's coefficient is scaled by the sword count
 * divided by five, and damage runs only on the server. A set of every health component struck
 * across all blasts fires a one-time goal at six distinct targets, while the visual keeps its own
 * clock and destroys itself after the skill ends.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public sealed class BladeWhirl : SynthCast
    {
        public const float Duration = 1.0f;
        public const float Radius = 6.5f;
        public const float BurstRadius = 7.5f;
        /// <summary>
        /// Blasts scheduled per cast; ticks counts how many have fired so far.
        /// </summary>
        const int Ticks = 5;

        int ticks;
        /// <summary>
        /// Set once the burst has fired, so it happens a single time per cast.
        /// </summary>
        bool burst;
        SynthWhirlVisual fx;
        bool goal;
        /// <summary>
        /// Keeps every distinct target hit during this cast, across all blasts, for the six-target
        /// goal.
        /// </summary>
        readonly HashSet<HealthComponent> touched = new HashSet<HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            arsenal.Dancing = true;
            control.Animate("BladeWhirl", Duration);
            Gesture("SoulSpiralStart", "FireGauntlet.playbackRate", 0.5f);

            fx = SynthWhirlVisual.Create(characterBody, Duration, BladeDomain.Swords(arsenal));
            Util.PlaySound("Play_merc_R_end", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Splits damage by sword count: with 3 swords this is 0.6, giving 0.48 per tick and
            // 2.1 for the burst.
            float tickFraction = BladeDomain.Swords(arsenal) / (float)Ticks;

            // Tick n (from 0) fires once fixedAge reaches 0.12 + 0.15n, i.e. at 0.12, 0.27, 0.42,
            // 0.57 and 0.72 s. The loop catches up if one frame passes several thresholds.
            while (ticks < Ticks && fixedAge >= 0.12f + ticks * 0.15f)
            {
                ticks++;
                if (NetworkServer.active)
                    Blast(Radius * SynthArsenal.Size(characterBody), 0.8f * tickFraction, 0.4f, false);
            }
            // The burst lands at 0.92 s, after the last tick and before Duration ends the state at
            // 1.0 s. Its effects play on every instance, but only the server deals damage.
            if (!burst && fixedAge >= 0.92f)
            {
                burst = true;
                Gesture("SoulSpiralFinish", "FireGauntlet.playbackRate", 0.4f);
                if (NetworkServer.active)
                    Blast(BurstRadius * SynthArsenal.Size(characterBody), 3.5f * tickFraction, 1.0f, true);

                SynthVisuals.Impact(characterBody.footPosition);
                for (int i = 0; i < 8; i++)
                {
                    Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
                    SynthAirSlash.Create(characterBody.corePosition +
                        new Vector3(dir.x, 0f, dir.y) * UnityEngine.Random.Range(1.5f, 4.5f),
                        UnityEngine.Random.Range(2.5f, 4.5f));
                }
                Util.PlaySound("Play_merc_sword_impact", gameObject);
            }
            // Only the authority leaves the state; OnExit then clears the dancing flag.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        void Blast(float radius, float coefficient, float proc, bool push)
        {
            // A body can own several bullseye hurtboxes, so this per-blast set stops one health
            // component from being hit more than once by the same blast.
            HashSet<HealthComponent> hitThisMoment = new HashSet<HealthComponent>();
            foreach (HurtBox box in HurtBox.readOnlyBullseyesList)
            {
                if (!box || !box.healthComponent || !box.healthComponent.alive
                    || box.teamIndex == teamComponent.teamIndex
                    || !hitThisMoment.Add(box.healthComponent)) continue;
                Vector3 d = box.transform.position - characterBody.corePosition;
                // Tests a cylinder: horizontal distance against the radius plus the target body's
                // radius, and vertical offset against the radius alone.
                if (new Vector2(d.x, d.z).magnitude > radius + box.healthComponent.body.radius
                    || Mathf.Abs(d.y) > radius) continue;

                BladeDancer.Hit(characterBody, box, coefficient, proc, DamageSource.Secondary);
                touched.Add(box.healthComponent);
                if (!goal && touched.Count >= 6)
                {
                    goal = true;
                    SynthGoals.Done(characterBody, SynthGoals.Kaefig);
                }
                CharacterBody body = box.healthComponent.body;
                // Knockback applies only on the burst and skips champions: 14 units of velocity
                // away from the caster plus 5 upward.
                if (push && body && body.characterMotor && !body.isChampion)
                    body.characterMotor.velocity += (body.corePosition - characterBody.corePosition).normalized * 14f +
                        Vector3.up * 5f;
            }
        }

        public override void OnExit()
        {
            arsenal.Dancing = false;
            base.OnExit();
        }
    }
    /// <summary>
    /// Purely cosmetic sword ring that follows the body on its own Time.time clock. It is created
    /// on each instance that runs the state.
    /// </summary>
    public sealed class SynthWhirlVisual : MonoBehaviour
    {
        CharacterBody body;
        float began;
        float duration;
        readonly List<Transform> swords = new List<Transform>();

        public static SynthWhirlVisual Create(CharacterBody body, float duration, int count)
        {
            GameObject go = new GameObject("SynthBladeWhirl");
            SynthWhirlVisual self = go.AddComponent<SynthWhirlVisual>();
            self.body = body; self.began = Time.time; self.duration = duration;

            for (int i = 0; i < count; i++)
            {
                Transform sword = SynthVisuals.Sword(go.transform, "WhirlSword" + i, Vector3.zero,
                    Quaternion.identity, 1.6f);
                Transform tip = new GameObject("Trail").transform;
                tip.SetParent(sword, false); tip.localPosition = Vector3.up * 1.0f;
                TrailRenderer t = tip.gameObject.AddComponent<TrailRenderer>();
                t.time = 0.28f; t.startWidth = 0.32f; t.endWidth = 0f; t.minVertexDistance = 0.05f;
                t.sharedMaterial = SynthAirSlash.Material;
                Gradient g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(new Color(0.98f, 0.85f, 1f), 0f),
                    new GradientColorKey(new Color(0.5f, 0.12f, 1f), 1f) },
                    new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0f, 1f) });
                t.colorGradient = g;
                self.swords.Add(sword);
            }
            return SynthTint.Apply(self);
        }

        void Update()
        {
            SynthTint.Use(body);
            float age = Time.time - began;
            // Lives for duration + 0.35 s, or ends at once if the body is gone.
            if (!body || age > duration + 0.35f) { Destroy(gameObject); return; }
            float collapse = Mathf.Clamp01(age / duration);
            bool burst = age > duration * 0.92f;

            for (int i = 0; i < swords.Count; i++)
            {
                // Swords spin at 11 rad/s and are spaced evenly, so with 4 swords they sit 90
                // degrees apart.
                float angle = age * 11f + i * Mathf.PI * 2f / Mathf.Max(1, swords.Count);
                float size = SynthArsenal.Size(body);
                // From 0.92 of the duration, the radius widens from 2.2 to 6.5 (times size) over
                // 0.43 s. With Duration 1 that runs from 0.92 s to 1.35 s, which matches the
                // destroy time.
                float radius = (burst ? Mathf.Lerp(2.2f, 6.5f, (age - duration * 0.92f) / 0.43f) : 2.2f) * size;
                float bob = 0.25f + 0.35f * Mathf.Sin(age * 6f + i);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 forward = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                Vector3 point = body.corePosition + outward * (burst ? radius - 1.2f : 2.6f * size) +
                    Vector3.up * bob * 0.4f;
                swords[i].position = point;
                // The blade points along the orbit tangent, with its up axis facing outward.
                swords[i].rotation = Quaternion.LookRotation(forward, outward);
                // During the burst, each sword shrinks from scale 1.6 to zero over the same 0.43 s
                // window.
                swords[i].localScale = Vector3.one * 1.6f * (burst ? Mathf.Clamp01(1f - (age - duration * 0.92f) / 0.43f) : 1f);
            }
        }
    }
}
