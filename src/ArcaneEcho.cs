/*
 * Arcane Echo starts the arsenal's echo and leaves a glowing copy of the body's model where the
 * cast began. Both the echo and the ghost get the same four-second Life. The cast also asks
 * SynthMomentum for a rush, which only the server adds, and the authority returns to the main
 * state after 0.1 seconds. The ghost is a standalone object that owns a cloned, frozen model and
 * one private material. Each frame it bobs and pulses the clone, shrinks it over the last half
 * second, then plays an impact and destroys itself, and its material goes with it.
 */
using System.Reflection;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using R2API.Utils;
using Object = UnityEngine.Object;

namespace SynthSurvivor
{
    /// Arkanes Echo: starts the echo, leaves a ghost behind where you were and grants a short rush.
    public sealed class ArcaneEchoCast : SynthCast
    {
        /// <summary>
        /// Passed both to the arsenal's echo and to the ghost, so the two get the same lifetime in
        /// seconds.
        /// </summary>
        public const float Life = 4f;
        public const float BoltShare = 0.75f;
        public const float SlashShare = 0.75f;

        public override void OnEnter()
        {
            base.OnEnter();
            arsenal.EchoStart(Life);
            SynthEchoGhost.Create(characterBody, Life);
            Util.PlaySound("Play_huntress_shift_end", gameObject);
            SynthMomentum.Rush(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority leaves the state; the cast itself runs once in OnEnter.
            if (isAuthority && fixedAge >= 0.1f)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    /// The ghost of Arkanes Echo: a copy of the body's model that bobs and pulses where it was left, then fades.
    public sealed class SynthEchoGhost : MonoBehaviour
    {
        GameObject ghost;
        float began;
        float life;
        CharacterBody owner;
        Material mat;

        public static void Create(CharacterBody owner, float life)
        {
            Transform model = owner.modelLocator ? owner.modelLocator.modelTransform : null;
            // A body with no model gets no ghost, and no impact plays.
            if (!model) return;
            GameObject go = new GameObject("SynthArcaneEcho");
            SynthEchoGhost e = go.AddComponent<SynthEchoGhost>();
            e.owner = owner;
            e.began = Time.time;
            e.life = life;
            // The clone keeps the model's world pose, and re-parenting with true keeps that world
            // position.
            e.ghost = Instantiate(model.gameObject, model.position, model.rotation);
            e.ghost.name = "SynthArcaneEchoModel";
            e.ghost.transform.SetParent(go.transform, true);
            // Every script on the clone is turned off so it cannot act for the body.
            foreach (Behaviour b in e.ghost.GetComponentsInChildren<Behaviour>(true))
            {
                if (b is Animator) continue;
                b.enabled = false;
            }
            // Animators are turned off too, so the bones keep the pose they were cloned in.
            foreach (Animator animator in e.ghost.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (Collider c in e.ghost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // GetValue(null) reads the field as a static; when it yields no Material the ghost
            // falls back to SynthVisuals.Glow.
            Material revealed = typeof(CharacterModel).GetField("revealedMaterial", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null) as Material;
            // A new Material is made so OnDestroy can destroy it without touching the shared one.
            e.mat = new Material(revealed ? revealed : SynthVisuals.Glow);
            foreach (Renderer r in e.ghost.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
                r.forceRenderingOff = false;
                // One slot per existing material, all filled with the ghost material, so every
                // submesh draws with it.
                Material[] m = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < m.Length; i++) m[i] = e.mat;
                r.sharedMaterials = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            SynthVisuals.Impact(owner.corePosition);
            SynthTint.Apply(go);
        }

        void Update()
        {
            float t = Time.time - began;
            if (t > life)
            {
                // The impact plays one unit above the clone, or at the holder if the clone is
                // gone.
                SynthVisuals.Impact(ghost ? ghost.transform.position + Vector3.up : transform.position);
                Destroy(gameObject);
                return;
            }
            if (ghost)
            {
                // Each frame nudges the clone up or down by at most 0.0015 units along a sine.
                ghost.transform.position += Vector3.up * Mathf.Sin(Time.time * 2.5f) * 0.0015f;
                // Fade stays 1 until the last half second, then falls to 0; with Life 4 and t =
                // 3.75 it is 0.5.
                float fade = t > life - 0.5f ? (life - t) / 0.5f : 1f;
                // A ±3% pulse times a shrink from full size to 0.85; at fade 0.5 the base scale is
                // 0.925.
                ghost.transform.localScale = Vector3.one * (1f + 0.03f * Mathf.Sin(Time.time * 9f)) * Mathf.Lerp(0.85f, 1f, fade);
            }
        }

        // The ghost's own material goes with it.
        void OnDestroy() { if (mat) Destroy(mat); }
    }
}
