/*
 * Draws short-lived slash and field effects from line and trail renderers.
 * SynthDomainVisual.Create builds a host object at a centre with three rings, twelve spokes and a
 * number of trailing sword models. Its Update redraws them every frame: it grows the radius,
 * orbits the swords around the body, fades everything out for half a second after the duration,
 * and then destroys the host. Cut, SynthAirSlash and SynthFade make brief strokes that remove
 * themselves after a fraction of a second. Each class lazily builds one material, copied from a
 * SpriteRenderer's default with a white texture, and shares it across all its instances.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace SynthSurvivor
{
    // A blade field: glowing rings and spokes traced on the ground around a centre, with
    // trailing swords orbiting the body while the field lasts.
    public sealed class SynthDomainVisual : MonoBehaviour
    {
        /// <summary>
        /// Create sets these fields, not Unity. began and duration define the timeline, and count
        /// only sets the number of swords. The rings and spokes are children of this object, so
        /// they are destroyed with it.
        /// </summary>
        private CharacterBody body;
        private Vector3 centre;
        private float began;
        private float duration;
        private int count;
        private readonly List<Transform> swords = new List<Transform>();
        private readonly List<LineRenderer> spokes = new List<LineRenderer>();
        private LineRenderer edge, inner, outer;

        private static UnityEngine.Material line;
        private static UnityEngine.Material Line
        {
            get
            {
                // Built once by copying the material a fresh SpriteRenderer is given and swapping
                // in a white texture, so the lines show their own colours; the probe object is
                // then destroyed.
                if (!line)
                {
                    var probe = new GameObject("SynthDomainMaterial");
                    var sprite = probe.AddComponent<SpriteRenderer>();
                    line = new UnityEngine.Material(sprite.sharedMaterial);
                    line.mainTexture = Texture2D.whiteTexture;
                    Destroy(probe);
                }
                return line;
            }
        }

        public static void Create(CharacterBody body, Vector3 centre, float duration, int count)
        {
            var host = new GameObject("SynthBladeDomain");
            var comp = host.AddComponent<SynthDomainVisual>();
            comp.body = body; comp.centre = centre; comp.began = Time.time;
            comp.duration = duration; comp.count = count;
            host.transform.position = centre;

            // Widths and colours are fixed here; Update only moves the positions and lowers the
            // alpha.
            comp.edge = comp.Ring("DomainEdge", 0.16f, new Color(0.80f, 0.35f, 1.0f, 0.95f));
            comp.inner = comp.Ring("DomainInner", 0.06f, new Color(0.95f, 0.75f, 1.0f, 0.80f));
            comp.outer = comp.Ring("DomainRunes", 0.05f, new Color(0.55f, 0.15f, 1.0f, 0.70f));

            // There are always twelve spokes, whatever count is; Update sets their positions.
            for (int i = 0; i < 12; i++)
            {
                var spoke = new GameObject("DomainSpoke" + i).AddComponent<LineRenderer>();
                spoke.transform.SetParent(host.transform, false);
                spoke.useWorldSpace = true;
                spoke.positionCount = 2;
                spoke.startWidth = 0.05f; spoke.endWidth = 0.01f;
                spoke.sharedMaterial = Line;
                spoke.startColor = spoke.endColor = new Color(0.7f, 0.3f, 1.0f, 0.60f);
                comp.spokes.Add(spoke);
            }

            // Creates count swords, each with a trail on a child one unit along the sword's local
            // up. A count of zero leaves only the rings and spokes.
            for (int i = 0; i < count; i++)
            {
                var sword = SynthVisuals.Sword(host.transform, "DomainSword" + i, Vector3.zero,
                    Quaternion.identity, 2.2f);
                var trailHost = new GameObject("Trail").transform;
                trailHost.SetParent(sword, false);
                trailHost.localPosition = Vector3.up;
                var trail = trailHost.gameObject.AddComponent<TrailRenderer>();
                trail.time = 0.35f; trail.startWidth = 0.25f; trail.endWidth = 0f;
                trail.minVertexDistance = 0.05f;
                trail.sharedMaterial = Line;
                var gradient = new Gradient();
                gradient.SetKeys(new[]
                {
                    new GradientColorKey(new Color(0.95f, 0.75f, 1.0f), 0f),
                    new GradientColorKey(new Color(0.55f, 0.15f, 1.0f), 1f),
                }, new[]
                {
                    new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f),
                });
                trail.colorGradient = gradient;
                comp.swords.Add(sword);
            }

            SynthFireball.Impact(centre);
            SynthTint.Apply(host);
        }

        /// <summary>
        /// With 96 points and loop on, the ring is a closed polygon. The points are in world space,
        /// so parenting only ties the ring's lifetime to the host, and Draw fills in the positions.
        /// </summary>
        private LineRenderer Ring(string name, float width, Color color)
        {
            var r = new GameObject(name).AddComponent<LineRenderer>();
            r.transform.SetParent(transform, false);
            r.useWorldSpace = true;
            r.loop = true;
            r.positionCount = 96;
            r.startWidth = r.endWidth = width;
            r.sharedMaterial = Line;
            r.startColor = r.endColor = color;
            return r;
        }

        // Plants each vertex on whatever ground lies beneath it, so the rings trace terrain.
        private void Draw(LineRenderer r, float radius, float lift, float wobble, float phase)
        {
            // Points are spaced evenly at 2π/positionCount, about 3.75° for 96. The radius swells
            // in six lobes, so a wobble of 0.04 varies it by ±4%, and a changing phase makes the
            // lobes turn.
            for (int i = 0; i < r.positionCount; i++)
            {
                float a = i * (6.2831853f / r.positionCount);
                float rr = radius * (1f + wobble * Mathf.Sin(a * 6f + phase));
                var p = centre + new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr);
                // Casts down 14 units from 6 units above the circle point against world geometry,
                // so it finds ground from 6 above to 8 below the centre's height. With no hit, the
                // point stays at the centre's height.
                Vector3 up = p + Vector3.up * 6f;
                if (Physics.Raycast(up, Vector3.down, out var hit, 14f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore))
                    p = hit.point;
                r.SetPosition(i, p + Vector3.up * lift);
            }
        }

        private void Update()
        {
            SynthTint.Use(body);
            float age = Time.time - began;
            // Ends half a second after the duration, once the fade below has reached zero. It also
            // ends at once when the body is gone, since the swords orbit body.corePosition.
            if (age > duration + 0.5f || !body)
            {
                Destroy(gameObject);
                return;
            }

            float grow = SynthAnimations.Ease(age / BladeDomain.Opening);
            // fade is 1 through the duration and then falls linearly to 0 over 0.5 s: duration 5
            // and age 5.25 give 0.5.
            float fade = age > duration ? 1f - Mathf.Clamp01((age - duration) / 0.5f) : 1f;
            float radius = BladeDomain.BaseRadius * SynthArsenal.Size(body) * grow;

            Draw(edge, radius, 0.08f, 0f, 0f);
            Draw(inner, radius * 0.55f, 0.06f, 0.04f, age * 3f);
            Draw(outer, radius * 0.92f, 0.05f, 0.02f, -age * 2f);
            foreach (var r in new[] { edge, inner, outer })
            {
                // Alpha is read back and lowered to fade, never raised, so each ring keeps its
                // Create alpha until fade drops below it; the edge's 0.95 starts dropping once
                // fade falls under 0.95.
                var c = r.startColor; c.a = Mathf.Min(c.a, fade);
                r.startColor = r.endColor = c;
            }
            for (int i = 0; i < spokes.Count; i++)
            {
                // Spokes spin at 0.6 rad/s and run from 20% to 95% of the radius. They lie flat
                // 0.07 above the centre instead of following the ground, and are hidden once fade
                // falls to 0.05.
                float a = i * (6.2831853f / spokes.Count) + age * 0.6f;
                spokes[i].SetPosition(0, centre + Vector3.up * 0.07f
                                        + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * 0.2f);
                spokes[i].SetPosition(1, centre + Vector3.up * 0.07f
                                        + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * 0.95f);
                spokes[i].enabled = fade > 0.05f;
            }

            // The swords orbit the body's current core position, not the field's centre, so they
            // follow the body as it moves.
            Vector3 pole = body.corePosition;
            for (int i = 0; i < swords.Count; i++)
            {
                // Each sword is offset by 2π/count and circles at 9 rad/s. Its orbit radius opens
                // from 0.8 to 2.6 with grow and pulses by ±25%, and its height bobs between -0.25
                // and 0.65 above the core.
                float a = age * 9f + i * (6.2831853f / swords.Count);
                float rr = Mathf.Lerp(0.8f, 2.6f, grow) * (1f + 0.25f * Mathf.Sin(age * 5f + i));
                float up = 0.2f + 0.45f * Mathf.Sin(age * 4f + i * 1.3f);
                Vector3 at = pole + new Vector3(Mathf.Cos(a) * rr, up, Mathf.Sin(a) * rr);
                swords[i].position = at;
                Vector3 tangent = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
                // Orients the sword from its travel direction, the tangent of the circle at angle
                // a, so it turns with the orbit.
                swords[i].rotation = Quaternion.LookRotation(Vector3.up, -tangent) *
                                     Quaternion.Euler(-90f, 0f, 0f);
                // Scales with fade, so the swords shrink to nothing over the last half second.
                swords[i].localScale = Vector3.one * 2.2f * fade;
            }
        }

        // A short blade cut across the given point, fading quickly.
        public static void Cut(Vector3 point, float size)
        {
            var host = new GameObject("SynthDomainCut");
            var r = host.AddComponent<LineRenderer>();
            r.useWorldSpace = true;
            r.positionCount = 2;
            // Length scales with size and is clamped: size 1 gives 2.2, size 0.3 gives 1.2 and
            // size 5 gives 6.
            float reach = Mathf.Clamp(size * 2.2f, 1.2f, 6f);
            Vector3 along = Random.onUnitSphere;
            // Cutting y to 40% before normalising leans the cuts toward the horizontal.
            along.y *= 0.4f;
            along.Normalize();
            Vector3 jitter = Random.insideUnitSphere * size * 0.3f;
            r.SetPosition(0, point + jitter - along * reach * 0.5f);
            r.SetPosition(1, point + jitter + along * reach * 0.5f);
            r.startWidth = 0.09f; r.endWidth = 0.02f;
            r.sharedMaterial = Line;
            r.startColor = new Color(1f, 0.9f, 1f, 1f);
            r.endColor = new Color(0.7f, 0.3f, 1f, 1f);
            // Life is set before SynthFade's Start runs, so the cut fades over 0.18 s.
            host.AddComponent<SynthFade>().Life = 0.18f;
            SynthTint.Apply(host);
        }
    }

    // An air slash: a thin glowing arc that sweeps out and then fades away.
    public sealed class SynthAirSlash : MonoBehaviour
    {
        private LineRenderer core, glow;
        /// <summary>
        /// arc holds every point of the finished stroke, and Update reveals a growing prefix of it.
        /// </summary>
        private Vector3[] arc;
        private float began;
        /// <summary>
        /// Sweep is the reveal time and Life the total lifetime, both in seconds, so the fade spans
        /// 0.2 s.
        /// </summary>
        private const float Sweep = 0.06f, Life = 0.26f;

        private static UnityEngine.Material mat;
        public static UnityEngine.Material Material => Mat;
        private static UnityEngine.Material Mat
        {
            get
            {
                if (!mat)
                {
                    var probe = new GameObject("SynthSlashMaterial");
                    var sprite = probe.AddComponent<SpriteRenderer>();
                    mat = new UnityEngine.Material(sprite.sharedMaterial);
                    mat.mainTexture = Texture2D.whiteTexture;
                    Destroy(probe);
                }
                return mat;
            }
        }

        public static void Create(Vector3 centre, float length)
        {
            var host = new GameObject("SynthAirSlash");
            var s = host.AddComponent<SynthAirSlash>();
            s.began = Time.time;
            // Picks a random direction: Vector3.right rotated by up to 35° of pitch, any yaw and
            // up to 60° of roll.
            Vector3 along = Quaternion.Euler(Random.Range(-35f, 35f), Random.Range(0f, 360f),
                Random.Range(-60f, 60f)) * Vector3.right;
            // bow is perpendicular to along and 12% of the slash length; crossing with a random
            // unit vector picks its side.
            Vector3 bow = Vector3.Cross(along, Random.onUnitSphere).normalized * length * 0.12f;
            s.arc = new Vector3[14];
            for (int i = 0; i < 14; i++)
            {
                // f runs from 0 to 1 over the 14 points, so the arc spans -length/2 to +length/2
                // along its axis. It bulges by sin(fπ), fully at the midpoint, so length 5 gives a
                // bulge of 0.6.
                float f = i / 13f;
                s.arc[i] = centre + along * ((f - 0.5f) * length) + bow * Mathf.Sin(f * Mathf.PI);
            }
            s.glow = s.Line("Glow", 0.30f, new Color(0.55f, 0.15f, 1f, 0.55f));
            s.core = s.Line("Core", 0.07f, new Color(1f, 0.92f, 1f, 1f));
            SynthTint.Apply(host);
        }

        // A flourish arc through caller-chosen points, with its width scaled.
        public static void CreateArc(Vector3[] points, float width)
        {
            var host = new GameObject("SynthArcSlash");
            var s = host.AddComponent<SynthAirSlash>();
            s.began = Time.time;
            // The caller's array is stored by reference. It must hold at least two points, because
            // Update always shows at least two.
            s.arc = points;
            s.glow = s.Line("Glow", 0.30f * width, new Color(0.55f, 0.15f, 1f, 0.60f));
            s.core = s.Line("Core", 0.08f * width, new Color(1f, 0.92f, 1f, 1f));
            SynthTint.Apply(host);
        }

        /// <summary>
        /// widthCurve tapers the line from zero at both ends to full width in the middle, and
        /// widthMultiplier sets that peak. Positions are in world space and are set in Update.
        /// </summary>
        private LineRenderer Line(string name, float width, Color color)
        {
            var r = new GameObject(name).AddComponent<LineRenderer>();
            r.transform.SetParent(transform, false);
            r.useWorldSpace = true;
            r.positionCount = 2;
            r.sharedMaterial = Mat;
            r.numCapVertices = 2;
            r.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f),
                new Keyframe(1f, 0f));
            r.widthMultiplier = width;
            r.startColor = r.endColor = color;
            return r;
        }

        private void Update()
        {
            float age = Time.time - began;
            if (age > Life) { Destroy(gameObject); return; }
            // The arc is revealed over the first 0.06 s: at age 0.03, reveal is 0.5 and
            // ceil(0.5*14) = 7 points show. At least two always show, so the renderer has a
            // segment.
            float reveal = Mathf.Clamp01(age / Sweep);
            int show = Mathf.Max(2, Mathf.CeilToInt(reveal * arc.Length));
            // fade stays 1 during the sweep and then falls linearly: at age 0.16 it is 1 - 0.1/0.2
            // = 0.5.
            float fade = 1f - Mathf.Clamp01((age - Sweep) / (Life - Sweep));
            foreach (var r in new[] { core, glow })
            {
                r.positionCount = show;
                for (int i = 0; i < show; i++) r.SetPosition(i, arc[i]);
                var c = r.startColor;
                // Alpha is recomputed every frame from fixed peaks, 1 for the core and 0.55 for
                // the glow, times fade.
                c.a = (r == core ? 1f : 0.55f) * fade;
                r.startColor = r.endColor = c;
            }
        }
    }

    // Linger-and-fade for transient strokes: fades over its life, then goes.
    public sealed class SynthFade : MonoBehaviour
    {
        /// <summary>
        /// Seconds to live. Callers set it right after AddComponent, before Start records the start
        /// time.
        /// </summary>
        public float Life = 0.20f;
        private float began;
        private LineRenderer r;
        /// <summary>
        /// Start records the time and the LineRenderer on the same object; without a LineRenderer
        /// the object is still destroyed after Life.
        /// </summary>
        private void Start() { began = Time.time; r = GetComponent<LineRenderer>(); }
        private void Update()
        {
            // t is the fraction of Life elapsed. Width and both end alphas scale by 1 - t,
            // overriding any earlier widthMultiplier, so 0.05 s into a 0.2 s life they are 0.75.
            float t = (Time.time - began) / Life;
            if (t >= 1f) { Destroy(gameObject); return; }
            if (r) r.widthMultiplier = 1f - t;
            if (r)
            {
                var c = r.startColor; c.a = 1f - t; r.startColor = c;
                var e = r.endColor;   e.a = 1f - t; r.endColor = e;
            }
        }
    }
}
