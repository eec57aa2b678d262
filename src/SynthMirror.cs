/*
 * Implements two Synth casts: a short parry that cancels incoming hits and answers the first one
 * with homing swords, and a volley of swords that fly along the aim, stick in what they hit and
 * explode. MirrorBladeCast opens a window in SynthArsenal.ParryUntil, which the server-side
 * SynthMirrorParry prefix on TakeDamage reads, and Counters tells OnExit whether a counter volley
 * fired. BladeCometCast spawns one SynthComet, which casts each blade's path up front in Create
 * and then drives launch, flight, fuse and blast in Update, raising the Schritt goal on the fifth
 * kill.
 */
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

namespace SynthSurvivor
{
    public sealed class MirrorBladeCast : SynthCast
    {
        /// <summary>
        /// Parry length in seconds; the state also exits after this long.
        /// </summary>
        public const float Window = 0.4f;
        GameObject root;
        readonly List<Transform> shield = new List<Transform>();

        public override void OnEnter()
        {
            // ParryUntil opens the window SynthMirrorParry checks, and clearing Counters lets that
            // patch launch one counter volley during this cast.
            base.OnEnter(); control.Animate("Mirror", .55f); arsenal.ParryUntil = Time.time + Window;
            arsenal.Counters = 0;
            // MirrorUntil outlasts the parry by 0.1 s.
            arsenal.MirrorUntil = Time.time + Window + .1f;
            root = new GameObject("SynthMirrorShield");
            // Two shield swords start at arsenal slots 0 and 4 and are parented to root, so
            // destroying root in OnExit removes both.
            foreach (int slot in new int[] { 0, 4 })
                shield.Add(SynthFx.TrailSword(root.transform, "ShieldSword" + slot,
                    SynthVisuals.SlotPosition(characterBody, slot, characterBody.corePosition), 1.5f, .08f));
            Gesture("PalmBlastPrep", "FireGauntlet.playbackRate", .25f);
            Util.PlaySound("Play_merc_R_end", gameObject);
        }

        public override void Update()
        {
            base.Update();
            if (!root) return;
            Ray aim = Plugin.Aim(characterBody);
            // The aim is flattened onto the horizontal plane, so the shield faces forward without
            // tilting with camera pitch.
            Quaternion look = Quaternion.LookRotation(Vector3.ProjectOnPlane(aim.direction, Vector3.up).normalized);
            for (int i = 0; i < shield.Count; i++)
            {
                float side = i == 0 ? -1f : 1f;
                Vector3 target = characterBody.corePosition + look * new Vector3(0, .15f, 1.05f);
                // 1 - exp(-24 dt) keeps the follow frame-rate independent: at 60 fps it closes
                // about a third of the remaining gap each frame.
                shield[i].position = Vector3.Lerp(shield[i].position, target, 1f - Mathf.Exp(-24f * Time.deltaTime));
                // Both swords share one target point and differ only in roll, -40 and +40 degrees,
                // crossing in front of the body.
                shield[i].rotation = look * Quaternion.Euler(0, 0, side * 40f) * Quaternion.Euler(-12f, 0, 0);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state.
            if (isAuthority && fixedAge >= Window) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Counters is still 0 when no parried hit launched a counter, so a whiffed parry
            // releases its own line attack out to 7 times Size along the aim, plus an air slash
            // 3.5 units ahead.
            if (arsenal.Counters == 0)
            {
                Ray aim = Plugin.Aim(characterBody);
                HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
                float size = SynthArsenal.Size(characterBody);
                SynthFx.Line(characterBody, characterBody.corePosition, characterBody.corePosition + aim.direction * 7f * size,
                    1.4f * size, 2f, .8f, hit);
                SynthAirSlash.Create(characterBody.corePosition + aim.direction * 3.5f, 5f);
            }
            if (root) Object.Destroy(root);
            // Cleared here because the state can be interrupted before Window elapses; otherwise
            // hits would keep being parried until the original deadline.
            arsenal.ParryUntil = 0f;
            Gesture("PalmBlastFinish", "FireGauntlet.playbackRate", .3f);
            base.OnExit();
        }

        /// <summary>
        /// Only PrioritySkill or higher can interrupt the parry.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    public static class SynthMirrorParry
    {
        /// <summary>
        /// Applies to any body with a SynthArsenal whose ParryUntil lies ahead, rejecting every hit
        /// in the window, including attackerless and self-inflicted ones.
        /// </summary>
        static bool Prefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (!NetworkServer.active || __instance == null || damageInfo == null || damageInfo.rejected) return true;
            CharacterBody body = __instance.body;
            SynthArsenal arsenal = body && body.gameObject ? body.GetComponent<SynthArsenal>() : null;
            if (!arsenal || Time.time >= arsenal.ParryUntil) return true;
            damageInfo.rejected = true;
            CharacterBody enemy = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Only the first parried hit from another body launches counters; setting Counters to
            // 5 blocks further volleys in the same cast and suppresses the whiff attack in OnExit.
            if (enemy && enemy != body && arsenal.Counters == 0)
            {
                arsenal.Counters = 5;
                for (int slot = 0; slot < 5; slot++) SynthCounterSword.Create(body, enemy, slot);
                Util.PlaySound("Play_merc_R_end", body.gameObject);
            }
            SynthVisuals.Impact(damageInfo.position.sqrMagnitude > 0 ? damageInfo.position : body.corePosition);
            return true;
        }
    }

