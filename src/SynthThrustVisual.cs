/*
 * Builds trailing swords, one for each count from BladeDomain.Swords, and poses them along a dash
 * direction fixed at creation. For the first 55% of the duration they move from a raised point
 * behind the body to a stacked thrust in front. Afterwards a single middle sword holds the stab
 * while the others sweep across in two mirrored arcs. After the duration they shrink over 0.12 s,
 * and the object is destroyed then or as soon as the body is gone.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace SynthSurvivor
{
    /// <summary>Blade Dash: the held swords raise overhead, then thrust forward as one blade, with a speed trail following.</summary>
    public sealed class SynthThrustVisual : MonoBehaviour
    {
        private CharacterBody body;
        private Vector3 dir;
        private float began;
        private float duration;
        private readonly List<Transform> swords = new List<Transform>();

        public static void Create(CharacterBody body, Vector3 dir, float duration)
        {
            GameObject go = new GameObject("SynthBladeThrust");
            SynthThrustVisual visual = go.AddComponent<SynthThrustVisual>();
            visual.body = body;
            // Stored once, so the thrust keeps its direction even if the aim moves.
            visual.dir = dir.normalized;
            visual.began = Time.time;
            visual.duration = duration;
            int count = BladeDomain.Swords(body.GetComponent<SynthArsenal>());
            for (int i = 0; i < count; i++)
            {
                Transform sword = SynthVisuals.Sword(go.transform, "ThrustSword" + i, body.corePosition, Quaternion.identity, 1.5f);
                Transform trail = new GameObject("Trail").transform;
                trail.SetParent(sword, false);
                trail.localPosition = Vector3.up * 1.0f;
                TrailRenderer renderer = trail.gameObject.AddComponent<TrailRenderer>();
                renderer.time = 0.16f;
                renderer.startWidth = 0.26f;
                renderer.endWidth = 0f;
                renderer.minVertexDistance = 0.05f;
                renderer.sharedMaterial = SynthAirSlash.Material;
                Gradient gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(new Color(0.98f, 0.85f, 1f), 0f), new GradientColorKey(new Color(0.5f, 0.12f, 1f), 1f) }, new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
                renderer.colorGradient = gradient;
                visual.swords.Add(sword);
            }
            SynthTint.Apply(go);
        }

        private void Update()
        {
            SynthTint.Use(body);
            float elapsed = Time.time - began;
            if (!body || elapsed > duration + 0.12f) { Destroy(gameObject); return; }
            float t = Mathf.Clamp01(elapsed / duration);
            Quaternion facing = Quaternion.LookRotation(dir);
            Vector3 origin = body.corePosition;
            for (int i = 0; i < swords.Count; i++)
            {
                Transform sword = swords[i];
                float half = i - (swords.Count - 1) * 0.5f;
                if (t < 0.55f)
                {
                    // Raise overhead, then drive forward: curved wind-up.
                    float up = SynthAnimations.Ease(t / 0.3f);
                    Vector3 high = new Vector3(half * 0.32f, 0.25f + Mathf.Abs(half) * -0.08f, -0.4f);
                    // Odd-numbered swords reach 0.25 further forward, staggering the tips.
                    Vector3 front = new Vector3(half * 0.12f, 0.1f - Mathf.Abs(half) * 0.05f, 1.1f + (i % 2) * 0.25f);
                    sword.position = origin + facing * Vector3.Lerp(high, front, up);
                    // Turning 90° about x lays each sword's up axis along the dash.
                    sword.rotation = facing * Quaternion.Euler(90f, 0f, 0f);
                }
                else
                {
                    // The centre sword stays in the stab; the others fan out in a sweep.
                    int lane = half < 0 ? 0 : (half > 0 ? 1 : -1);
                    // Swords more than one step from the middle start their sweep 0.06 of the
                    // duration later.
                    float offset = Mathf.Abs(half) > 1f ? 0.06f : 0f;
                    // Each sweep runs from t = 0.55 to 0.85, shifted by that offset.
                    float stab = SynthAnimations.Ease(Mathf.Clamp01((t - 0.55f - offset) / 0.3f));
                    // Only an odd count has a middle sword (half = 0); with an even count every
                    // sword sweeps.
                    if (lane < 0)
                    {
                        sword.position = origin + facing * new Vector3(0f, 0.15f, 1.2f);
                        sword.rotation = facing * Quaternion.Euler(90f, 0f, 0f);
                    }
                    else
                    {
                        // Left swords swing in the plane of forward and up-left, right ones in the
                        // plane of forward and up-right.
                        Vector3 axis = lane == 0 ? new Vector3(-1f, 1f, 0f).normalized : new Vector3(1f, 1f, 0f).normalized;
                        // The tip goes from 80° toward that axis to 80° away, so it crosses the
                        // forward line mid-sweep.
                        float r = Mathf.Lerp(80f, -80f, stab) * Mathf.Deg2Rad;
                        Vector3 tip = (Vector3.forward * Mathf.Cos(r) + axis * Mathf.Sin(r)).normalized;
                        sword.position = origin + facing * new Vector3(0f, 0.2f, 0.45f);
                        sword.rotation = facing * Quaternion.FromToRotation(Vector3.up, tip);
                    }
                }
                // Full size until the duration ends, then shrinks to zero over 0.12 s.
                sword.localScale = Vector3.one * 1.5f * (elapsed > duration ? Mathf.Clamp01(1f - (elapsed - duration) / 0.12f) : 1f);
            }
        }
    }
}
