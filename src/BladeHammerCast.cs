/*
 * BladeHammerCast starts the "Hammer" animation, spawns a SynthHammer and returns to main after
 * 0.45 s on the authority. SynthHammer builds one Blade record per sword: a ground spot on a line
 * ahead along the flattened aim, a pivot behind it, and a trail sword starting at the owner's
 * slot. Each Update runs every blade through a staggered timeline of wait, lift, hang, slam,
 * strike and fade, keyed by its index. Strike fires once per blade and damages around its ground
 * spot. The object destroys itself once every blade has faded out.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace SynthSurvivor
{
    // The blades rise behind the back one after another and slam the ground ahead; every
    // slam hits an area.
    public sealed class BladeHammerCast : SynthCast
    {
        public override void OnEnter()
        {
            base.OnEnter();
            control.Animate("Hammer", 1.1f);
            SynthHammer.Create(characterBody);
            Gesture("Cast1Right", "FireGauntlet.playbackRate", 0.3f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.45f)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // Every floating blade rises, then they all slam the ground ahead one after another;
    // each slam damages the area where it lands.
    public sealed class SynthHammer : MonoBehaviour
    {
        /// <summary>
        /// Blade i starts i*0.17 s after creation and strikes at i*0.17 + 0.42 s: blade 0 at 0.42
        /// s, blade 1 at 0.59 s.
        /// </summary>
        public const float Step = 0.17f;    // gap between the blades
        public const float Lift = 0.24f;    // rising
        public const float Hang = 0.07f;    // held up at the top
        public const float Slam = 0.11f;    // the swing itself
        /// <summary>
        /// Time a blade lingers after its strike before the 0.15 s shrink.
        /// </summary>
        public const float Stay = 0.28f;
        public const float BaseRadius = 3f;
        public const float Coefficient = 2f;

        private CharacterBody owner;
        private float began;
        private bool goal;

        private sealed class Blade
        {
            public Transform Sword;
            public Vector3 From;
            public Vector3 Ground;
            /// <summary>
            /// Placed so that at the slam angle the blade's centre lies 0.5 Reach short of its
            /// ground spot along the slam line.
            /// </summary>
            public Vector3 Pivot; // the blade turns about this point
            public Vector3 Forward;
            public bool Struck;
        }
        private readonly List<Blade> blades = new List<Blade>();

        private const float Back = 140f;   // raised angle, measured from the forward horizontal
        private const float Hit = -48f;    // its slam angle
        private float size = 1f;
        private readonly HashSet<HealthComponent> hitAll = new HashSet<HealthComponent>();
        public const float Scale = 2.3f;
        private float Reach { get { return 2.9f * size; } }

        public static void Create(CharacterBody owner)
        {
            GameObject go = new GameObject("SynthBladeHammer");
            SynthHammer h = go.AddComponent<SynthHammer>();
            h.owner = owner;
            h.began = Time.time;
            h.size = SynthArsenal.Size(owner);
            SynthArsenal arsenal = owner.GetComponent<SynthArsenal>();
            int count = BladeDomain.Swords(arsenal);
            Ray a = Plugin.Aim(owner);
            Vector3 fwd = Vector3.ProjectOnPlane(a.direction, Vector3.up);
            // When aiming almost straight up or down, the flattened aim is near zero, so the
            // body's forward is used.
            if (fwd.sqrMagnitude < 0.01f)
            {
                fwd = owner.transform.forward;
            }
            fwd.Normalize();
            // Cross(up, forward) is the rightward horizontal, so side -1 is to the left.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            for (int i = 0; i < count; i++)
            {
                Blade b = new Blade();
                // Spots ahead in a line, alternating sides.
                float side = i % 2 == 0 ? -1f : 1f;
                b.Forward = fwd;
                // With size 1, blade 0 lands 3.6 units ahead and 0.8 to the left, blade 1 4.8
                // ahead and 0.8 to the right. Size scales the forward distance but not the 0.8
                // sideways offset.
                b.Ground = SynthMagicFx.Ground(owner.footPosition + fwd * (3.6f + i * 1.2f) * h.size + right * side * 0.8f);
                Vector3 hit = Dir(fwd, Hit);
                b.Pivot = b.Ground - hit * h.Reach * 1.05f;
                b.From = SynthVisuals.SlotPosition(owner, i, owner.corePosition + Vector3.up);
                b.Sword = SynthFx.TrailSword(go.transform, "HammerSword" + i, b.From, Scale * h.size, 0.2f);
                h.blades.Add(b);
            }
            if (arsenal)
            {
                // Equals the last blade's full fade time, (count-1)*0.17 + 0.85 s; with 4 blades,
                // 1.36 s.
                arsenal.HideUntil = Time.time + (count - 1) * Step + Lift + Hang + Slam + Stay + 0.15f;
            }
            SynthTint.Apply(go);
        }

        /// <summary>
        /// Unit vector in the vertical plane of a flat unit f: 140° points back and up, -48°
        /// forward and down.
        /// </summary>
        private static Vector3 Dir(Vector3 f, float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            return f * Mathf.Cos(r) + Vector3.up * Mathf.Sin(r);
        }

        // Turns the blade about its pivot in the vertical plane of its forward direction.
        private void Place(Blade b, float deg, float scale)
        {
            Vector3 d = Dir(b.Forward, deg);
            b.Sword.position = b.Pivot + d * Reach * 0.55f;
            SynthFx.Point(b.Sword, d);
            b.Sword.localScale = Vector3.one * Scale * size * scale;
        }

        private void Update()
        {
            SynthTint.Use(owner);
            float age = Time.time - began;
            bool all = true;
            for (int i = 0; i < blades.Count; i++)
            {
                Blade b = blades[i];
                // Per-blade local time; negative means the blade has not started.
                float t = age - i * Step;
                if (t < 0f)
                {
                    // Waiting blades hold their start slot and keep the object alive.
                    b.Sword.position = b.From;
                    all = false;
                }
                else if (t < Lift)
                {
                    float e = SynthAnimations.Ease(t / Lift);
                    Vector3 back = Dir(b.Forward, Back);
                    Vector3 end = b.Pivot + back * Reach * 0.55f;
                    b.Sword.position = Vector3.Lerp(b.From, end, e);
                    // Turns from pointing up to pointing back while growing from half to full
                    // scale.
                    SynthFx.Point(b.Sword, Vector3.Slerp(Vector3.up, back, e));
                    b.Sword.localScale = Vector3.one * Scale * size * Mathf.Lerp(0.5f, 1f, e);
                    all = false;
                }
                else if (t < Lift + Hang)
                {
                    float pulse = (t - Lift) / Hang;
                    // A 6° wobble that peaks halfway through the hang.
                    Place(b, Back + 6f * Mathf.Sin(pulse * Mathf.PI), 1f);
                    all = false;
                }
                else if (t < Lift + Hang + Slam)
                {
                    float k = (t - Lift - Hang) / Slam;
                    // The cube keeps the blade near the raised angle early, so most of the swing
                    // happens in the last part.
                    k = k * k * k; // winds up, then drops
                    Place(b, Mathf.Lerp(Back, Hit, k), 1f);
                    all = false;
                }
                else
                {
                    // The Struck flag limits each blade to one Strike.
                    if (!b.Struck)
                    {
                        b.Struck = true;
                        Strike(b);
                    }
                    float u = t - Lift - Hang - Slam;
                    // A 3° rebound over the first 0.1 s after impact.
                    float bounce = Mathf.Sin(Mathf.Clamp01(u / 0.1f) * Mathf.PI) * 3f;
                    // 0 until Stay has passed, then 1 after another 0.15 s; the blade shrinks to
                    // zero scale and stops blocking destruction.
                    float left = Mathf.Clamp01((u - Stay) / 0.15f);
                    Place(b, Hit + bounce, 1f - left);
                    if (left < 1f)
                    {
                        all = false;
                    }
                }
            }
            if (all)
            {
                // With no blades, `all` stays true and the object is removed on its first Update.
                Destroy(gameObject);
            }
        }

        private void Strike(Blade b)
        {
            Vector3 c = b.Ground;
            SynthVisuals.Impact(c);
            SynthAirSlash.Create(c + Vector3.up * 0.4f, 2.8f * size);
            // Emission is stopped at once; particles already alive play out.
            SynthMagicFx.Flames(transform, c, 1f, 28f, 0.55f).Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Util.PlaySound("Play_merc_sword_impact", gameObject);
            Util.PlaySound("Play_loader_R_shock", gameObject);
            try
            {
                // Any exception from the shake emitter is swallowed so the damage below still
                // runs.
                ShakeEmitter.CreateSimpleShakeEmitter(c, new Wave { amplitude = 0.5f, frequency = 30f }, 0.18f, 14f, true);
            }
            catch { }
            // The damage radius is 3 units times size, and every blade deals its own hit.
            SynthFx.Area(owner, c, BaseRadius * size, Coefficient, 0.8f, DamageSource.Secondary);
        }
    }
}
