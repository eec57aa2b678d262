/*
 * The thrown swap sword. Each body has at most one live sword, kept in a static dictionary. Throw
 * replaces any old sword and raycasts along the aim for the nearest enemy hurtbox or solid surface
 * within 40 units. It records the landing point and the flight time at 70 units per second. Each
 * frame, Update moves the blade, keeps the landing point on a moving target and snaps it to the
 * ground below. On a fresh utility press it interrupts the Body state machine into
 * BladeSwapArrive. The sword expires Window seconds after landing. OnDestroy removes the
 * dictionary entry and resets the arsenal's SwapSlot, and the skill def stays unready while an
 * unused sword exists.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using R2API;
using Object = UnityEngine.Object;

namespace SynthSurvivor
{
    /// The thrown sword. It flies in a straight line until it hits something, landing there.
    /// Until it expires, pressing the utility key sends the body to it.
    public sealed class SynthSwapSword : MonoBehaviour
    {
        public const float Range = 40f;
        public const float Speed = 70f;
        public const float Window = 4f;

        public static SynthSwapSword Of(CharacterBody b)
        {
            SynthSwapSword s;
            // The Unity null check on s hides swords that are destroyed but still in the
            // dictionary.
            return b && live.TryGetValue(b, out s) && s ? s : null;
        }
        public static bool Active(CharacterBody b)
        {
            SynthSwapSword s = Of(b);
            // A consumed sword no longer counts, so the skill is ready again at once.
            return s && !s.used;
        }

        static readonly Dictionary<CharacterBody, SynthSwapSword> live = new Dictionary<CharacterBody, SynthSwapSword>();

        CharacterBody owner;
        Transform blade;
        Vector3 from;
        Vector3 dir;
        float began;
        float travel;
        public Vector3 LandPoint;
        HurtBox hurt;
        Vector3 local;
        bool used;

        public static void Throw(CharacterBody owner)
        {
            SynthSwapSword old = Of(owner);
            if (old) Destroy(old.gameObject);
            GameObject go = new GameObject("SynthSwapSword");
            SynthSwapSword s = go.AddComponent<SynthSwapSword>();
            s.owner = owner;
            s.began = Time.time;
            live[owner] = s;
            Ray ray = Plugin.Aim(owner);
            // The blade flies from just above the body's core, not from the aim origin.
            s.from = owner.corePosition + Vector3.up * 0.3f;
            s.dir = ray.direction;
            // Fly in a straight line until something gets in its way, then land there.
            float nearest = SynthSwapSword.Range;
            Vector3 to = ray.origin + ray.direction * SynthSwapSword.Range;
            // RaycastAll returns hits in no order, so the loop keeps the nearest valid hit by
            // shrinking nearest. Triggers are included so hurtboxes are found.
            RaycastHit[] hits = Physics.RaycastAll(ray.origin, ray.direction, SynthSwapSword.Range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                // Hits farther than the best so far, and the thrower's own colliders, are skipped.
                if (h.distance >= nearest || h.collider.transform.IsChildOf(owner.transform)) continue;
                HurtBox hb = h.collider.GetComponent<HurtBox>();
                if (hb)
                {
                    // Hurtboxes with no health, the owner's own and those on the owner's team do
                    // not stop the sword.
                    if (!hb.healthComponent || hb.healthComponent == owner.healthComponent || hb.teamIndex == owner.teamComponent.teamIndex) continue;
                    nearest = h.distance; to = h.point; s.hurt = hb;
                }
                else if (!h.collider.isTrigger)
                {
                    // Triggers that are not hurtboxes are passed through; only solid colliders
                    // stop it.
                    nearest = h.distance; to = h.point; s.hurt = null;
                }
            }
            // Stored in the hurtbox's local space, so the tip follows the target as it moves.
            if (s.hurt) s.local = s.hurt.transform.InverseTransformPoint(to);
            // The landing point sits 0.6 units back along the ray; a hit at 20 units gives 19.4.
            s.LandPoint = to - ray.direction * 0.6f;
            // Flight time is distance over Speed; 35 units takes 0.5 seconds.
            s.travel = Vector3.Distance(s.from, to) / SynthSwapSword.Speed;
            s.blade = SynthFx.TrailSword(go.transform, "SwapSword", s.from, 1.5f, 0.2f);
            SynthArsenal a = owner.GetComponent<SynthArsenal>();
            if (a) a.SwapSlot = 2;
            SynthTint.Apply(go);
        }

        /// <summary>
        /// Follows the struck hurtbox while it exists, otherwise sits 0.6 units ahead of LandPoint.
        /// </summary>
        Vector3 Tip { get { return hurt && hurt.transform ? hurt.transform.TransformPoint(local) : LandPoint + dir * 0.6f; } }

        /// <summary>
        /// The short delay lets the arrival read LandPoint before the object goes.
        /// </summary>
        public void Consume() { used = true; Destroy(gameObject, 0.05f); }

        void Update()
        {
            SynthTint.Use(owner);
            // A sword whose owner is gone goes too.
            if (!owner) Destroy(gameObject);
            // Destroy only takes effect at the end of the frame, so the return is still needed.
            if (!owner || used) return;
            float t = Time.time - began;
            Vector3 tip = Tip;
            LandPoint = tip - dir * 0.6f;
            // The probe starts 1.5 units up and reaches 2.5 down, so ground up to one unit below
            // is found; with none, LandPoint stays in the air.
            Vector3 lift = LandPoint + Vector3.up * 1.5f;
            RaycastHit g;
            if (Physics.Raycast(lift, Vector3.down, out g, 2.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                LandPoint = g.point + Vector3.up * 0.1f;
            if (t < travel)
            {
                // During flight the blade moves linearly from the start toward the current tip.
                blade.position = Vector3.Lerp(from, tip, t / travel);
                SynthFx.Point(blade, dir);
            }
            else
            {
                blade.position = tip - dir * 0.4f;
                SynthFx.Point(blade, dir);
                // After landing, the blade pulses by ±12%.
                blade.localScale = Vector3.one * 1.5f * (1f + 0.12f * Mathf.Sin(t * 14f));
            }
            // Presses in the first 0.15 seconds are ignored, and only the body's authority
            // triggers the swap.
            if (t > 0.15f && owner.inputBank && owner.inputBank.skill3.justPressed && Util.HasEffectiveAuthority(owner.gameObject))
            {
                EntityStateMachine m = EntityStateMachine.FindByCustomName(owner.gameObject, "Body");
                if (m)
                {
                    // Death priority forces the arrival over whatever state is running; the return
                    // skips this frame's expiry check.
                    m.SetInterruptState(new BladeSwapArrive(), InterruptPriority.Death);
                    return;
                }
            }
            // Expiry counts from landing; with a 0.5-second flight the sword goes at 4.5 seconds.
            if (t > SynthSwapSword.Window + travel) { used = true; Destroy(gameObject); }
        }

        void OnDestroy()
        {
            SynthSwapSword s;
            // Removes the entry only if it still points here, because a newer throw may have
            // replaced it; a gone owner's entry is removed too.
            if ((object)owner != null && live.TryGetValue(owner, out s) && s == this) live.Remove(owner);
            if (owner)
            {
                SynthArsenal a = owner.GetComponent<SynthArsenal>();
                // A newer sword keeps the slot it set.
                if (a && a.SwapSlot == 2 && !Of(owner)) a.SwapSlot = -1;
            }
        }
    }

    /// <summary>
    /// A skill def for the swap throw: it stays unavailable while an unused sword is out, even when
    /// the base checks pass.
    /// </summary>
    public sealed class SynthSwapSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill skill)
        {
            return base.IsReady(skill) && !SynthSwapSword.Active(skill.characterBody);
        }
    }
}