    /// <summary>
    /// A single homing sword that flies from an arsenal slot to its target and hits it once.
    /// </summary>
    public sealed class SynthCounterSword : MonoBehaviour
    {
        CharacterBody owner, target;
        Transform blade;
        bool hit;
        float began;

        public static void Create(CharacterBody owner, CharacterBody target, int slot)
        {
            GameObject root = new GameObject("SynthCounterSword");
            SynthCounterSword sword = root.AddComponent<SynthCounterSword>();
            sword.owner = owner;
            sword.target = target;
            sword.began = Time.time;
            root.transform.position = SynthVisuals.SlotPosition(owner, slot, owner.corePosition) + Vector3.up * .3f;
            sword.blade = SynthFx.TrailSword(root.transform, "Counter", root.transform.position, 1.2f, .22f);
            SynthTint.Apply(root);
        }

        void Update()
        {
            SynthTint.Use(owner);
            // Removes itself when the owner or target is gone, the target dies, or 2 s pass
            // without contact.
            if (!owner || !target || !target.healthComponent || !target.healthComponent.alive || Time.time - began > 2f)
            {
                Destroy(gameObject); return;
            }
            // The distance is taken before the move, so contact can register a frame after the
            // blade closes within 0.8 units; at 70 units per second a target 14 units away is
            // reached in 0.2 s.
            Vector3 delta = target.corePosition - blade.position;
            blade.position = Vector3.MoveTowards(blade.position, target.corePosition, 70f * Time.deltaTime);
            SynthFx.Point(blade, delta);
            if (!hit && delta.magnitude < .8f)
            {
                // hit latches so the blade cannot deal damage again during the 0.05 s before it is
                // destroyed.
                hit = true;
                SynthAirSlash.Create(target.corePosition, 2.5f);
                // Damage is dealt only on the server; the slash effect plays everywhere.
                if (NetworkServer.active && target.mainHurtBox)
                    BladeDancer.Hit(owner, target.mainHurtBox, 2f, 1f, DamageSource.Secondary);
                Destroy(gameObject, .05f);
            }
        }
    }

    public sealed class BladeCometCast : SynthCast
    {
        bool thrown;
        public override void OnEnter()
        {
            base.OnEnter(); control.Animate("Comet", .55f);
            Gesture("Cast1Right", "FireGauntlet.playbackRate", .3f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Throws once, 0.12 s into the cast; the state ends at 0.35 s.
            if (!thrown && fixedAge >= .12f)
            {
                thrown = true;
                SynthComet.Create(characterBody);
                Gesture("SpiritPunchFinisher", "FireGauntlet.playbackRate", .4f);
            }
            if (isAuthority && fixedAge >= .35f) outer.SetNextStateToMain();
        }
    }

