/*
 * Sweeps five swords around a character body for a given duration, each with a trail on its tip
 * and a thin glowing arc line behind it. Create builds and sizes the pieces, using a smaller,
 * faster configuration for the dash variant. Update places them every frame around the body's
 * core, oriented by the horizontal aim direction. Once the duration passes, the sword meshes,
 * trail emission and arcs are switched off so the trails can fade. The object is destroyed 0.45
 * seconds later, or at once if the body is gone.
 */
using RoR2;
using UnityEngine;

namespace SynthSurvivor
{
    public sealed class SynthDanceVisual : MonoBehaviour
    {
        private static Material trailMaterial;
        private CharacterBody body;
        private float began, duration;
        private bool dash;
        private Transform[] swords = new Transform[5];
        private LineRenderer[] arcs = new LineRenderer[5];
        /// <summary>
        /// The shared trail material is built once by copying the default material of a temporary
        /// SpriteRenderer and giving it a white texture. The temporary object is then destroyed.
        /// </summary>
        private static Material TrailMaterial
        {
            get
            {
                if (!trailMaterial)
                {
                    GameObject proxy = new GameObject("SynthTrailMaterial");
                    SpriteRenderer sprite = proxy.AddComponent<SpriteRenderer>();
                    trailMaterial = new Material(sprite.sharedMaterial);
                    trailMaterial.mainTexture = Texture2D.whiteTexture;
                    Destroy(proxy);
                }
                return trailMaterial;
            }
        }

        public static void Create(CharacterBody body, float duration, bool dash)
        {
            GameObject fx = new GameObject("SynthBladeDanceFx");
            SynthDanceVisual visual = fx.AddComponent<SynthDanceVisual>();
            visual.body = body;
            visual.duration = duration;
            visual.dash = dash;
            visual.began = Time.time;
            for (int index = 0; index < 5; index++)
            {
                visual.swords[index] = SynthVisuals.Sword(fx.transform, "DancingSword" + index, Vector3.zero, Quaternion.identity, dash ? 1.65f : 2.5f);
                float displayedLength = dash ? 1.65f : 2.5f;
                // This overrides the uniform size with flattened proportions. For a dash, 1.65
                // gives (0.66, 1.65, 0.825).
                visual.swords[index].localScale = new Vector3(displayedLength * 0.4f, displayedLength, displayedLength * 0.5f);
                Transform tipholder = new GameObject("BladeTrailTip").transform;
                tipholder.SetParent(visual.swords[index], false);
                // The trail emitter sits 1.05 units up the blade, so the trail follows near the
                // tip rather than the hilt.
                tipholder.localPosition = Vector3.up * 1.05f;
                TrailRenderer trail = tipholder.gameObject.AddComponent<TrailRenderer>();
                trail.time = dash ? 0.25f : 0.42f;
                trail.minVertexDistance = 0.04f; trail.startWidth = 0.22f; trail.endWidth = 0f;
                trail.sharedMaterial = TrailMaterial;
                Gradient g = new Gradient(); g.SetKeys(new[] { new GradientColorKey(new Color(0.95f,0.75f,1f),0), new GradientColorKey(new Color(0.55f,0.15f,1f),1) }, new[] { new GradientAlphaKey(0.9f,0), new GradientAlphaKey(0,1) }); trail.colorGradient = g;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                GameObject arc = new GameObject("BladeArc" + index); arc.transform.SetParent(fx.transform,false); LineRenderer line = arc.AddComponent<LineRenderer>(); line.positionCount=12; line.startWidth=0.035f; line.endWidth=0.005f; line.sharedMaterial=SynthVisuals.Glow; visual.arcs[index]=line;
            }
            // While the arsenal reports surfing, the middle sword, index 2, and its arc are
            // hidden.
            SynthArsenal arsenal = body.GetComponent<SynthArsenal>(); if (arsenal && arsenal.Surfing) { visual.swords[2].gameObject.SetActive(false); visual.arcs[2].gameObject.SetActive(false); }
            SynthTint.Apply(fx);
        }

        private void Update()
        {
            SynthTint.Use(body);
            if (!body || Time.time - began > duration + 0.45f) { Destroy(gameObject); return; }
            if (Time.time - began > duration)
            {
                // Meshes and arcs are hidden and trail emission stops, but the trails keep fading
                // until the object is destroyed 0.45 seconds later.
                for (int index = 0;index<5;index++) { foreach(MeshRenderer renderer in swords[index].GetComponentsInChildren<MeshRenderer>()) renderer.enabled=false; foreach(TrailRenderer trail in swords[index].GetComponentsInChildren<TrailRenderer>()) trail.emitting=false; arcs[index].enabled=false; }
                return;
            }
            float progress = (Time.time - began) / duration;
            // Aim is flattened onto the horizontal plane, so the swords sweep level even when the
            // body aims up or down.
            Quaternion rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up).normalized);
            for (int index = 0; index < 5; index++)
            {
                // In a dash, the fan sweeps once from -0.9 to 0.9 radians, with blades 0.25 apart
                // centred on index 2. Otherwise PingPong(progress * 3, 1) swings them back and
                // forth through ±1.25 radians three times over the duration, spaced 0.13 apart.
                float angle = dash ? Mathf.Lerp(-0.9f, 0.9f, SynthAnimations.Ease(progress)) + (index - 2) * 0.25f : Mathf.Lerp(-1.25f, 1.25f, SynthAnimations.Ease(Mathf.PingPong(progress * 3f, 1f))) + index * 0.13f - 0.26f;
                // The sweep radius is 1.3 for a dash and 3 otherwise. Each blade sits 0.08 higher
                // than the one before, so the blades do not overlap.
                Vector3 bladeLocal = new Vector3(Mathf.Sin(angle) * (dash ? 1.3f : 3f), 0.3f + index * 0.08f, Mathf.Cos(angle) * (dash ? 1.3f : 3f));
                swords[index].position = body.corePosition + rotation * bladeLocal;
                swords[index].rotation = rotation * Quaternion.Euler(90f, angle * Mathf.Rad2Deg + 90f, 0f);
                // Each arc traces 12 points trailing the blade by 0.035 radians each, about 0.385
                // radians in total, at the blade's radius and height.
                for (int point = 0; point < arcs[index].positionCount; point++) { float sample = angle - point * 0.035f; arcs[index].SetPosition(point, body.corePosition + rotation * new Vector3(Mathf.Sin(sample) * (dash ? 1.3f : 3f), bladeLocal.y, Mathf.Cos(sample) * (dash ? 1.3f : 3f))); }
            }
        }
    }
}
