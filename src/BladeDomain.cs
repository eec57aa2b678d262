/*
 * Runs a timed area skill that roots the caster and repeatedly slashes every enemy inside a
 * cylinder around the spot where it started. OnEnter fixes the centre, sets the arsenal's Domain
 * flag and start time, and adds the motor to the shared Rooted set. OnExit clears the flag and
 * removes that set entry. FixedUpdate fires Slash on a schedule taken from the state's age, and
 * only the authority ends the state. Slash shows effects on every client but deals damage only on
 * the server, scaled by the sword count.
 */
using System;
using System.Collections.Generic;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public sealed class BladeDomain : SynthCast
    {
        public const float BaseRadius = 14f, Duration = 2.6f, Opening = .35f, Interval = .08f;
        public const float Coefficient = 1f, Proc = .20f;
        /// <summary>
        /// Shared by every active domain; an entry lives from OnEnter to OnExit.
        /// </summary>
        public static readonly HashSet<CharacterMotor> Rooted = new HashSet<CharacterMotor>();
        private int ticks; private Vector3 centre;
        private float Radius { get { return BaseRadius * SynthArsenal.Size(characterBody); } }
        public static int Swords(SynthArsenal a) { return a && a.Surfing ? 4 : 5; }
        public override void OnEnter()
        {
            // The centre is captured once, so the area stays where the cast began even if the body
            // moves.
            base.OnEnter(); centre = characterBody.footPosition; arsenal.Domain = true;
            if (characterMotor) Rooted.Add(characterMotor);
            arsenal.DomainStart = Time.time;
            control.Animate("Domain", Duration);
            SynthDomainVisual.Create(characterBody, centre, Duration, Swords(arsenal));
            Util.PlaySound("Play_merc_R_end", gameObject);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The loop catches up on every tick that fell due since the last frame. Ticks fall at
            // .35 + .08k seconds while that stays at or under 2.5, so k runs from 0 to 26. That
            // gives 27 slashes, the last at 2.43 s, before Duration ends the state at 2.6 s.
            while (fixedAge >= Opening + ticks*Interval && Opening + ticks*Interval <= 2.5f) { Slash(); ticks++; }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        private void Slash()
        {
            var victims = new HashSet<HealthComponent>();
            // Damage share per tick: five swords give 1.0 and four (while surfing) give 0.8 of
            // Coefficient.
            float tickShare = Swords(arsenal) / 5f;
            foreach (var h in HurtBox.readOnlyBullseyesList)
            {
                if (!h || !h.healthComponent || !h.healthComponent.alive || h.teamIndex == teamComponent.teamIndex) continue;
                var target = h.transform.position; Vector3 flat = target-centre; flat.y=0f;
                // Uses a horizontal radius plus a vertical limit of the same size, so the area is
                // a cylinder, not a sphere. The victim set gives each health component in range at
                // most one hit per tick.
                if (flat.magnitude > Radius || Mathf.Abs(target.y-centre.y) > Radius || !victims.Add(h.healthComponent)) continue;
                // Effect size follows the victim's body radius. A radius of 1, or no body, gives
                // 2.4, and the result is clamped to 1.6–6.
                SynthAirSlash.Create(target, Mathf.Clamp((h.healthComponent.body ? h.healthComponent.body.radius : 1f)*2.4f,1.6f,6f));
                if (NetworkServer.active) BladeDancer.Hit(characterBody, h, Coefficient*tickShare, Proc, DamageSource.Special);
            }
            // Four decorative slashes appear at random spots within 95% of the radius, 0.3–3.2
            // above the centre, whether or not anything was hit.
            for (int i=0; i<4; i++) { var o=UnityEngine.Random.insideUnitCircle*Radius*.95f; SynthAirSlash.Create(centre+new Vector3(o.x,UnityEngine.Random.Range(.3f,3.2f),o.y),UnityEngine.Random.Range(2.2f,5.5f)); }
            if (victims.Count > 0) Util.PlaySound("Play_merc_sword_impact", gameObject);
        }
        public override void OnExit() { arsenal.Domain = false; if (characterMotor) Rooted.Remove(characterMotor); base.OnExit(); }
        /// <summary>
        /// Only a death-priority interrupt can cut the domain short.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Death; }
    }
}