    public sealed class SynthComet : MonoBehaviour
    {
        /// <summary>
        /// Step is the launch stagger between blades, Speed their flight speed, Range the cast
        /// length, Fuse the delay from impact to blast, and BaseBlast the blast radius before Size
        /// scaling.
        /// </summary>
        public const float Step = .07f, Speed = 95f, Range = 70f, Fuse = .45f, BaseBlast = 3.5f, Coefficient = 2.2f, Contact = 1f;
        int kills;
        float Blast { get { return BaseBlast * size; } }

        /// <summary>
        /// Per-blade plan computed in Create; Stuck marks arrival and Exploded a finished blade.
        /// </summary>
        sealed class Blade
        {
            public Transform Sword;
            public Vector3 From, To, Dir;
            public float Launch, Arrive;
            public HurtBox Hurt;
            /// <summary>
            /// Hit point in the target's local space, so a stuck blade rides along as the target
            /// moves.
            /// </summary>
            public Vector3 Local;
            public bool Stuck, Exploded;
        }

        CharacterBody owner;
        float began, size = 1f;
        readonly List<Blade> blades = new List<Blade>();

        public static void Create(CharacterBody owner)
        {
            GameObject root = new GameObject("SynthBladeCharge");
            SynthComet volley = root.AddComponent<SynthComet>();
            volley.owner = owner;
            volley.size = SynthArsenal.Size(owner);
            volley.began = Time.time;
            SynthArsenal arsenal = owner.GetComponent<SynthArsenal>();
            int swords = BladeDomain.Swords(arsenal);
            Ray aim = Plugin.Aim(owner);
            Vector3 across = Vector3.Cross(Vector3.up, aim.direction).normalized;
            // When the aim is vertical the cross product vanishes, so the owner's right axis is
            // used instead.
            if (across.sqrMagnitude < .01f) across = owner.transform.right;
            Vector3 up = Vector3.Cross(aim.direction, across).normalized;
            for (int i = 0; i < swords; i++)
            {
                Blade blade = new Blade();
                blade.From = SynthVisuals.SlotPosition(owner, i, owner.corePosition + Vector3.up);
                // Spreads blades symmetrically around the aim: with 5 swords side runs from -2 to
                // 2, bending each direction by 0.035 per step, while even and odd blades alternate
                // 0.015 up and down.
                float side = i - (swords - 1) * .5f;
                Vector3 direction = (aim.direction + across * side * .035f
                    + up * (i % 2 == 0 ? .015f : -.015f)).normalized;
                Vector3 from = aim.origin;
                Vector3 to = from + direction * Range;
                HurtBox target = null;
                float best = Range;
                // The nearest hit wins: an enemy hurtbox or solid world geometry. Own or same-team
                // hurtboxes and zero-distance hits are skipped, and with no hit the blade flies
                // out to full Range.
                foreach (RaycastHit hit in Physics.SphereCastAll(from, .45f, direction, Range,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    if (hit.distance >= best || hit.distance <= 0f) continue;
                    HurtBox box = hit.collider.GetComponent<HurtBox>();
                    if (box)
                    {
                        if (!box.healthComponent || box.healthComponent == owner.healthComponent
                            || box.teamIndex == owner.teamComponent.teamIndex) continue;
                        best = hit.distance; to = hit.point; target = box;
                    }
                    else if (((1 << hit.collider.gameObject.layer) & LayerIndex.world.mask.value) != 0 && !hit.collider.isTrigger)
                    {
                        best = hit.distance; to = hit.point; target = null;
                    }
                }
                blade.To = to;
                blade.Dir = (to - blade.From).normalized;
                blade.Hurt = target;
                if (target) blade.Local = target.transform.InverseTransformPoint(to);
                // Blades launch Step apart and fly from their slot, not from the aim origin, at
                // Speed, so a 47.5 unit path takes 0.5 s.
                blade.Launch = i * Step; blade.Arrive = blade.Launch + Vector3.Distance(blade.From, to) / Speed;
                blade.Sword = SynthFx.TrailSword(root.transform, "ChargeSword" + i, blade.From, 1.5f, .16f);
                // Hidden until its launch time comes up in Update.
                blade.Sword.gameObject.SetActive(false);
                volley.blades.Add(blade);
            }
            // Hides the arsenal's swords while the volley is out; with 5 swords this is 0.28 +
            // 7/9.5 + 0.45 + 0.3, about 1.77 s.
            if (arsenal) arsenal.HideUntil = Time.time + (swords - 1) * Step + 7f / 9.5f + Fuse + .3f;
            SynthTint.Apply(root);
        }

        Vector3 Where(Blade blade)
        {
            // Follows the stuck target while it exists; otherwise uses the fixed end point.
            return blade.Hurt && blade.Hurt.transform ? blade.Hurt.transform.TransformPoint(blade.Local) : blade.To;
        }

        void Update()
        {
            SynthTint.Use(owner);
            // done stays true only when every blade has exploded.
            float age = Time.time - began; bool done = true;
            foreach (Blade blade in blades)
            {
                if (blade.Exploded) continue;
                done = false;
                if (age < blade.Launch) continue;
                blade.Sword.gameObject.SetActive(true);
                if (!blade.Stuck)
                {
                    // Max keeps the division defined when a blade's flight time is zero.
                    float t = Mathf.Clamp01((age - blade.Launch) / Mathf.Max(.01f, blade.Arrive - blade.Launch));
                    blade.Sword.position = Vector3.Lerp(blade.From, Where(blade), t);
                    SynthFx.Point(blade.Sword, blade.Dir);
                    if (t >= 1f)
                    {
                        blade.Stuck = true;
                        SynthVisuals.Impact(Where(blade));
                        Util.PlaySound("Play_merc_sword_impact", gameObject);
                        // Contact damage lands on arrival, before the blast.
                        if (blade.Hurt) BladeDancer.Hit(owner, blade.Hurt, Contact, .5f, DamageSource.Secondary);
                    }
                    continue;
                }
                Vector3 point = Where(blade);
                // If the target died, the blade freezes at its last point and stops following it.
                if (blade.Hurt && (!blade.Hurt.healthComponent || !blade.Hurt.healthComponent.alive))
                {
                    blade.Hurt = null; blade.To = point;
                }
                blade.Sword.position = point - blade.Dir * .35f;
                SynthFx.Point(blade.Sword, blade.Dir);
                // Scale pulses between 1.125 and 1.875 while the fuse burns.
                float pulse = 1f + .25f * Mathf.Sin((age - blade.Arrive) * 40f);
                blade.Sword.localScale = Vector3.one * 1.5f * pulse;
                if (age >= blade.Arrive + Fuse)
                {
                    blade.Exploded = true;
                    SynthAirSlash.Create(point, 2.2f * size);
                    SynthMagicFx.Flames(transform, point, .9f, 25f, .6f).Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    // kills is shared by every blade in this volley, so the goal fires once, on
                    // the fifth kill across all of the volley's blasts.
                    SynthFx.Area(owner, point, Blast, Coefficient, .8f, DamageSource.Secondary, x =>
                    {
                        if (x.healthComponent && !x.healthComponent.alive && ++kills == 5)
                            SynthGoals.Done(owner, SynthGoals.Schritt);
                    });
                    Util.PlaySound("Play_mage_m1_impact", gameObject);
                    blade.Sword.gameObject.SetActive(false);
                }
            }
            // The root is destroyed 0.6 s after the last blast.
            if (done) Destroy(gameObject, .6f);
        }
    }
}
