/*
 * Builds and animates the procedural look of the Synth character: lazily cached materials, a sword
 * assembled from lofts, beams and boxes, and a group of five floating swords under the model. Each
 * frame, Update places those swords on an arc around the model. It hides or moves them according
 * to SynthArsenal flags, plays a three-phase slash on the slashing slot, and twitches the ears
 * around a cached rest rotation. Short-lived effect objects (falling greatswords, impact rings,
 * afterimages, a target preview with a ground-hugging outline) destroy themselves on timers.
 * SynthDecoy is a server-spawned body that pulls nearby enemy AI onto itself for two seconds and
 * restores their targets when it is destroyed.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public static class SynthVisuals
    {
        /// <summary>
        /// Backing fields for the materials below; each is created by SynthGeometry.Mat on first
        /// access through its property and reused after that.
        /// </summary>
        private static Material silver, glow, fur;
        public static Material Silver => silver ??= SynthGeometry.Mat("SynthSilver", new Color(.66f, .68f, .75f), false, .4f);
        public static Material Glow => glow ??= SynthGeometry.Mat("SynthMagic", new Color(.65f, .22f, 1), true, .05f);
        private static Material Fur => fur ??= SynthGeometry.Mat("SynthLavenderFur", new Color(.62f, .47f, .79f), false, .05f);

        /// <summary>
        /// All sizes are in the root's local space, so scale enlarges the whole sword uniformly.
        /// The blade runs along local +Y from the crossguard near .22 to the tip at 1.22, with the
        /// pommel near the origin. The value returned is whatever SynthTint.Apply gives back for
        /// the root.
        /// </summary>
        public static Transform Sword(Transform parent, string name, Vector3 position, Quaternion rotation, float scale)
        {
            Transform root = SynthGeometry.Root(parent, name, position, rotation);
            root.localScale = Vector3.one * scale;
            Material dark = SynthGeometry.Dark;
            // Four cross-sections taper the blade from .072 by .02 at the guard to a near-zero
            // point at 1.22.
            SynthGeometry.Loft(root, "SilverBlade",
                new[] { new Vector3(0, .22f, 0), new Vector3(0, .30f, 0), new Vector3(0, 1.02f, 0), new Vector3(0, 1.22f, 0) },
                new[] { new Vector2(.072f, .02f), new Vector2(.078f, .022f), new Vector2(.066f, .018f), new Vector2(.001f, .001f) }, 4, Silver, true);
            // Two thin glowing strips sit just off the front and back faces (z -.021 and +.021 at
            // the base), so the fuller shows from both sides.
            SynthGeometry.Beam(root, "VioletFuller", new Vector3(0, .29f, -.021f), new Vector3(0, 1.04f, -.016f), .016f, .007f, Glow);
            SynthGeometry.Beam(root, "VioletFullerBack", new Vector3(0, .29f, .021f), new Vector3(0, 1.04f, .016f), .016f, .007f, Glow);
            SynthGeometry.Box(root, "Crossguard", new Vector3(0, .215f, 0), new Vector3(.25f, .04f, .058f), dark, Quaternion.identity);
            // Mirrored guard tips: side -1 and 1 place them at x -.135 and +.135 and tilt them by
            // +25 and -25 degrees about Z.
            foreach (int side in new[] { -1, 1 })
                SynthGeometry.Box(root, "GuardTip", new Vector3(side * .135f, .235f, 0), new Vector3(.045f, .06f, .05f), dark, Quaternion.Euler(0, 0, side * -25));
            SynthGeometry.Box(root, "GuardGem", new Vector3(0, .22f, 0), new Vector3(.05f, .05f, .066f), Silver, Quaternion.Euler(0, 0, 45));
            // Three grip segments step down by .052 each (centres .165, .113, .061), each with a
            // silver ring .024 below its centre.
            for (int i = 0; i < 3; i++)
            {
                SynthGeometry.Box(root, "GripSegment", new Vector3(0, .165f - i * .052f, 0), new Vector3(.04f, .044f, .042f), dark, Quaternion.identity);
                SynthGeometry.Box(root, "GripRing", new Vector3(0, .141f - i * .052f, 0), new Vector3(.046f, .008f, .048f), Silver, Quaternion.identity);
            }
            SynthGeometry.Box(root, "Pommel", new Vector3(0, .012f, 0), new Vector3(.06f, .06f, .05f), dark, Quaternion.Euler(0, 0, 45));
            return SynthTint.Apply(root);
        }

        /// <summary>
        /// The root is turned 90 degrees about X, the same rotation Update gives idle swords, so
        /// the lance's +Y geometry is oriented the same way.
        /// </summary>
        public static void Lance(Transform parent)
        {
            Transform root = SynthGeometry.Root(parent, "ArcaneLance", Vector3.zero, Quaternion.Euler(90, 0, 0));
            SynthGeometry.Loft(root, "LanceShaft", new[] { new Vector3(0, -.48f, 0), new Vector3(0, .16f, 0) }, new[] { Vector2.one * .008f, Vector2.one * .018f }, 4, Glow, true);
            SynthGeometry.Loft(root, "LanceHead", new[] { new Vector3(0, .10f, 0), new Vector3(0, .25f, 0), new Vector3(0, .72f, 0) }, new[] { new Vector2(.025f, .012f), new Vector2(.065f, .023f), Vector2.one * .0005f }, 4, Glow, true);
            SynthGeometry.Beam(root, "LanceCore", new Vector3(0, -.32f, 0), new Vector3(0, .56f, 0), .007f, .003f, Silver);
        }

        /// <summary>
        /// A six-sided crystal lofted along Y from point - radius to point + radius, widest at
        /// point and nearly closed at both ends.
        /// </summary>
        public static void Orb(Transform root, Vector3 point, float radius)
        {
            SynthGeometry.Loft(root, "ArcaneCrystal", new[] { point + Vector3.down * radius, point, point + Vector3.up * radius }, new[] { Vector2.one * .001f, Vector2.one * radius, Vector2.one * .001f }, 6, Glow, false);
        }

        /// <summary>
        /// Returns the palm root, not the LoadedBolt child, which sits .025 up and .075 forward of
        /// it.
        /// </summary>
        public static Transform Palm(Transform parent, string name)
        {
            Transform root = SynthGeometry.Root(parent, name, Vector3.zero, Quaternion.identity);
            SynthGeometry.Root(root, "LoadedBolt", new Vector3(0, .025f, .075f), Quaternion.identity);
            return root;
        }

        /// <summary>
        /// The five swords are all created at the origin; Update positions them each frame, and
        /// both Update and SlotPosition address them by child index 0 to 4.
        /// </summary>
        public static void Build(Transform model)
        {
            Transform root = SynthGeometry.Root(model, "SynthFloatingSwords", Vector3.zero, Quaternion.identity);
            for (int i = 0; i < 5; i++) Sword(root, "FloatingSword" + i, Vector3.zero, Quaternion.identity, 1);
        }

        /// <summary>
        /// Returns the third-person orbit position of a slot in world space, or fallback when the
        /// body, model, sword root or slot index is missing or out of range. It matches Update's
        /// third-person orbit without the bob, because the sword root sits at the model origin
        /// unrotated. Example: slot 2 gives angle 0 and local (0, 2.25, -.25); slot 0 gives -64
        /// degrees and about (-1.21, 1.83, -.25).
        /// </summary>
        public static Vector3 SlotPosition(CharacterBody body, int slot, Vector3 fallback)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            Transform root = model ? SynthModel.Find(model, "SynthFloatingSwords") : null;
            if (!root || slot < 0 || slot >= root.childCount) return fallback;
            float angle = (slot - 2) * 32 * Mathf.Deg2Rad;
            return model.TransformPoint(new Vector3(Mathf.Sin(angle) * 1.35f, 1.5f + Mathf.Cos(angle) * .75f, -.25f));
        }

        /// <summary>
        /// Rest rotation of each ear, captured the first time Update sees that ear, so the twitch
        /// is applied on top of the original pose instead of compounding frame after frame.
        /// </summary>
        private static readonly Dictionary<Transform, Quaternion> earRest = new Dictionary<Transform, Quaternion>();

        /// <summary>
        /// Returns the slashing sword's local position and outputs its rotation from the elapsed
        /// fraction of SlashDuration. The divisor is floored at .01 and the result is clamped to
        /// 0..1, so a zero duration yields a finished slash rather than a division by zero.
        /// </summary>
        private static Vector3 SlashPose(SynthArsenal arsenal, bool fps, out Quaternion rotation)
        {
            float progress = Mathf.Clamp01((Time.time - arsenal.SlashStart) / Mathf.Max(.01f, arsenal.SlashDuration));
            int dir = arsenal.SlashDir;
            // For a positive direction the sword rests in slot 0 (-64 degrees), otherwise in slot
            // 4 (+64 degrees). rest uses the same arc formulas as Update for each view.
            int resting = dir > 0 ? 0 : 4;
            float restAngle = (resting - 2) * 32 * Mathf.Deg2Rad;
            Vector3 rest = fps ? new Vector3(Mathf.Sin(restAngle) * 1.05f, 1.72f + Mathf.Cos(restAngle) * .5f, .9f + Mathf.Cos(restAngle) * .18f) : new Vector3(Mathf.Sin(restAngle) * 1.35f, 1.5f + Mathf.Cos(restAngle) * .75f, -.25f);
            Vector3 pivot = fps ? new Vector3(0, 1.32f, .75f) : new Vector3(0, 1.15f, .35f);
            float radius = fps ? .95f : 1.35f;
            // Arc around pivot: the angle runs from 160 to -20 degrees as k goes 0 to 1, x is
            // mirrored by dir, y is flattened to 35% of the radius, and z bulges forward by
            // sin(k·π), peaking at k = .5. Example, third person with dir 1 and k 0: about (-1.27,
            // 1.31, .80).
            System.Func<float, Vector3> offset = k =>
            {
                float angle = Mathf.Lerp(160f, -20f, k) * Mathf.Deg2Rad;
                return pivot + new Vector3(dir * Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * .35f, (fps ? .25f : .45f) + Mathf.Sin(k * Mathf.PI) * (fps ? .55f : .8f));
            };
            // Points the blade's +Y along the same arc angle, with a fixed .35 forward component
            // so the blade leans ahead of the body.
            System.Func<float, Quaternion> facing = k =>
            {
                float angle = Mathf.Lerp(160f, -20f, k) * Mathf.Deg2Rad;
                return Quaternion.FromToRotation(Vector3.up, new Vector3(dir * Mathf.Cos(angle), Mathf.Sin(angle) * .35f, .35f).normalized);
            };
            // Phase limits as fractions of progress: 0 to .32 winds up from rest to the arc start,
            // .32 to .58 sweeps the arc, and the rest returns to rest.
            float windup = .32f, blend = .58f;
            Quaternion fromOrbit = Quaternion.Euler(90, 0, 0);
            if (progress < windup)
            {
                float strike = Mathf.SmoothStep(0, 1, progress / windup);
                rotation = Quaternion.Slerp(fromOrbit, facing(0), strike);
                return Vector3.Lerp(rest, offset(0), strike);
            }
            if (progress < blend)
            {
                // Quadratic ease-out over the sweep window: a raw sweep of .5 becomes .75, so the
                // blade moves fastest at the start of the cut.
                float sweep = (progress - windup) / (blend - windup); sweep = 1 - (1 - sweep) * (1 - sweep);
                rotation = facing(sweep);
                return offset(sweep);
            }
            // The return eases back to the rest slot and to the Euler(90, 0, 0) orbit rotation
            // that Update gives idle swords.
            float returnBlend = Mathf.SmoothStep(0, 1, (progress - blend) / (1 - blend));
            rotation = Quaternion.Slerp(facing(1), fromOrbit, returnBlend);
            return Vector3.Lerp(offset(1), rest, returnBlend);
        }

        /// <summary>
        /// The sword root needs at least five children, as Build creates. Swords are hidden by zero
        /// scale rather than deactivation. The checks run in order and later ones override earlier
        /// ones: the slash block runs last and restores scale, so a slashing sword shows even when
        /// launch, HideUntil, SwapSlot or mirror would hide it. Only the dance, dash, domain and
        /// star flags suppress it.
        /// </summary>
        public static void Update(Transform model, SynthArsenal a, bool fps)
        {
            Transform root = SynthModel.Find(model, "SynthFloatingSwords");
            if (!root) return;
            for (int i = 0; i < 5; i++)
            {
                Transform sword = root.GetChild(i);
                float angle = (i - 2) * 32 * Mathf.Deg2Rad;
                // Slots fan out in 32-degree steps from -64 to +64 degrees. First person uses a
                // tighter, higher arc in front of the view (z from .9), while third person sits
                // behind the body (z -.25).
                Vector3 orbit = fps ? new Vector3(Mathf.Sin(angle) * 1.05f, 1.72f + Mathf.Cos(angle) * .5f, .9f + Mathf.Cos(angle) * .18f) : new Vector3(Mathf.Sin(angle) * 1.35f, 1.5f + Mathf.Cos(angle) * .75f, -.25f);
                // Bob of ±.025 at 1.7 rad/s, phase-shifted by the index so the swords bob out of
                // step.
                sword.localPosition = orbit + Vector3.up * Mathf.Sin(Time.time * 1.7f + i) * .025f;
                sword.localRotation = Quaternion.Euler(90, 0, 0);
                sword.localScale = Vector3.one * (fps ? .53f : .9f);
                if (a && a.SwordLaunch[i] > 0) sword.localScale = Vector3.zero;
                // Surfing hides only the centre sword, slot 2.
                if (a && (a.Dancing || a.Dashing || a.Domain || a.StarActive || Time.time < a.HideUntil || (a.Surfing && i == 2))) sword.localScale = Vector3.zero;
                if (a && a.SwapSlot == i) sword.localScale = Vector3.zero;
                // While MirrorUntil lies in the future, the outer slots 0 and 4 are hidden.
                if (a && Time.time < a.MirrorUntil && (i == 0 || i == 4)) sword.localScale = Vector3.zero;
                // In third person, the ring places all five swords in world space on a radius-3
                // circle 1.1 above RingPoint, 72 degrees apart, spinning at 4 rad/s with their yaw
                // following the angle. Scale is left as the earlier checks set it, so swords
                // hidden there stay hidden.
                if (a && a.RingActive && !fps)
                {
                    float r = Time.time * 4 + i * Mathf.PI * 2 / 5;
                    sword.position = a.RingPoint + new Vector3(Mathf.Cos(r) * 3, 1.1f, Mathf.Sin(r) * 3);
                    sword.rotation = Quaternion.Euler(90, r * Mathf.Rad2Deg, 0);
                }
                else if (a && a.RingActive && fps) sword.localScale = Vector3.zero;
                if (a && a.SlashSlot == i && !a.Dancing && !a.Dashing && !a.Domain && !a.StarActive)
                {
                    Quaternion pose;
                    sword.localPosition = SlashPose(a, fps, out pose);
                    sword.localRotation = pose;
                    // Heavy slashes enlarge the sword by 20% over its normal size for the view.
                    sword.localScale = Vector3.one * (fps ? .53f : .9f) * (a.SlashHeavy ? 1.2f : 1f);
                }
            }
            // Side 1 drives "ear.l" and side -1 drives "ear.r". The phase t advances at .37 per
            // second, with the left ear half a cycle ahead and Perlin noise shifting both. During
            // the first 6% of each cycle, a sine bump tilts the ear by up to 18 degrees about X
            // and 10 about Y; otherwise the ear only rolls ±2 degrees.
            foreach (int side in new[] { -1, 1 })
            {
                Transform ear = SynthModel.Find(model, side > 0 ? "ear.l" : "ear.r");
                if (!ear) continue;
                if (!earRest.TryGetValue(ear, out Quaternion rest)) { rest = ear.localRotation; earRest[ear] = rest; }
                float t = Mathf.Repeat(Time.time * .37f + (side > 0 ? .5f : 0) + Mathf.PerlinNoise(side * 3.1f, Time.time * .1f), 1);
                float tilt = t < .06f ? Mathf.Sin(t / .06f * Mathf.PI) : 0;
                ear.localRotation = rest * Quaternion.Euler(-18 * tilt, side * 10 * tilt, Mathf.Sin(Time.time * 1.3f + side) * 2);
            }
        }

        /// <summary>
        /// Spawns a local copy of the model with every Behaviour and Collider disabled, so it is
        /// inert, and all renderers forced visible. It uses CharacterModel's revealedMaterial, read
        /// by reflection as a static field, or Glow when that value is null. The copy is destroyed
        /// after 2 seconds.
        /// </summary>
        public static void Echo(CharacterBody body)
        {
            GameObject echo = Object.Instantiate(body.modelLocator.modelTransform.gameObject);
            echo.name = "SynthAfterimage";
            foreach (Behaviour component in echo.GetComponentsInChildren<Behaviour>(true)) component.enabled = false;
            foreach (Collider collider in echo.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (Renderer renderer in echo.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                Material revealed = typeof(CharacterModel).GetField("revealedMaterial", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                    .GetValue(null) as Material;
                renderer.sharedMaterial = revealed ? revealed : Glow;
            }
            Object.Destroy(echo, 2);
        }

        public static void Impact(Vector3 point) { SynthImpactPulse.Create(point); }

        /// <summary>
        /// Four blades on a 1.5-unit circle around point at 0, 90, 180 and 270 degrees, starting
        /// .25 s apart (delays 0, .25, .5, .75).
        /// </summary>
        public static void FallingVolley(Vector3 point)
        {
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * .5f;
                SynthFallingBlade.Create(point + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 1.5f, i * .25f);
            }
        }

        /// <summary>
        /// One preview object per body, keyed by the body's instance ID.
        /// </summary>
        private static readonly Dictionary<int, GameObject> previews = new Dictionary<int, GameObject>();

        /// <summary>
        /// With active false, any preview for the body is destroyed and forgotten. Otherwise the
        /// preview is rebuilt if missing or destroyed (Unity's null check on the stored object),
        /// then moved to point and its outline redrawn. The preview is a sword at scale 6, flipped
        /// 180 degrees about X so it hangs tip-down from 13.5 above the target.
        /// </summary>
        public static void Preview(CharacterBody body, Vector3 point, bool active)
        {
            int id = body.GetInstanceID();
            if (!active)
            {
                if (previews.TryGetValue(id, out GameObject old)) { Object.Destroy(old); previews.Remove(id); }
                return;
            }
            if (!previews.TryGetValue(id, out GameObject preview) || !preview)
            {
                preview = new GameObject("SynthStarTarget");
                Sword(preview.transform, "MonumentPreview", new Vector3(0, 13.5f, 0), Quaternion.Euler(180, 0, 0), 6);
                preview.AddComponent<SynthTargetArea>();
                previews[id] = preview;
            }
            preview.transform.position = point;
            preview.GetComponent<SynthTargetArea>().Draw(point);
            SynthTint.Apply(preview);
        }
    }

    /// <summary>
    /// A world-space looped line of 128 points, created in Awake and reshaped by Draw.
    /// </summary>
    public sealed class SynthTargetArea : MonoBehaviour
    {
        private LineRenderer outline;
        private void Awake()
        {
            outline = gameObject.AddComponent<LineRenderer>();
            outline.useWorldSpace = true;
            outline.loop = true;
            outline.positionCount = 128;
            outline.startWidth = outline.endWidth = .07f;
            outline.sharedMaterial = SynthVisuals.Glow;
            outline.startColor = outline.endColor = new Color(.75f, .35f, 1, .9f);
        }

        /// <summary>
        /// Traces a circle of radius 9.75 around centre. Each point is dropped onto world geometry
        /// by a ray cast from 8 units above it, down 24 units, ignoring triggers; on a miss the
        /// point stays at centre height. Hits are lifted .06 above the surface.
        /// </summary>
        public void Draw(Vector3 centre)
        {
            for (int i = 0; i < 128; i++)
            {
                float a = i * Mathf.PI * 2 / 128;
                Vector3 direction = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                float radius = 9.75f;
                Vector3 point = centre + direction * radius;
                if (Physics.Raycast(point + Vector3.up * 8, Vector3.down, out RaycastHit hit, 24, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) point = hit.point;
                outline.SetPosition(i, point + Vector3.up * .06f);
            }
        }
    }

    public sealed class SynthDecoy : MonoBehaviour
    {
        public static GameObject Prefab;
        public CharacterBody Owner;
        private CharacterBody body;
        private float until, scan;
        /// <summary>
        /// Per AI, the custom target and current enemy held before the first redirect, restored in
        /// OnDestroy. An AI's presence in previous marks it as already captured.
        /// </summary>
        private readonly Dictionary<RoR2.CharacterAI.BaseAI, GameObject> oldCustom = new Dictionary<RoR2.CharacterAI.BaseAI, GameObject>();
        private readonly Dictionary<RoR2.CharacterAI.BaseAI, GameObject> previous = new Dictionary<RoR2.CharacterAI.BaseAI, GameObject>();

        /// <summary>
        /// Must run before Spawn, which instantiates Prefab. The clone drops the SynthArsenal,
        /// SynthController and SynthRecall components, gets 1 health with no growth or regen, is
        /// masterless and on the player team, and has every state machine start and stay in Idle.
        /// </summary>
        public static void BuildPrefab()
        {
            Prefab = R2API.PrefabAPI.InstantiateClone(Plugin.BodyPrefab, "SynthEchoDecoyBody", true);
            foreach (MonoBehaviour old in Prefab.GetComponents<MonoBehaviour>())
                if (old is SynthArsenal || old is SynthController || old is SynthRecall) Object.DestroyImmediate(old);
            CharacterBody body = Prefab.GetComponent<CharacterBody>();
            body.baseNameToken = "SYNTH_ECHO_NAME"; body.baseMaxHealth = 1; body.levelMaxHealth = 0; body.baseRegen = body.levelRegen = 0; body.bodyFlags |= CharacterBody.BodyFlags.Masterless;
            TeamComponent team = Prefab.GetComponent<TeamComponent>(); team.teamIndex = TeamIndex.Player;
            foreach (EntityStateMachine state in Prefab.GetComponents<EntityStateMachine>()) { state.initialStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle)); state.mainStateType = state.initialStateType; }
            Prefab.AddComponent<SynthDecoy>();
            R2API.ContentAddition.AddBody(Prefab);
            SynthLocale.Add("SYNTH_ECHO_NAME", "Nachbild");
        }

        /// <summary>
        /// Server only. Owner and team are set before NetworkServer.Spawn, and the first Redirect
        /// runs at once instead of waiting for the first scan. Start assigns body and until again
        /// when it runs.
        /// </summary>
        public static void Spawn(CharacterBody owner)
        {
            if (!NetworkServer.active) return;
            GameObject echo = Object.Instantiate(Prefab, owner.transform.position, owner.transform.rotation);
            echo.GetComponent<SynthDecoy>().Owner = owner;
            echo.GetComponent<TeamComponent>().teamIndex = owner.teamComponent.teamIndex;
            NetworkServer.Spawn(echo);
            SynthDecoy decoy = echo.GetComponent<SynthDecoy>();
            decoy.body = echo.GetComponent<CharacterBody>();
            decoy.until = Time.time + 2f;
            decoy.Redirect();
            SynthTint.Apply(echo);
        }

        /// <summary>
        /// The motor and animator are turned off, so the decoy holds its spawn pose. Only renderers
        /// active in the hierarchy get the revealed (or Glow) material, and the server adds
        /// HiddenInvincibility to the 1-health body.
        /// </summary>
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            until = Time.time + 2f;
            CharacterMotor motor = GetComponent<CharacterMotor>(); if (motor) motor.enabled = false;
            Animator animator = body.modelLocator.modelTransform.GetComponent<Animator>(); if (animator) animator.enabled = false;
            Material revealed = typeof(CharacterModel).GetField("revealedMaterial", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                .GetValue(null) as Material;
            foreach (Renderer renderer in body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true))
                if (renderer.gameObject.activeInHierarchy) { renderer.enabled = true; renderer.forceRenderingOff = false; renderer.sharedMaterial = revealed ? revealed : SynthVisuals.Glow; }
            if (NetworkServer.active) body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        }

        /// <summary>
        /// Server only: the decoy is destroyed once until passes; otherwise targets are rescanned
        /// every .1 s.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (Time.time >= until) { NetworkServer.Destroy(gameObject); return; }
            if (Time.time < scan) return;
            scan = Time.time + .1f;
            Redirect();
        }

        /// <summary>
        /// Considers only living, mastered bodies of other non-neutral teams within 25 units whose
        /// AI is enabled, and nothing at all while Owner is unset. An AI is captured only if it is
        /// targeting the owner or the decoy. On first capture it is skipped if already Taunted;
        /// otherwise its old targets are recorded and Taunted is applied for the decoy's remaining
        /// lifetime (at least .05 s). Captured AIs are re-pointed at the decoy on every scan.
        /// </summary>
        private void Redirect()
        {
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || !other.master || !other.healthComponent || !other.healthComponent.alive || other.teamComponent.teamIndex == body.teamComponent.teamIndex || other.teamComponent.teamIndex == TeamIndex.Neutral || Vector3.Distance(other.corePosition, body.corePosition) > 25) continue;
                RoR2.CharacterAI.BaseAI ai = other.master.GetComponent<RoR2.CharacterAI.BaseAI>();
                if (!ai || !ai.enabled || !Owner) continue;
                GameObject target = ai.currentEnemy.gameObject;
                if (target != Owner.gameObject && target != gameObject && !previous.ContainsKey(ai)) continue;
                if (!previous.ContainsKey(ai))
                {
                    if (other.HasBuff(RoR2.DLC3Content.Buffs.Taunted)) continue;
                    previous[ai] = target;
                    oldCustom[ai] = ai.customTarget.gameObject;
                    other.AddTimedBuff(RoR2.DLC3Content.Buffs.Taunted, Mathf.Max(.05f, until - Time.time));
                }
                ai.customTarget.gameObject = gameObject;
                ai.currentEnemy.gameObject = gameObject;
                ai.enemyAttention = 2;
            }
        }

        /// <summary>
        /// Server only. For each captured AI still alive, currentEnemy and customTarget are
        /// restored only if they still point at the decoy, and Taunted is cleared only in the
        /// customTarget case. enemyAttention is reset to 0 either way.
        /// </summary>
        private void OnDestroy()
        {
            if (!NetworkServer.active) return;
            foreach (KeyValuePair<RoR2.CharacterAI.BaseAI, GameObject> old in previous)
                if (old.Key)
                {
                    if (old.Key.currentEnemy.gameObject == gameObject) old.Key.currentEnemy.gameObject = old.Value;
                    if (old.Key.customTarget.gameObject == gameObject)
                    {
                        old.Key.customTarget.gameObject = oldCustom[old.Key];
                        CharacterBody enemyBody = old.Key.GetComponent<CharacterMaster>().GetBody();
                        if (enemyBody) enemyBody.ClearTimedBuffs(RoR2.DLC3Content.Buffs.Taunted);
                    }
                    old.Key.enemyAttention = 0;
                }
        }
    }

    /// <summary>
    /// Local visual of a greatsword dropping onto a point after a delay, with a trail during the
    /// fall.
    /// </summary>
    public sealed class SynthFallingBlade : MonoBehaviour
    {
        private Vector3 target;
        private float began, delay;
        private Transform sword;
        private LineRenderer trail;
        public static void Create(Vector3 point, float wait)
        {
            GameObject blade = new GameObject("SynthFallingGreatsword");
            SynthFallingBlade component = blade.AddComponent<SynthFallingBlade>();
            component.target = point;component.delay = wait;component.began = Time.time;
            // Flipped 180 degrees and scaled 3.2, so the tip sits about 3.9 below the root; at the
            // final height of 3.5 it ends about .4 below the target.
            component.sword = SynthVisuals.Sword(blade.transform, "Greatsword", Vector3.zero, Quaternion.Euler(180, 0, 0), 3.2f);
            component.trail = blade.AddComponent<LineRenderer>();
            component.trail.positionCount = 2;component.trail.startWidth = .12f;component.trail.endWidth = .025f;component.trail.sharedMaterial = SynthVisuals.Glow;
            // Starts 15.5 above point, the same height Update computes at elapsed 0 (3.5 + 12).
            blade.transform.position = point + Vector3.up * 15.5f;SynthTint.Apply(blade);
        }

        private void Update()
        {
            // Before the delay ends the sword is hidden. It then falls over .35 s with a quadratic
            // ease-in: at half the fall the height is 3.5 + 12·.75 = 12.5. The trail shows only
            // during the fall, and the object is destroyed .7 s after the delay.
            float elapsed = Time.time - began - delay;
            bool showing = elapsed >= 0;
            sword.gameObject.SetActive(showing);
            trail.enabled = showing && elapsed < .35f;
            if (elapsed < 0) return;
            float stage = Mathf.Clamp01(elapsed / .35f);
            transform.position = target + Vector3.up * (3.5f + 12 * (1 - stage * stage));
            trail.SetPosition(0, transform.position + Vector3.up * 4);
            trail.SetPosition(1, sword.TransformPoint(Vector3.up * 1.08f));
            if (elapsed > .7f) Destroy(gameObject);
        }
    }

    /// <summary>
    /// Local ring effect that expands from radius .25 to 5 over .4 s while its width shrinks from
    /// .14 to 0.
    /// </summary>
    public sealed class SynthImpactPulse : MonoBehaviour
    {
        private float began;
        private LineRenderer ring;
        public static void Create(Vector3 point)
        {
            GameObject pulse = new GameObject("SynthSwordImpact");
            pulse.transform.position = point + Vector3.up * .08f;
            SynthImpactPulse component = pulse.AddComponent<SynthImpactPulse>();
            component.began = Time.time;
            component.ring = pulse.AddComponent<LineRenderer>();
            component.ring.useWorldSpace = false;component.ring.loop = true;component.ring.positionCount = 64;component.ring.startWidth = component.ring.endWidth = .14f;component.ring.sharedMaterial = SynthVisuals.Glow;
            SynthTint.Apply(pulse);
        }

        private void Update()
        {
            // Example: at .2 s the stage is .5, the radius 2.625 and the width .07. The object is
            // destroyed once the stage reaches 1.
            float stage = (Time.time - began) / .4f;
            float radius = Mathf.Lerp(.25f, 5, stage);
            for (int i = 0; i < 64; i++)
            {
                float angle = i * Mathf.PI * 2 / 64;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius);
            }
            ring.startWidth = ring.endWidth = .14f * (1 - stage);
            if (stage >= 1) Destroy(gameObject);
        }
    }
}
