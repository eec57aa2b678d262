/*
 * Hunter sword that flies near the aimed target, hovers, and keeps slashing the nearest enemy in
 * curved passes, then returns to the owner. State 0 travels to the goal, 1 hovers and searches
 * every 0.15 s, 2 runs passes measured from the target's moving core, and 3 returns. Reaching Life
 * forces state 3 from any earlier state. Each pass clears the pass set, so a target can be hit
 * once per pass. Finish frees the slot and sets its ready time to now plus HunterCooldown, which
 * SynthSwordSkillDef reads.
 */
using System.Collections.Generic;
using R2API.Networking;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public sealed class SynthHunterSword : MonoBehaviour
    {
        public const float Life = 6.5f;

        public const float SeekRadius = 18f;

        public const float PassSpeed = 46f;

        public const float Coefficient = 1.3f;

        public const float Proc = 0.6f;

        CharacterBody owner;
        SynthArsenal arsenal;
        int slot;
        float began;
        float stateStart;
        float nextSeek;

        int state;
        Vector3 goal;
        Vector3 passFrom;
        Vector3 passTo;
        Vector3 previous;
        HealthComponent target;
        readonly HashSet<HealthComponent> pass = new HashSet<HealthComponent>();

        Transform blade;
        TrailRenderer trail;

        public static void Launch(CharacterBody body, SynthArsenal arsenal, int slot)
        {
            GameObject holder = new GameObject("SynthHunterSword");
            SynthHunterSword self = holder.AddComponent<SynthHunterSword>();
            self.owner = body; self.arsenal = arsenal; self.slot = slot;
            self.began = Time.time;

            Ray aim = Plugin.Aim(body);
            holder.transform.position = SynthVisuals.SlotPosition(body, slot, aim.origin + aim.direction * 1.2f);
            self.previous = holder.transform.position;
            Vector3 point = SynthArsenal.Target(body);
            // The goal sits 1.3 above the target point and 0.8 back along the aim, capped at 40
            // units from the start.
            self.goal = point + Vector3.up * 1.3f - aim.direction * 0.8f;
            if ((self.goal - holder.transform.position).magnitude > 40f)
                self.goal = holder.transform.position + aim.direction * 40f;

            self.blade = SynthVisuals.Sword(holder.transform, "Blade", Vector3.zero,
                Quaternion.Euler(90f, 0f, 0f), 0.9f);
            Transform tip = new GameObject("Trail").transform;
            tip.SetParent(self.blade, false); tip.localPosition = Vector3.up * 0.7f;
            self.trail = tip.gameObject.AddComponent<TrailRenderer>();
            self.trail.time = 0.25f; self.trail.startWidth = 0.24f; self.trail.endWidth = 0f;
            self.trail.minVertexDistance = 0.06f;
            self.trail.sharedMaterial = SynthAirSlash.Material;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(0.98f, 0.85f, 1f), 0f),
                new GradientColorKey(new Color(0.5f, 0.12f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            self.trail.colorGradient = g;
            Util.PlaySound("Play_merc_m1_hard_swing", body.gameObject);
            SynthTint.Use(body);
            SynthTint.Apply(holder);
        }

        bool Alive(HealthComponent h)
        {
            return h && h.alive && h.body && h.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Returns the nearest living enemy within SeekRadius times size, or null if none is in
        /// range. Range shrinks to each accepted distance, so the closest box wins.
        /// </summary>
        HealthComponent Seek()
        {
            HealthComponent best = null;
            float range = SeekRadius * SynthArsenal.Size(owner);
            foreach (HurtBox box in HurtBox.readOnlyBullseyesList)
            {
                if (!box || !Alive(box.healthComponent)
                    || box.teamIndex == owner.teamComponent.teamIndex) continue;
                float d = Vector3.Distance(box.transform.position, transform.position);
                if (d >= range) continue;
                range = d;
                best = box.healthComponent;
            }
            return best;
        }

        void Face(Vector3 dir)
        {
            if (dir.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(dir);
        }

        void Update()
        {
            SynthTint.Use(owner);
            if (!owner) { Finish(); return; }
            float now = Time.time;
            float dt = Time.deltaTime;
            Transform t = transform;

            // Life cuts off even a pass in progress and sends the sword home.
            if (state < 3 && now - began > Life) state = 3;

            if (state == 0)
            {
                Vector3 delta = goal - t.position;
                t.position = Vector3.MoveTowards(t.position, goal, 60f * dt);
                Face(delta);
                if (delta.magnitude < 0.3f) { state = 1; stateStart = now; }
            }
            else if (state == 1)
            {
                // Bobs 0.15 units while hovering and turns 90 degrees per second. The 72-degree
                // slot offset spreads five slots evenly, and the trail is hidden.
                t.position = goal + Vector3.up * Mathf.Sin(now * 3f + slot) * 0.15f;
                t.rotation = Quaternion.Euler(0f, now * 90f + slot * 72f, 0f) *
                    Quaternion.Euler(-90f, 0f, 0f);
                if (trail) trail.emitting = false;

                if (now >= nextSeek)
                {
                    nextSeek = now + 0.15f;
                    target = Seek();
                    if (target) BeginPass();
                }
            }
            else if (state == 2)
            {
                // If the target dies mid-pass, the sword hovers where it is and searches again.
                if (!Alive(target)) { target = null; goal = t.position; state = 1; }
                else
                {
                    Vector3 core = target.body.corePosition;
                    // The pass endpoints are stored relative to the target's core, so the path
                    // follows a moving target.
                    Vector3 from = passFrom + core, to = passTo + core;
                    float span = Mathf.Max(1f, (to - from).magnitude);
                    // Progress is elapsed time times PassSpeed over the path length (at least 1),
                    // eased by smoothstep. A 4.6-unit path takes 0.1 s.
                    float k = Mathf.Clamp01((now - stateStart) * PassSpeed / span);
                    Vector3 at = Vector3.Lerp(from, to, k * k * (3f - 2f * k));
                    Face(at - t.position);
                    t.position = at;
                    Cut();

                    if (k >= 1f)
                    {
                        // After reaching the end, the next pass starts 0.12 s after the pass's
                        // nominal time.
                        float passTime = (passTo - passFrom).magnitude / PassSpeed;
                        if (now - stateStart > passTime + 0.12f) BeginPass();
                    }
                }
            }
            else
            {
                if (trail) trail.emitting = true;
                Vector3 home = owner.corePosition;
                Vector3 delta = home - t.position;
                t.position = Vector3.MoveTowards(t.position, home, 62f * dt);
                Face(delta);
                if (delta.magnitude < 1.1f) { Finish(); return; }
            }
            previous = t.position;
        }

        void BeginPass()
        {
            if (trail) trail.emitting = true;
            if (!Alive(target))
            {
                target = Seek();
                if (!target) { goal = transform.position; state = 1; return; }
            }
            float targetRadius = target.body ? target.body.radius : 1f;
            Vector3 core = target.body.corePosition;

            // The pass starts from the sword's current offset from the target's core.
            passFrom = transform.position - core;
            Vector3 flat = new Vector3(passFrom.x, 0f, passFrom.z);
            // Falls back to a fixed direction when the sword is almost directly above or below the
            // core.
            if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;

            // Heads for the far side of the target, turned randomly by up to 50 degrees and lifted
            // 0.05 to 0.7 before normalising. The end point lies targetRadius + 2.6 from the core,
            // e.g. 3.6 for a radius of 1.
            Vector3 turn = Quaternion.Euler(0f, UnityEngine.Random.Range(-50f, 50f), 0f) * -flat.normalized;
            passTo = (turn + Vector3.up * UnityEngine.Random.Range(0.05f, 0.7f)).normalized *
                (targetRadius + 2.6f);
            stateStart = Time.time;
            pass.Clear();
            state = 2;
            // Resets the sweep start so the first Cut of the pass does not span the previous path.
            previous = transform.position;
        }

        void Cut()
        {
            Vector3 a = previous, b = transform.position;
            if ((b - a).sqrMagnitude < 1e-6f) return;
            foreach (Collider c in Physics.OverlapCapsule(a, b, 0.6f,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = c.GetComponent<HurtBox>();
                if (!box || !Alive(box.healthComponent) || box.healthComponent == owner.healthComponent
                    || box.teamIndex == owner.teamComponent.teamIndex
                    || !pass.Add(box.healthComponent)) continue;
                SynthAirSlash.Create(box.transform.position, 1.5f);
                if (NetworkServer.active)
                    BladeDancer.Hit(owner, box, Coefficient, Proc, DamageSource.Primary);
            }
        }

        void Finish()
        {
            if (arsenal && slot >= 0 && slot < arsenal.SwordLaunch.Length)
            {
                arsenal.SwordLaunch[slot] = -100f;
                // The slot stays unavailable for HunterCooldown after the sword returns.
                arsenal.SwordReady[slot] = Time.time + arsenal.HunterCooldown;
            }
            Destroy(gameObject);
        }
    }
}
