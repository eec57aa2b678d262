/*
 * Builds a fan of trailing swords, one for each count from BladeDomain.Swords, and each frame
 * poses them around the body through three equal phases: a sweep across the aim, a sweep back,
 * then a downward strike. Swords grow in over 0.08 s and, after the duration, shrink over 0.15 s
 * before the object destroys itself; it also goes away as soon as the body is gone.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace SynthSurvivor
{
    /// <summary>Blade Dance: the swords sweep one way, sweep back, then strike downward — three beats.</summary>
    public sealed class SynthFanVisual : MonoBehaviour
    {
        private CharacterBody body;
        private float began;
        private float duration;
        private readonly List<Transform> swords = new List<Transform>();

        public static void Create(CharacterBody body, float duration)
        {
            GameObject go = new GameObject("SynthBladeFan");
            SynthFanVisual visual = go.AddComponent<SynthFanVisual>();
            visual.body = body;
            visual.began = Time.time;
            visual.duration = duration;
            int count = BladeDomain.Swords(body.GetComponent<SynthArsenal>());
            for (int i = 0; i < count; i++)
            {
                Transform sword = SynthVisuals.Sword(go.transform, "FanSword" + i, body.corePosition, Quaternion.identity, 1.9f);
                Transform trail = new GameObject("Trail").transform;
                trail.SetParent(sword, false);
                trail.localPosition = Vector3.up * 1.05f;
                TrailRenderer renderer = trail.gameObject.AddComponent<TrailRenderer>();
                renderer.time = 0.24f;
                renderer.startWidth = 0.32f;
                renderer.endWidth = 0f;
                renderer.minVertexDistance = 0.05f;
                renderer.sharedMaterial = SynthAirSlash.Material;
                Gradient gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(new Color(0.98f, 0.85f, 1f), 0f), new GradientColorKey(new Color(0.5f, 0.12f, 1f), 1f) }, new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0f, 1f) });
                renderer.colorGradient = gradient;
                visual.swords.Add(sword);
            }
            SynthTint.Apply(go);
        }

        private void Update()
        {
            SynthTint.Use(body);
            float elapsed = Time.time - began;
            if (!body || elapsed > duration + 0.15f) { Destroy(gameObject); return; }
            float t = Mathf.Clamp01(elapsed / duration);
            // Splits the duration into thirds: t = 0.5 gives phase 1 with sub 0.5, and the cap
            // keeps t = 1 in phase 2.
            int phase = Mathf.Min(2, (int)(t * 3f));
            float sub = t * 3f - phase;
            // Aim is flattened so the fan stays level while the player looks up or down.
            Vector3 look = Vector3.ProjectOnPlane(body.inputBank ? body.inputBank.aimDirection : body.transform.forward, Vector3.up);
            if (look.sqrMagnitude < 0.01f) look = body.transform.forward;
            Quaternion facing = Quaternion.LookRotation(look.normalized);
            Vector3 center = body.corePosition + Vector3.up * 0.15f;
            // Each phase holds still for its first 12%, eases over the next 45%, then holds at the
            // end pose.
            float ease = SynthAnimations.Ease(Mathf.Clamp01((sub - 0.12f) / 0.45f));
            for (int i = 0; i < swords.Count; i++)
            {
                // Offset from the middle sword: three swords give -1, 0, 1; four give -1.5, -0.5,
                // 0.5, 1.5.
                float half = i - (swords.Count - 1) * 0.5f;
                Vector3 local;
                if (phase < 2)
                {
                    // Phase 0 swings yaw from 85° to -85° and phase 1 back again; swords spread
                    // 13° apart, the centre tilted 4° up and outer ones 3° lower per step.
                    float from = phase == 0 ? 85 : -85, to = -from;
                    float angle = Mathf.Lerp(from, to, ease) + half * 13f;
                    local = Quaternion.Euler(-4f + Mathf.Abs(half) * 3f, angle, 0f) * Vector3.forward;
                }
                else
                {
                    // Pitch goes from -105°, raised overhead past vertical, down to 12° below
                    // level.
                    float drop = Mathf.Lerp(-105f, 12f, ease);
                    local = Quaternion.Euler(0f, half * 11f, 0f) * Quaternion.Euler(drop, 0f, 0f) * Vector3.forward;
                }
                Vector3 tip = facing * local;
                swords[i].position = center + tip * 0.7f;
                // The sword's local up axis is turned onto the tip direction.
                swords[i].rotation = Quaternion.FromToRotation(Vector3.up, tip);
                swords[i].localScale = Vector3.one * 1.9f * (elapsed > duration ? Mathf.Clamp01(1f - (elapsed - duration) / 0.15f) : Mathf.Clamp01(elapsed / 0.08f));
            }
        }
    }
}
