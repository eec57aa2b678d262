/*
 * Thrown sword that flies straight to an aim point, pauses, then homes back to its owner, cutting
 * enemies along its swept path. Launch starts it at the slot position, aims it at
 * SynthArsenal.Target, shortens the flight at world geometry and builds the blade and trail.
 * Update runs three phases: outward at OutSpeed, a Stick-second pause, then return at BackSpeed.
 * Each moving phase sweeps a capsule from the previous frame's position and has its own hit set.
 * Finish frees the slot by setting its launch time to -100 and destroys the object.
 */
using System.Collections.Generic;
using BepInEx;
using R2API.Networking;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public sealed class SynthBoomerang : MonoBehaviour
    {
        public const float OutSpeed = 75f;
        public const float BackSpeed = 62f;

        public const float Range = 36f;

        public const float Stick = 0.35f;

        public const float OutCoefficient = 1.8f;

        public const float BackCoefficient = 1.2f;

        CharacterBody owner;
        SynthArsenal arsenal;
        int slot;

        Vector3 end;
        Vector3 dir;
        Vector3 previous;
        float phaseStart;
        float began;
        /// <summary>
        /// 0 = flying out, 1 = stuck at the end point, 2 = returning.
        /// </summary>
        int phase;

        Transform blade;
        TrailRenderer trail;
        /// <summary>
        /// Separate sets let one enemy be hit once on the way out and once on the way back.
        /// </summary>
        readonly HashSet<HealthComponent> hitOut = new HashSet<HealthComponent>();
        readonly HashSet<HealthComponent> hitBack = new HashSet<HealthComponent>();

        public static void Launch(CharacterBody body, SynthArsenal arsenal, int slot)
        {
            Ray aim = Plugin.Aim(body);
            Vector3 origin = SynthVisuals.SlotPosition(body, slot, aim.origin + aim.direction * 1.2f);
            Vector3 goal = SynthArsenal.Target(body);
            aim = new Ray(origin, (goal - origin).normalized);

            GameObject holder = new GameObject("SynthBoomerangSword");
            SynthBoomerang self = holder.AddComponent<SynthBoomerang>();
            self.owner = body; self.arsenal = arsenal; self.slot = slot;
            self.dir = aim.direction;
            float range = Range;
            // Stops 0.3 short of any world hit but never under 1 unit. For example, a wall at 10
            // gives a range of 9.7.
            if (Physics.Raycast(origin, aim.direction, out RaycastHit wall, Range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                range = Mathf.Max(1f, wall.distance - 0.3f);
            self.end = origin + aim.direction * range;
            holder.transform.position = origin; self.previous = origin;
            self.began = self.phaseStart = Time.time;

            self.blade = SynthVisuals.Sword(holder.transform, "Blade", Vector3.zero,
                Quaternion.Euler(90f, 0f, 0f), 0.9f);
            Transform tip = new GameObject("Trail").transform;
            tip.SetParent(self.blade, false); tip.localPosition = Vector3.up * 0.7f;
            self.trail = tip.gameObject.AddComponent<TrailRenderer>();
            self.trail.time = 0.22f; self.trail.startWidth = 0.26f; self.trail.endWidth = 0f;
            self.trail.minVertexDistance = 0.08f;
            self.trail.sharedMaterial = SynthAirSlash.Material;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(0.95f, 0.8f, 1f), 0f),
                new GradientColorKey(new Color(0.55f, 0.15f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            self.trail.colorGradient = g;
            holder.transform.rotation = Quaternion.LookRotation(self.dir);
            Util.PlaySound("Play_merc_m1_hard_swing", body.gameObject);
            SynthTint.Use(body);
            SynthTint.Apply(holder);
        }

        void Update()
        {
            SynthTint.Use(owner);
            // Ends after 5 s no matter the phase, or if the owner is gone.
            if (!owner || Time.time - began > 5f) { Finish(); return; }
            Transform t = transform;

            if (phase == 0)
            {
                t.position = Vector3.MoveTowards(t.position, end, OutSpeed * Time.deltaTime);
                t.rotation = Quaternion.LookRotation(dir);
                Cut(hitOut, OutCoefficient, 1f);
                // Arrival when within 0.1 units of the end point.
                if ((t.position - end).sqrMagnitude < 0.01f)
                {
                    phase = 1; phaseStart = Time.time;
                    SynthAirSlash.Create(end, 1.4f);
                }
            }
            else if (phase == 1)
            {
                if (Time.time - phaseStart >= Stick)
                {
                    phase = 2;
                    Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
                }
            }
            else
            {
                Vector3 home = owner.corePosition;
                Vector3 delta = home - t.position;
                t.position = Vector3.MoveTowards(t.position, home, BackSpeed * Time.deltaTime);

                // The guard avoids LookRotation on a zero vector. The blade spins 900 degrees per
                // second about its travel axis.
                if (delta.sqrMagnitude > 0.01f)
                    t.rotation = Quaternion.LookRotation(-delta) *
                        Quaternion.Euler(0f, 0f, Time.time * 900f);
                Cut(hitBack, BackCoefficient, 0.5f);


                // The distance is measured before this frame's move, so the sword finishes once it
                // started the frame within 1.1 units.
                if (delta.magnitude < 1.1f)
                { Finish(); return; }
            }
            // Recorded after Cut so the next frame's sweep starts here. During the pause nothing
            // moves and no sweep runs.
            previous = t.position;
        }

        void Cut(HashSet<HealthComponent> seen, float coefficient, float proc)
        {
            Vector3 a = previous, b = transform.position;
            // Zero-length sweeps are skipped.
            if ((b - a).sqrMagnitude < 1e-6f) return;
            foreach (Collider c in Physics.OverlapCapsule(a, b, 0.65f,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = c.GetComponent<HurtBox>();
                if (!box || !box.healthComponent || !box.healthComponent.alive
                    || box.healthComponent == owner.healthComponent
                    || box.teamIndex == owner.teamComponent.teamIndex
                    || !seen.Add(box.healthComponent)) continue;
                // The slash effect plays on every instance; damage and Resonate run only on the
                // server.
                SynthAirSlash.Create(box.transform.position, 1.6f);
                if (NetworkServer.active)
                {
                    BladeDancer.Hit(owner, box, coefficient, proc, DamageSource.Primary);
                    // Resonate triggers only on outward hits.
                    if (arsenal && phase == 0) arsenal.Resonate();
                }
            }
        }

        void Finish()
        {
            if (arsenal && slot >= 0 && slot < arsenal.SwordLaunch.Length)
                arsenal.SwordLaunch[slot] = -100f;
            Destroy(gameObject);
        }
    }
}
