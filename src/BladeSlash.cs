using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    // Blade slash: a wide cutting arc in the aim direction. Left and right swings alternate;
    // every third swing in a chain is a heavy cut (2.6x, 1.15x reach).
    public sealed class BladeSlash : SynthCast
    {
        public const float BaseDuration = 0.46f;
        public const float Coefficient = 1.7f;
        public const float HeavyCoefficient = 2.6f;
        public const float Range = 5.5f;
        public const float HalfAngle = 80f;  // full 160 degree cut
        public const float HitAt = 0.42f;
        public const float ComboReset = 1.1f;

        private float duration;
        private bool struck;
        private int step;     // 0-2 in the current chain (third is the heavy cut)
        private int dir;      // this swing's cut direction: -1 = right, +1 = left

        public override void OnEnter()
        {
            base.OnEnter();
            // A chain that has run out starts over.
            bool fresh = Time.time - arsenal.LastSlash > ComboReset;
            if (fresh)
            {
                arsenal.SlashStep = 0;
                // The direction is negated below, so -1 here makes the first swing +1.
                arsenal.SlashDir = -1; // so the first swing cuts left
            }
            step = arsenal.SlashStep;
            // Steps cycle 0, 1, 2; step 2 is the heavy cut.
            arsenal.SlashStep = (step + 1) % 3;
            arsenal.LastSlash = Time.time;
            // The direction flips every swing and is stored back for the next one.
            dir = -arsenal.SlashDir;
            // At attack speed 2 the swing takes 0.23 s. The 0.1 floor caps it at 4.6 s.
            duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
            arsenal.SlashDir = dir;
            arsenal.SlashStart = Time.time;
            arsenal.SlashDuration = duration;
            arsenal.SlashHeavy = step == 2;
            control.Animate(dir > 0 ? "SlashL" : "SlashR", duration, dir > 0 ? 1 : 0);
            Gesture(dir > 0 ? "Cast1Left" : "Cast1Right", "FireGauntlet.playbackRate", duration);
            Util.PlaySound("Play_merc_sword_swing", gameObject); // the merc's canned slash sound
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The hit lands at 42% of the swing, about 0.19 s at base speed, and only once.
            if (!struck && fixedAge >= duration * HitAt)
            {
                struck = true;
                Strike();
            }
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Strike()
        {
            bool heavy = step == 2;
            float size = SynthArsenal.Size(characterBody);
            // The reach grows with the Size stat and is longer on the heavy cut.
            float range = Range * size * (heavy ? 1.15f : 1f);
            Ray a = Plugin.Aim(characterBody);
            Vector3 flat = Vector3.ProjectOnPlane(a.direction, Vector3.up);
            // Aiming nearly straight up or down leaves almost no horizontal part, so the body's
            // facing is used instead.
            if (flat.sqrMagnitude < 0.01f)
            {
                flat = characterDirection ? characterDirection.forward : transform.forward;
            }
            flat.Normalize();
            Util.PlaySound(heavy ? "Play_merc_sword_impact" : "Play_merc_m1_hard_swing", gameObject);
            bool hit = Cut(characterBody.corePosition, flat, range, size, heavy, 1f, DamageSource.Primary);
            if (arsenal.EchoLive)
            {
                // Echo: 0.75-share cuts fired from the echo spots, toward the target.
                Vector3[] spots = arsenal.EchoSpots.ToArray();
                foreach (Vector3 spot in spots)
                {
                    Vector3 toward = SynthArsenal.Target(characterBody) - spot;
                    Vector3 f = Vector3.ProjectOnPlane(toward, Vector3.up);
                    if (f.sqrMagnitude < 0.01f)
                    {
                        f = flat;
                    }
                    Cut(spot, f.normalized, range, size, heavy, ArcaneEchoCast.SlashShare, DamageSource.Utility);
                }
            }
            // Only a hit by the main cut grants momentum; echo hits do not.
            if (hit)
            {
                SynthMomentum.Grant(characterBody);
            }
        }

        // One directional cut arc; true when it hit anything.
        private bool Cut(Vector3 origin, Vector3 forward, float range, float size, bool heavy, float share, DamageSource source)
        {
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            Vector3 up = Vector3.up;
            // Start above at the upper corner, sweep around to past the lower other side.
            Vector3 center = origin + forward * 1f + Vector3.up * 0.05f;
            Vector3[] arc = new Vector3[16];
            for (int k = 0; k < 16; k++)
            {
                // The points sweep from 160 to -20 degrees. With range 5.5 the arc runs from about
                // 3.2 m to one side and 0.3 m up, to 3.2 m on the other side and 0.3 m down,
                // bulging 2.75 m ahead at its middle.
                float u = k / 15f;
                float a = Mathf.Lerp(160f, -20f, u) * Mathf.Deg2Rad;
                arc[k] = center
                    + side * (dir * Mathf.Cos(a) * range * 0.62f)
                    + up * (Mathf.Sin(a) * range * 0.16f)
                    + forward * (Mathf.Sin(u * Mathf.PI) * range * 0.5f); // bulges toward the target
            }
            // The heavy cut draws a wider arc.
            SynthAirSlash.CreateArc(arc, heavy ? 1.6f : 1.2f);
            // Every instance draws the arc, but only the server deals damage. Elsewhere this
            // returns false.
            if (!NetworkServer.active)
            {
                return false;
            }
            HashSet<HealthComponent> done = new HashSet<HealthComponent>();
            bool any = false;
            foreach (HurtBox hb in HurtBox.readOnlyBullseyesList)
            {
                // The set ensures a body with several bullseye hurtboxes takes at most one hit per
                // cut.
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive || hb.teamIndex == teamComponent.teamIndex
                    || !done.Add(hb.healthComponent))
                {
                    continue;
                }
                Vector3 to = hb.transform.position - origin;
                // The target's radius is added so large bodies are hit at their edge.
                float reach = range + (hb.healthComponent.body ? hb.healthComponent.body.radius : 0f);
                Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
                // Targets more than 3.5 m per size step above or below the origin are skipped.
                if (to.magnitude > reach || Mathf.Abs(to.y) > 3.5f * size)
                {
                    continue;
                }
                // Angle check only where the target is clearly off to the side, so bodies right
                // at the origin are always hit.
                if (Vector3.Angle(forward, flat) > HalfAngle && flat.magnitude > 1.5f)
                {
                    continue;
                }
                BladeDancer.Hit(characterBody, hb, (heavy ? HeavyCoefficient : Coefficient) * share, 1f, source);
                SynthVisuals.Impact(hb.transform.position);
                any = true;
            }
            return any;
        }
    }
}
