/*
 * Turns a survivor prefab's model into the Synth model once, then re-poses that model every frame.
 * BuildWorld runs on the prefab: it replays the first base skin, hides or recolours renderers, and
 * adds the body asset, visuals, cloth simulations and palm crossbows. It then rebuilds the
 * renderer list and a single default skin, and attaches a SynthModel component. At runtime, Start
 * resolves the body and controller and creates two SynthArm solvers. LateUpdate, at execution
 * order 9000, layers body turns, tail and ear wag and arm IK over the animated skeleton. Bones are
 * looked up by readable names through Find, which falls back to engine names from a shared alias
 * table.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
namespace SynthSurvivor
{
    /// <summary>Finds authored bones in the Bandit model by readable body-chain names.</summary>
    [DefaultExecutionOrder(9000)]
    public sealed class SynthModel : MonoBehaviour
    {
        /// <summary>
        /// Readable-to-engine bone names, built once when the class loads. For example,
        /// "upper_arm.l" maps to "L_Upperarm" and "finger2.3.r" maps to "R_Middle_03".
        /// </summary>
        static readonly Dictionary<string, string> Alias = BuildAlias();
        /// <summary>
        /// Blend weights that BodyPose eases toward 0 or 1 with MoveTowards, so poses fade rather
        /// than snap. feralPhase is this instance's own gait clock, which Late advances.
        /// </summary>
        private float surfWeight, domainWeight, feralWeight, feralPhase;
        /// <summary>
        /// The gait phase of the model being posed: each SynthModel advances its own and sets this
        /// before posing.
        /// </summary>
        public static float FeralPhase;
        /// <summary>
        /// Head-local direction that matched the model's forward on the first Dab frame. It is
        /// captured once, guarded by dabFaceKnown, so every later Dab turn measures from the same
        /// face axis.
        /// </summary>
        private Vector3 dabFace;
        private bool dabFaceKnown;
        /// <summary>
        /// When set, BodyPose applies nothing, Wag skips the nearby-player check and Late never
        /// requests arm IK.
        /// </summary>
        public bool Display;
        /// <summary>
        /// Bind-pose local rotations of thigh and calf bones, cached on first use by the feral pose
        /// so the bind-pose search in BindLocal runs once per bone.
        /// </summary>
        readonly Dictionary<Transform, Quaternion> legRest = new();
        /// <summary>
        /// Weight of the solved arms against the captured animator arms. It rises at 10 per second
        /// toward 1 for IK motions and falls at 5 per second toward 0.
        /// </summary>
        private float armIk;
        /// <summary>
        /// Size factor derived from the right shoulder height. Late measures it once while it is
        /// still zero; it scales arm targets, hip drops and fixed hand positions.
        /// </summary>
        private float scale;
        private float sprintW, airW;
        /// <summary>
        /// Exponentially smoothed hand targets and rotations. smoothReady seeds them from the first
        /// frame's targets so the hands do not sweep in from the origin.
        /// </summary>
        private Vector3 smoothRight, smoothLeft;
        private Quaternion smoothRightRot, smoothLeftRot;
        private bool smoothReady;
        public Transform RightCrossbow; public Transform LeftCrossbow;
        /// <summary>
        /// Tail bones swung by ground speed at the end of Late, and only when both are assigned.
        /// </summary>
        public Transform TailLeft; public Transform TailRight;
        /// <summary>
        /// Arm solvers created in StartInner; Late stops after the visuals and wag until both
        /// exist.
        /// </summary>
        SynthArm right, left;
        RoR2.CharacterModel characterModel;
        RoR2.CharacterBody body;
        SynthController control;
        /// <summary>Finds a bone by its readable name, falling back to the engine hierarchy name.
        /// The fallback keeps vanilla skinned bodies working when a model keeps the original engine names.</summary>
        public static Transform Find(Transform root, string name)
        {
            // The first pass matches the exact name, including inactive children, so a hierarchy
            // that already uses readable names wins over the alias.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            // The second pass runs only when the name has an alias; for example, "pelvis" then
            // looks for "Hips". Names with no alias and no match return null.
            if (Alias.TryGetValue(name, out var engine))
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == engine) return t;
            return null;
        }
        static Dictionary<string, string> BuildAlias()
        {
            // Central bones: "ROOT" and "base" both map to "Root", and "head" and "hat" both map
            // to "Head".
            var result = new Dictionary<string, string>
            {
                ["ROOT"] = "Root", ["base"] = "Root", ["pelvis"] = "Hips",
                ["stomach"] = "Spine1", ["chest"] = "Spine2", ["neck"] = "Neck",
                ["head"] = "Head", ["hat"] = "Head"
            };
            // Both sides get the same limb set; only the suffix (".l" or ".r") and the engine
            // prefix (L_ or R_) differ.
            foreach (var side in new[] { "l", "r" })
            {
                var prefix = side == "l" ? "L_" : "R_";
                result["clavicle." + side] = prefix + "Clav";
                result["upper_arm." + side] = prefix + "Upperarm";
                result["lower_arm." + side] = prefix + "Forearm";
                result["hand." + side] = prefix + "Hand";
                result["thigh." + side] = prefix + "Thigh";
                result["calf." + side] = prefix + "Shin";
                result["foot." + side] = prefix + "Foot";
                result["toe." + side] = prefix + "Toe";
                // Fingers are numbered from 1, so finger1 is Index and finger4 is Pinky. Each
                // finger has three segments written as _01 to _03.
                var names = new[] { "Index", "Middle", "Ring", "Pinky" };
                for (var i = 0; i < 4; i++)
                    for (var segment = 1; segment <= 3; segment++)
                        result["finger" + (i + 1) + "." + segment + "." + side] = prefix + names[i] + "_0" + segment;
                for (var segment = 1; segment <= 3; segment++)
                    result["thumb." + segment + "." + side] = prefix + "Thumb_0" + segment;
            }
            // 8 central entries plus 23 per side (8 limb bones, 12 finger segments, 3 thumb
            // segments) give 54 entries.
            return result;
        }
        /// <summary>
        /// Engine-to-readable map, filled lazily on the first Logical call.
        /// </summary>
        static Dictionary<string, string> reverse;
        /// <summary>
        /// Returns the readable name for an engine name, or the input unchanged when no alias maps
        /// to it.
        /// </summary>
        public static string Logical(string name)
        {
            if (reverse == null)
            {
                reverse = new Dictionary<string, string>();
                // Several readable names can share one engine name; the first one enumerated is
                // kept. For example, "Root" maps back to whichever of "ROOT" and "base" comes
                // first.
                foreach (var pair in Alias)
                    if (!reverse.ContainsKey(pair.Value)) reverse[pair.Value] = pair.Key;
            }
            return reverse.TryGetValue(name, out var logical) ? logical : name;
        }
        public static bool IsBodyMesh(string name) { return name == "meshSeekerBody"; }
        /// <summary>
        /// Renderers whose names match these patterns are switched off in BuildWorld and left out
        /// of the renderer infos.
        /// </summary>
        static bool Hidden(string name)
        {
            return name.StartsWith("Bandit") || name == "meshSeekerGlass" || name == "meshSeekerCloth" || name.StartsWith("SeekerProps") || name.Contains("Lotus");
        }
        /// <summary>
        /// One-time prefab setup whose steps depend on earlier ones. The base skin must be applied
        /// before its materials are copied. Coat roots come from SynthBodyAsset.Build before the
        /// coat cloth reads them. Renderer infos are gathered last, so renderers added by the body,
        /// visuals and crossbows are included.
        /// </summary>
        public static void BuildWorld(GameObject prefab)
        {
            var locator = prefab.GetComponent<ModelLocator>(); var model = locator.modelTransform;
            model.name = "mdlSynth";
            var skins = model.GetComponent<ModelSkinController>();
            // Applies the first skin directly so the base meshes and materials are in place before
            // they are copied below.
            if (skins && skins.skins.Length > 0)
            {
                LoadBaseSkin(skins.skins[0], model);
                var animator = model.GetComponent<Animator>();
                // WaitForCompletion blocks until the addressable animator controller has loaded.
                if (animator && skins.animatorControllerRef != null) animator.runtimeAnimatorController = skins.animatorControllerRef.WaitForCompletion();
            }
            var itemModel = model.GetComponent<RoR2.CharacterModel>();
            var baseRenderers = model.GetComponentsInChildren<Renderer>(true);
            // The first renderer that has a material seeds the shared geometry template, as a copy
            // so later edits leave the source material alone.
            foreach (var r in baseRenderers)
                if (r.sharedMaterial) { SynthGeometry.Template = new Material(r.sharedMaterial); SynthBodyAsset.Plain(SynthGeometry.Template); break; }
            foreach (var r in baseRenderers)
            {
                // Hidden renderers are deactivated. Every other renderer gets its own material
                // copy below.
                if (Hidden(r.name)) r.gameObject.SetActive(false);
                else
                {
                    // Only the explicitly retained body path becomes visible.
                    if (IsBodyMesh(r.name))
                        for (var walk = r.transform; walk && walk != model; walk = walk.parent)
                            walk.gameObject.SetActive(true);
                    // Per-renderer copies, named "Synth_" plus the renderer name, keep each tint
                    // local to its renderer.
                    var material = new Material(r.sharedMaterial);
                    material.name = "Synth_" + r.name;
                    SynthBodyAsset.Plain(material);
                    if (r is SkinnedMeshRenderer)
                    {
                        // The base mesh shows no face.
                        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
                        if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
                    }
                    // Tint by name: "Coat" gets a dark red and takes precedence, "Arms" gets one
                    // near-black tone, and every other renderer gets a slightly lighter near-black
                    // tone.
                    if (material.HasProperty("_Color")) material.SetColor("_Color", r.name.Contains("Coat") ? new Color(0.3f, 0.045f, 0.095f) : r.name.Contains("Arms") ? new Color(0.075f, 0.07f, 0.085f) : new Color(0.085f, 0.08f, 0.095f));
                    r.sharedMaterial = material;
                }
            }
            // Only body-mesh renderers are prepared, after their material has already been
            // replaced.
            foreach (var r in baseRenderers) if (IsBodyMesh(r.name)) SynthArmMesh.Prepare(r);
            // Arrow displays lose their renderers outright and are then deactivated, so
            // reactivating them later draws nothing.
            foreach (var name in new[] { "ArrowDisplay", "ClusterArrowDisplay" })
            {
                var arrow = Find(model, name);
                if (!arrow) continue;
                foreach (var rend in arrow.GetComponentsInChildren<Renderer>(true)) DestroyImmediate(rend);
                arrow.gameObject.SetActive(false);
            }
            // The runtime poser is handed the CharacterModel here; StartInner fetches it again
            // from the same object.
            var synthModel = model.gameObject.AddComponent<SynthModel>();
            synthModel.characterModel = itemModel;
            SynthBodyAsset.Build(model);
            SynthVisuals.Build(model);
            // Item displays on chest, stomach, pelvis or base that sit more than 0.04 behind their
            // bone on z get an offset of (0, 0, -0.1). For example, pos.z -0.1 against bone.z 0
            // qualifies. All other displays get zero.
            ItemDisplayFix.Apply(model, (child, pos, bone) => (child.Contains("Chest") || child.Contains("Stomach") || child.Contains("Pelvis") || child == "Base") && pos.z < bone.z - 0.04f ? new Vector3(0, 0, -0.1f) : Vector3.zero);
            var tail = model.gameObject.AddComponent<SynthCloth>();
            // Wag later finds this simulation by its first root being "tail.0", so this root name
            // links the two.
            tail.Roots = new[] { "tail.0" };
            tail.Stiffness = 0.045f; tail.Gravity = 0.22f; tail.Damping = 0.1f; tail.TipLength = 0.12f;
            tail.Wind = 0.002f;
            // The fur tail yields to the legs it rests against rather than passing through.
            tail.Colliders = new[] { "thigh.l", "calf.l", "thigh.r", "calf.r" };
            tail.ColliderRadius = 0.09f; tail.Thickness = 0.1f;
            // The ponytail points down as a pendulum.
            var ponytail = model.gameObject.AddComponent<SynthCloth>();
            ponytail.Roots = new[] { "pony.0" };
            ponytail.Stiffness = 0.04f; ponytail.Gravity = 0.45f; ponytail.Damping = 0.09f; ponytail.TipLength = 0.1f;
            // No colliders, so the ponytail swings without leg contact.
            ponytail.Colliders = new string[0];
            // The coat tails yield to the legs they share the model with
            var coat = model.gameObject.AddComponent<SynthCloth>();
            // A single simulation drives every coat root produced by SynthBodyAsset.Build above.
            coat.Roots = SynthBodyAsset.CoatRoots.ToArray();
            coat.Colliders = new[] { "thigh.l", "calf.l", "calf.l", "foot.l", "thigh.r", "calf.r", "calf.r", "foot.r" };
            coat.TipLength = 0.25f;
            // Crossbows are created at each palm, scaled to 0.8, and then placed between the thumb
            // and little-finger bases.
            synthModel.RightCrossbow = SynthVisuals.Palm(Find(model, "hand.r"), "SynthCrossbowRight");
            synthModel.LeftCrossbow = SynthVisuals.Palm(Find(model, "hand.l"), "SynthCrossbowLeft");
            foreach (var weapon in new[] { synthModel.RightCrossbow, synthModel.LeftCrossbow }) weapon.localScale = Vector3.one * 0.8f;
            // With bow set to true, the grip-frame rotation is replaced by one pointing along the
            // fingers.
            AlignEquipment(model, synthModel.RightCrossbow, ".r", true);
            AlignEquipment(model, synthModel.LeftCrossbow, ".l", true);
            // Rebuilt from every renderer now under the model, skipping particle renderers and
            // hidden names, with shadows on and overlays allowed.
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || Hidden(r.name)) continue;
                infos.Add(new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false });
            }
            itemModel.baseRendererInfos = infos.ToArray();
            if (skins)
            {
                // Replaces the skin list with one default skin. Its params reuse the renderer
                // infos and record each renderer's current mesh, so applying the skin reproduces
                // the model as built here.
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "SynthDefault"; skin.nameToken = "SYNTH_SKIN_NAME"; skin.icon = SynthIcons.Make(7); skin.rootObject = model.gameObject;
                skin.baseSkins = new SkinDef[0];
                var param = ScriptableObject.CreateInstance<SkinDefParams>();
                // Fills each null instance array on the params with an empty array before the real
                // arrays are assigned.
                InitArrays(param);
                param.rendererInfos = itemModel.baseRendererInfos;
                var meshes = new List<SkinDefParams.MeshReplacement>();
                foreach (var info in itemModel.baseRendererInfos)
                {
                    var skinned = info.renderer as SkinnedMeshRenderer;
                    var filter = info.renderer.GetComponent<MeshFilter>();
                    // Takes the mesh from a skinned renderer first, otherwise from a MeshFilter.
                    // Renderers with neither are left out of the mesh replacements.
                    var mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                    if (mesh) meshes.Add(new SkinDefParams.MeshReplacement { renderer = info.renderer, mesh = mesh });
                }
                param.meshReplacements = meshes.ToArray();
                // The same params object serves as both the plain and the optimized params.
                skin.skinDefParams = param; skin.optimizedSkinDefParams = param;
                InitArrays(skin);
                skins.skins = new[] { skin };
                // SynthSkins.Build is given InitArrays as a callback alongside the default skin.
                SynthSkins.Build(model, skins, itemModel, skin, InitArrays);
            }
        }
        /// <summary>
        /// Prefers a directly referenced asset. Otherwise it loads the addressable synchronously
        /// when its key is valid, and returns null when neither is available.
        /// </summary>
        static T Load<T>(AssetReferenceT<T> address, T direct) where T : UnityEngine.Object
        {
            if (direct) return direct;
            return address != null && address.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<T>(address.RuntimeKey).WaitForCompletion() : null;
        }
        /// <summary>
        /// Replays a skin's activations, materials and meshes onto this model by matching object
        /// names through Find rather than using the skin's references. Entries whose object is not
        /// found are skipped.
        /// </summary>
        static void LoadBaseSkin(SkinDef skin, Transform model)
        {
            var baseParams = Load(skin.skinDefParamsAddress, skin.skinDefParams);
            // With no params there is nothing to replay; the exception propagates out of
            // BuildWorld.
            if (!baseParams) throw new Exception("Bandit base skin data unavailable");
            // Activations that spawn a prefab are skipped; only existing objects are toggled on or
            // off.
            foreach (var a in baseParams.gameObjectActivations)
                if (a.gameObject && !a.spawnPrefabOnModelObject)
                {
                    var target = Find(model, a.gameObject.name);
                    if (target) target.gameObject.SetActive(a.shouldActivate);
                }
            foreach (var info in baseParams.rendererInfos)
            {
                if (!info.renderer) continue;
                var target = Find(model, info.renderer.name);
                if (target)
                {
                    var renderer = target.GetComponent<Renderer>();
                    if (renderer) renderer.sharedMaterial = Load(info.defaultMaterialAddress, info.defaultMaterial);
                }
            }
            foreach (var replacement in baseParams.meshReplacements)
            {
                if (!replacement.renderer) continue;
                var target = Find(model, replacement.renderer.name); if (!target) continue;
                var mesh = Load(replacement.meshAddress, replacement.mesh);
                var skinned = target.GetComponent<SkinnedMeshRenderer>();
                // Meshes go to a skinned renderer when there is one, otherwise to a MeshFilter on
                // the same object.
                if (skinned) skinned.sharedMesh = mesh;
                else
                {
                    var filter = target.GetComponent<MeshFilter>();
                    if (filter) filter.sharedMesh = mesh;
                }
            }
        }
        /// <summary>
        /// Reflects over public and non-public fields and skips statics. Only arrays that are still
        /// null are replaced, so filled arrays keep their contents.
        /// </summary>
        static void InitArrays(object value)
        {
            foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsStatic && field.FieldType.IsArray && field.GetValue(value) == null) field.SetValue(value, Array.CreateInstance(field.FieldType.GetElementType(), 0));
        }
        static Mesh WithoutHead(SkinnedMeshRenderer source)
        {
            var mesh = UnityEngine.Object.Instantiate(source.sharedMesh);
            mesh.name = "SynthBodyBase";
            var weights = mesh.boneWeights;
            var keep = new bool[weights.Length];
            for (var i = 0; i < weights.Length; i++)
            {
                var weight = weights[i];
                var head = 0f;
                foreach (var entry in new[] { new KeyValuePair<int, float>(weight.boneIndex0, weight.weight0), new KeyValuePair<int, float>(weight.boneIndex1, weight.weight1), new KeyValuePair<int, float>(weight.boneIndex2, weight.weight2), new KeyValuePair<int, float>(weight.boneIndex3, weight.weight3) })
                    if (entry.Key < source.bones.Length && source.bones[entry.Key] && (source.bones[entry.Key].name == "head" || source.bones[entry.Key].name == "hat")) head += entry.Value;
                keep[i] = head < 0.4f;
            }
            for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                var triangles = mesh.GetTriangles(submesh);
                var kept = new List<int>();
                for (var i = 0; i < triangles.Length; i += 3)
                    if (keep[triangles[i]] && keep[triangles[i + 1]] && keep[triangles[i + 2]]) kept.AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 2] });
                mesh.SetTriangles(kept, submesh);
            }
            return mesh;
        }
        /// <summary>
        /// Builds a hand frame from finger bones. "across" runs from the little-finger base to the
        /// thumb, "forward" runs from the hand to the index base, and their cross product is the
        /// palm normal, negated for ".l". LookRotation points along that normal with "across" as
        /// up. All four bones must exist, since their positions are read directly.
        /// </summary>
        public static Quaternion GripFrame(Transform model, string side)
        {
            var hand = Find(model, "hand" + side); var thumb = Find(model, "thumb.1" + side);
            var little = Find(model, "finger4.1" + side); var index = Find(model, "finger2.1" + side);
            var across = (thumb.position - little.position).normalized;
            var forward = (index.position - hand.position).normalized;
            var palm = Vector3.Cross(across, forward).normalized;
            if (side == ".l") palm = -palm;
            return Quaternion.LookRotation(palm, across);
        }
        /// <summary>
        /// Places the equipment midway between the thumb and little-finger bases, then shifts it
        /// 15% of the hand-to-index vector toward the fingers. For example, thumb (0,0,0), little
        /// (0.1,0,0) and hand-to-index (0,0,0.1) give (0.05, 0, 0.015).
        /// </summary>
        static void AlignEquipment(Transform model, Transform equipment, string side, bool bow = false)
        {
            var hand = Find(model, "hand" + side); var thumb = Find(model, "thumb.1" + side);
            var little = Find(model, "finger4.1" + side); var index = Find(model, "finger2.1" + side);
            equipment.position = (thumb.position + little.position) * 0.5f + (index.position - hand.position) * 0.15f;
            equipment.rotation = GripFrame(model, side);
            // With bow set, the grip frame is overwritten by a rotation along the hand-to-index
            // direction that uses the model's up.
            if (bow) equipment.rotation = Quaternion.LookRotation((index.position - hand.position).normalized, model.up);
        }
        /// <summary>
        /// Adds surf, feral and Domain turns on top of the animated pose, each scaled by an eased
        /// weight. It returns the extra yaw that surfing gives the hands: 24 degrees at full
        /// weight, 0 when Display is set.
        /// </summary>
        float BodyPose(string motion, float t, SynthArsenal a)
        {
            if (Display) return 0f;
            // Surfing fades out during the Domain motion. At 5 per second, going from zero to full
            // weight takes 0.2 seconds.
            surfWeight = Mathf.MoveTowards(surfWeight, a && a.Surfing && motion != "Domain" ? 1 : 0, Time.deltaTime * 5f);
            var domain = a && a.Domain;
            domainWeight = Mathf.MoveTowards(domainWeight, domain ? 1 : 0, Time.deltaTime * 8f);
            var surfYaw = 0f;
            var root = Find(transform, "base");
            if (surfWeight > 0f)
            {
                var f = SynthAnimations.Ease(surfWeight);
                var roll = Mathf.Sin(Time.time * 2.1f) * 3f;
                // "level" is the model rotation yawed by the surf turn, so torso, head and leg
                // turns are made about axes that are already turned.
                var level = transform.rotation * Quaternion.Euler(0f, 62f * f, 0f);
                Turn(root, Quaternion.Euler(0f, 62f * f, 0f), transform.rotation);
                // Lowers the root by 0.11 times scale at full weight.
                if (root) root.position -= transform.up * 0.11f * f * scale;
                Turn(Find(transform, "stomach"), Quaternion.Euler(8f * f, -14f * f, roll * f), level);
                Turn(Find(transform, "chest"), Quaternion.Euler(4f * f, -22f * f, 0f), level);
                Turn(Find(transform, "head"), Quaternion.Euler(-6f * f, -24f * f, 0f), level);
                foreach (var side in new[] { ".l", ".r" })
                {
                    // The sign mirrors the sideways tilts: +1 for the left leg, -1 for the right.
                    var sign = side == ".l" ? 1 : -1;
                    Turn(Find(transform, "thigh" + side), Quaternion.Euler(-32f * f, 0f, sign * 6f * f), level);
                    Turn(Find(transform, "calf" + side), Quaternion.Euler(48f * f, 0f, 0f), level);
                    Turn(Find(transform, "foot" + side), Quaternion.Euler(-16f * f, sign * -20f * f, 0f), level);
                }
                surfYaw += 24f * f;
            }
            feralWeight = Mathf.MoveTowards(feralWeight, a && a.Feral ? 1 : 0, Time.deltaTime * 6f);
            if (feralWeight > 0f)
            {
                var f = SynthAnimations.Ease(feralWeight);
                // "push" oscillates twice per gait cycle, adding a hip bob and an opposing stomach
                // and chest rock.
                var push = Mathf.Sin(FeralPhase * 2f) * f;
                foreach (var side in new[] { ".l", ".r" })
                {
                    var thigh = Find(transform, "thigh" + side);
                    var calf = Find(transform, "calf" + side);
                    // The right leg runs half a cycle behind the left, so the legs alternate.
                    var swing = Mathf.Sin(FeralPhase + (side == ".r" ? Mathf.PI : 0f));
                    // At full weight, thigh and calf are first pulled 60% of the way toward their
                    // bind-pose local rotation, so the feral turns start mostly from that pose
                    // rather than the animator's.
                    if (thigh) { if (!legRest.ContainsKey(thigh)) legRest[thigh] = BindLocal(thigh); thigh.localRotation = Quaternion.Slerp(thigh.localRotation, legRest[thigh], 0.6f * f); }
                    if (calf) { if (!legRest.ContainsKey(calf)) legRest[calf] = BindLocal(calf); calf.localRotation = Quaternion.Slerp(calf.localRotation, legRest[calf], 0.6f * f); }
                    Turn(thigh, Quaternion.Euler((-FeralTune.ThighForward.Value + FeralTune.LegStride.Value * swing) * f, 0f, 0f), transform.rotation);
                    // The knee bends up to 18 extra degrees while swing is negative. For example,
                    // swing -1 adds 18 and swing 0.5 adds nothing.
                    Turn(calf, Quaternion.Euler((FeralTune.KneeBend.Value + 18f * Mathf.Max(0f, -swing)) * f, 0f, 0f), transform.rotation);
                }
                if (root) root.position -= transform.up * (FeralTune.HipDrop.Value + 0.035f * push) * f * scale;
                var lean = FeralTune.TorsoBend.Value;
                // The torso lean is split 52% to the stomach and 48% to the chest, with small
                // opposing yaws that follow the gait.
                Turn(Find(transform, "stomach"), Quaternion.Euler(lean * 0.52f * f + 2f * push, 3f * Mathf.Sin(FeralPhase) * f, 0f), transform.rotation);
                Turn(Find(transform, "chest"), Quaternion.Euler(lean * 0.48f * f - 2f * push, -5f * Mathf.Sin(FeralPhase) * f, 0f), transform.rotation);
                Turn(Find(transform, "head"), Quaternion.Euler(-FeralTune.HeadUp.Value * f, 4f * Mathf.Sin(FeralPhase) * f, 0f), transform.rotation);
            }
            if (motion == "Domain")
            {
                // "x" rises through Ease over progress 0 to 0.1 and falls over 0.9 to 1, shaping a
                // brief chest and head nod.
                var x = SynthAnimations.Ease(t / 0.1f) * (1 - SynthAnimations.Ease((t - 0.9f) / 0.1f));
                Turn(Find(transform, "chest"), Quaternion.Euler(5f * x, 0f, 0f), transform.rotation);
                Turn(Find(transform, "head"), Quaternion.Euler(16f * x, 0f, 0f), transform.rotation);
            }
            return surfYaw;
        }
        Transform[] spine;
        Quaternion[] spineBind;
        Transform meshNode;
        void Neutral()
        {
            if (spine == null)
            {
                var huntress = Find(transform, "HuntressMesh");
                var skinned = huntress ? huntress.GetComponent<SkinnedMeshRenderer>() : null;
                var names = new[] { "stomach", "chest", "head" };
                spine = new Transform[names.Length];
                spineBind = new Quaternion[names.Length];
                meshNode = huntress;
                if (skinned && skinned.sharedMesh)
                {
                    var binds = skinned.sharedMesh.bindposes;
                    for (var i = 0; i < names.Length; i++)
                    {
                        spine[i] = Find(transform, names[i]);
                        for (var b = 0; b < skinned.bones.Length && b < binds.Length; b++)
                            if (skinned.bones[b] == spine[i])
                            {
                                var world = binds[b].inverse;
                                spineBind[i] = Quaternion.LookRotation(world.GetColumn(2), world.GetColumn(1));
                            }
                    }
                }
            }
            if (!meshNode) return;
            var inherit = new[] { 0.85f, 0.9f, 0.9f };
            for (var i = 0; i < spine.Length; i++)
            {
                if (!spine[i]) continue;
                var target = meshNode.rotation * spineBind[i];
                spine[i].rotation = Quaternion.Slerp(spine[i].rotation, target, inherit[i]);
            }
        }
        /// <summary>
        /// Computes hand targets in model space for a four-legged gait. Each hand hangs below its
        /// shoulder toward ArmHeight, swings forward and back with the phase, and lifts while the
        /// sine of its phase is negative.
        /// </summary>
        void FeralArms(ref Vector3 r, ref Vector3 l, ref Quaternion rr, ref Quaternion lr)
        {
            // Targets are divided by s because Late multiplies every target by scale afterward. A
            // zero scale falls back to 1.
            var s = scale > 0f ? scale : 1f;
            for (var side = -1; side <= 1; side += 2)
            {
                var tag = side > 0 ? ".r" : ".l";
                var upper = Find(transform, "upper_arm" + tag);
                var lower = Find(transform, "lower_arm" + tag);
                var hand = Find(transform, "hand" + tag);
                if (!upper || !lower || !hand) continue;
                // Limb lengths are unscaled so the local-space output survives the scale applied below.
                var len = (Vector3.Distance(upper.position, lower.position) + Vector3.Distance(lower.position, hand.position)) / Mathf.Max(0.01f, transform.lossyScale.y);
                var shoulder = transform.InverseTransformPoint(upper.position) / Mathf.Max(0.01f, transform.lossyScale.y);
                // The left arm runs half a cycle apart from the right.
                var phase = FeralPhase + (side > 0 ? 0f : Mathf.PI);
                var swing = Mathf.Cos(phase);
                var bounce = Mathf.Max(0f, -Mathf.Sin(phase));
                var handHeight = 0.06f + FeralTune.ArmHeight.Value;
                // The drop is at least 0.1 and at most 98% of arm length. For example, shoulder.y
                // 1.6, handHeight 0.3 and len 0.9 give drop = min(0.882, 1.3) = 0.882.
                var drop = Mathf.Min(len * 0.98f, Mathf.Max(0.1f, shoulder.y - handHeight));
                var target = new Vector3(shoulder.x * FeralTune.ArmSpread.Value, shoulder.y - drop + bounce * len * 0.35f, shoulder.z + 0.12f + swing * len * FeralTune.ArmReach.Value);
                // Pitch swings between 30 and 90 degrees with the gait.
                var pitch = 60f + 30f * swing;
                var rot = Quaternion.Euler(pitch, 0f, -side * 8f);
                if (side > 0) { r = target / s; rr = rot; } else { l = target / s; lr = rot; }
            }
        }
        /// <summary>
        /// Recovers a bone's bind-pose rotation relative to its parent from the HuntressMesh bind
        /// poses. Each inverse bind matrix yields a world orientation from its z and y columns, and
        /// inverse(parent) times child gives the local rotation. It falls back to the current local
        /// rotation when the mesh, the bone or its parent is not found.
        /// </summary>
        Quaternion BindLocal(Transform bone)
        {
            var huntress = Find(transform, "HuntressMesh");
            var skinned = huntress ? huntress.GetComponent<SkinnedMeshRenderer>() : null;
            if (!skinned || !skinned.sharedMesh) return bone.localRotation;
            var binds = skinned.sharedMesh.bindposes;
            Quaternion? world = null, parentWorld = null;
            for (var b = 0; b < skinned.bones.Length && b < binds.Length; b++)
            {
                var inverse = binds[b].inverse;
                var orientation = Quaternion.LookRotation(inverse.GetColumn(2), inverse.GetColumn(1));
                if (skinned.bones[b] == bone) world = orientation;
                else if (skinned.bones[b] == bone.parent) parentWorld = orientation;
            }
            if (world == null || parentWorld == null) return bone.localRotation;
            return Quaternion.Inverse(parentWorld.Value) * world.Value;
        }
        /// <summary>The turn is conjugated into the frame before it is applied.</summary>
        void Turn(Transform bone, Quaternion delta, Quaternion frame)
        {
            if (!bone) return;
            // With an identity frame the bone is simply pre-rotated by delta in world space; with
            // a yawed frame, delta's axes are those of the yawed frame.
            bone.rotation = frame * delta * Quaternion.Inverse(frame) * bone.rotation;
        }
        void Start()
        {
            SynthTint.Use(body);
            try { StartInner(); }
            catch (Exception error) { if (!startLogged) { startLogged = true; Debug.LogError("[Synth] Arm setup failed: " + error); } }
        }
        static bool startLogged;
        /// <summary>
        /// The body comes from the CharacterModel when it has one, otherwise from a parent; the
        /// controller is looked up on that body.
        /// </summary>
        void StartInner()
        {
            characterModel = GetComponent<RoR2.CharacterModel>();
            body = characterModel ? characterModel.body : null;
            if (!body) body = GetComponentInParent<RoR2.CharacterBody>();
            control = body ? body.GetComponent<SynthController>() : null;
            right = new SynthArm(transform, ".r", RightCrossbow);
            left = new SynthArm(transform, ".l", LeftCrossbow);
        }
        /// <summary>One set of hand animations for the world model and the first-person arm.</summary>
        public static void AnimateWeapons(Transform right, Transform left, SynthController control, string motion, float t)
        {
            FireEquipment(right, control);
            FireEquipment(left, control);
            for (var hand = 0; hand < 2; hand++)
            {
                var cycle = 0f; float stroke = 0.6f; var active = false;
                // A hand animates while the current time falls inside its HandStart plus
                // HandDuration window. cycle is the fraction elapsed; for example, 0.15 seconds
                // into a 0.3 second shot gives 0.5.
                if (control != null && control.HandDuration[hand] > 0f)
                {
                    var since = Time.time - control.HandStart[hand];
                    if (since >= 0f && since < control.HandDuration[hand]) { cycle = since / control.HandDuration[hand]; active = true; }
                }
                // Motion overrides: Volley drives both hands, Night only the controller's motion
                // hand, and Impale only hand 0, each with its own stroke.
                if (motion == "Volley") { cycle = t; stroke = 0.35f; active = true; }
                if (motion == "Night" && control != null && control.MotionHand == hand) { cycle = t; stroke = 0.2f; active = true; }
                if (motion == "Impale" && hand == 0) { cycle = t; stroke = 0.38f; active = true; }
                // Hand 0 is the right bow. An inactive hand is passed a cycle of 0.
                SynthAnimations.Crossbow(hand == 0 ? right : left, active ? cycle : 0f, stroke);
            }
        }
        /// <summary>
        /// Creates the flame child lazily the first time burning is seen, copying the bow's layer
        /// to every flame child. Afterward it only toggles the flames, and only when the state
        /// differs.
        /// </summary>
        static void FireEquipment(Transform bow, SynthController control)
        {
            if (!bow || !control) return;
            var burning = HunterKit.Burning(control.GetComponent<RoR2.CharacterBody>());
            var flames = bow.Find("WildHuntFlames");
            if (!flames && burning)
            {
                flames = SynthGeometry.Root(bow, "WildHuntFlames", new Vector3(0, 0.1f, 0.35f), Quaternion.identity);
                SynthFireVisual.Create(flames, false);
                foreach (var child in flames.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = bow.gameObject.layer;
            }
            if (flames && flames.gameObject.activeSelf != burning) flames.gameObject.SetActive(burning);
        }
        void LateUpdate()
        {
            SynthTint.Use(body);
            try { Late(); }
            catch (Exception error) { if (!lateLogged) { lateLogged = true; Debug.LogError("[Synth] Pose update failed: " + error); } }
        }
        static bool lateLogged;
        SynthCloth tailCloth;
        float wag; float nextNear; bool near;
        /// <summary>
        /// Rechecks nearby players at most four times a second. "near" means another player's body
        /// core lies within 4.5 units, since 20.25 is the squared distance.
        /// </summary>
        void Wag()
        {
            // Cached on first find through the "tail.0" root set in BuildWorld.
            if (!tailCloth)
                foreach (var cloth in GetComponents<SynthCloth>())
                    if (cloth.Roots.Length > 0 && cloth.Roots[0] == "tail.0") tailCloth = cloth;
            if (Time.time >= nextNear)
            {
                nextNear = Time.time + 0.25f; near = false;
                if (body && !Display)
                    foreach (var master in PlayerCharacterMasterController.instances)
                    {
                        var other = master && master.master ? master.master.GetBody() : null;
                        if (!other || other == body) continue;
                        if ((other.corePosition - body.corePosition).sqrMagnitude < 20.25f) { near = true; break; }
                    }
            }
            // The wag rises at 2.5 per second and falls at 1.2, so it lingers after players part.
            wag = Mathf.MoveTowards(wag, near ? 1 : 0, Time.deltaTime * (near ? 2.5f : 1.2f));
            // The feral weight suppresses the wag and sets the tail droop by the same amount.
            if (tailCloth) { tailCloth.Wag = wag * (1 - feralWeight); tailCloth.Droop = feralWeight; }
            if (wag > 0.01f)
                foreach (var sign in new[] { -1, 1 })
                {
                    // sign +1 picks ear.l and -1 picks ear.r, giving the two ears offset phases
                    // and mirrored tilts.
                    var ear = Find(transform, sign > 0 ? "ear.l" : "ear.r");
                    if (ear) ear.localRotation *= Quaternion.Euler(Mathf.Sin(Time.time * 16f + sign) * 9f * wag, 0f, sign * Mathf.Sin(Time.time * 9f) * 6f * wag);
                }
        }
        /// <summary>
        /// Per-frame pipeline, in order: choose the motion, advance the gait, apply body turns,
        /// build and smooth hand targets, solve the arms, blend with the captured pose, then apply
        /// the Dab head turn and tail swing.
        /// </summary>
        void Late()
        {
            SynthVisuals.Update(transform, body ? body.GetComponent<SynthArsenal>() : null, false);
            Wag();
            if (right == null || left == null) return;
            var motion = control ? control.Motion : "Idle";
            // "t" is motion progress from 0 to 1. With no controller it is 1, so the motion
            // becomes Idle.
            var t = control ? Mathf.Clamp01((Time.time - control.MotionStart) / Mathf.Max(0.01f, control.MotionDuration)) : 1f;
            if (t >= 1f) motion = "Idle";
            var arsenal = body ? body.GetComponent<SynthArsenal>() : null;
            // Surf is checked first, so it wins over Feral when both are active.
            if (motion == "Idle" && arsenal && arsenal.Surfing) motion = "Surf";
            if (motion == "Idle" && arsenal && arsenal.Feral) motion = "Feral";
            if (arsenal && arsenal.Feral)
            {
                var speed = body && body.characterMotor ? new Vector3(body.characterMotor.velocity.x, 0f, body.characterMotor.velocity.z).magnitude : 0f;
                // The gait rate grows with horizontal speed. For example, at 10 units per second
                // it is (2.5 + 5.5) = 8 radians per second times Gait.
                feralPhase += Time.deltaTime * (2.5f + speed * 0.55f) * FeralTune.Gait.Value;
            }
            // Publishes this instance's phase before posing, since FeralArms and BodyPose read the
            // static.
            FeralPhase = feralPhase;
            var surfYaw = BodyPose(motion, t, arsenal);
            var rightTarget = SynthAnimations.Rest(1, false);
            var leftTarget = SynthAnimations.Rest(-1, false);
            var rot = SynthAnimations.RestRotation(1);
            var lrot = SynthAnimations.RestRotation(-1);
            SynthAnimations.Apply(motion, t, control ? control.MotionHand : 0, false, control, true, ref rightTarget, ref leftTarget, ref rot, ref lrot);
            if (motion == "Feral") FeralArms(ref rightTarget, ref leftTarget, ref rot, ref lrot);
            AnimateWeapons(RightCrossbow, LeftCrossbow, control, motion, t);
            var grounded = !body || !body.characterMotor || body.characterMotor.isGrounded;
            sprintW = Mathf.MoveTowards(sprintW, body && body.isSprinting ? 1 : 0, Time.deltaTime * 4f);
            airW = Mathf.MoveTowards(airW, grounded ? 0 : 1, Time.deltaTime * 4f);
            // Only these motions ask for solved arms; every other motion fades the IK out toward
            // the animator's arms.
            var solved = !Display && (motion == "Dab" || motion == "Surf" || motion == "Domain" || motion == "Dive" || motion == "BladeDance" || motion == "SlashL" || motion == "SlashR" || motion == "Feral" || motion == "SixSeven") ? 1f : 0f;
            armIk = Mathf.MoveTowards(armIk, solved, Time.deltaTime * (solved > armIk ? 10f : 5f));
            // Captured before solving, so Blend can mix back toward the animator pose.
            var restoreRight = right.Capture(); var restoreLeft = left.Capture();
            // Measured once from the right shoulder height. For example, a shoulder at 2.0 gives
            // 2.0 / 1.671 ≈ 1.20, and results are clamped to between 0.6 and 1.3.
            if (scale <= 0f) { var upper = Find(transform, "upper_arm.r"); scale = upper ? Mathf.Clamp(transform.InverseTransformPoint(upper.position).y / 1.671f, 0.6f, 1.3f) : 1f; }
            rightTarget *= scale; leftTarget *= scale;
            if (!smoothReady) { smoothRight = rightTarget; smoothLeft = leftTarget; smoothRightRot = rot; smoothLeftRot = lrot; smoothReady = true; }
            // Frame-rate-independent smoothing. At 60 fps, blend = 1 - e^(-0.467) ≈ 0.37.
            var blend = 1f - Mathf.Exp(-28f * Time.deltaTime);
            smoothRight = Vector3.Lerp(smoothRight, rightTarget, blend); smoothLeft = Vector3.Lerp(smoothLeft, leftTarget, blend);
            smoothRightRot = Quaternion.Slerp(smoothRightRot, rot, blend); smoothLeftRot = Quaternion.Slerp(smoothLeftRot, lrot, blend);
            rightTarget = smoothRight; leftTarget = smoothLeft; rot = smoothRightRot; lrot = smoothLeftRot;
            // The surf yaw is applied after smoothing, so it reaches the hands without the
            // lag.
            if (surfYaw != 0f) { var drift = Quaternion.Euler(0f, surfYaw, 0f); rightTarget = drift * rightTarget; leftTarget = drift * leftTarget; rot = drift * rot; lrot = drift * lrot; }
            if (motion == "SixSeven")
            {
                // The hands bob in opposite directions at 2.1 cycles per second.
                var wave = Mathf.Sin(Time.time * Mathf.PI * 2f * 2.1f);
                var outward = Quaternion.LookRotation(transform.forward, -transform.up);
                right.Solve(transform.TransformPoint(new Vector3(0.3f, 1.12f + 0.13f * wave, 0.4f) * scale), outward, transform.TransformPoint(new Vector3(0.65f, 0.95f, -0.25f) * scale), 0f);
                left.Solve(transform.TransformPoint(new Vector3(-0.3f, 1.12f - 0.13f * wave, 0.4f) * scale), outward, transform.TransformPoint(new Vector3(-0.65f, 0.95f, -0.25f) * scale), 0f);
            }
            else if (motion == "Dab")
            {
                // Both hands share one rotation that points along the model's up-right diagonal.
                var up = transform.TransformDirection(new Vector3(0.7f, 0.7f, 0.0f).normalized);
                var reach = Quaternion.LookRotation(up, transform.forward);
                right.Solve(transform.TransformPoint(new Vector3(1f, 2.15f, -0.02f) * scale), reach, transform.TransformPoint(new Vector3(0.55f, 1.2f, -0.35f) * scale), 0f);
                left.Solve(transform.TransformPoint(new Vector3(0.12f, 1.74f, 0.3f) * scale), reach, transform.TransformPoint(new Vector3(-0.05f, 1.6f, 0.9f) * scale), 0f);
            }
            else
            {
                // Default path: smoothed model-space targets become world points, with fist
                // amounts taken from SynthAnimations.Fist.
                right.Solve(transform.TransformPoint(rightTarget), transform.rotation * rot, transform.TransformPoint(new Vector3(0.6f, 0.9f, -0.1f) * scale), SynthAnimations.Fist(control, 0));
                left.Solve(transform.TransformPoint(leftTarget), transform.rotation * lrot, transform.TransformPoint(new Vector3(-0.6f, 0.9f, -0.1f) * scale), SynthAnimations.Fist(control, 1));
            }
            // Each solve is mixed with its captured pose by the armIk weight, so switching motions
            // eases instead of popping.
            right.Blend(restoreRight, armIk);
            left.Blend(restoreLeft, armIk);
            if (motion == "Dab")
            {
                var head = Find(transform, "head");
                var forearm = Find(transform, "lower_arm.l");
                if (head && forearm)
                {
                    if (!dabFaceKnown) { dabFaceKnown = true; dabFace = head.InverseTransformDirection(transform.forward); }
                    // The turn ramps in over the first 12% of the motion and out over the last
                    // 15%. For example, t = 0.06 gives 0.5.
                    var amount = Mathf.Clamp01(Mathf.Min(t / 0.12f, (1f - t) / 0.15f));
                    var fore = head.TransformDirection(dabFace);
                    var toward = (forearm.position + transform.forward * 0.04f * transform.lossyScale.y - head.position).normalized;
                    // Turns the head so its stored face axis points at the left forearm, nudged
                    // slightly forward.
                    head.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(fore, toward), amount) * head.rotation;
                }
            }
            if (TailLeft && TailRight)
            {
                var speed = body && body.characterMotor ? Vector3.ProjectOnPlane(body.characterMotor.velocity, Vector3.up).magnitude : 0f;
                // The tails lean back 1.3 degrees per unit of horizontal speed, and their flutter
                // amplitude stops growing at a speed of 10.
                TailLeft.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 7f) * Mathf.Min(10f, speed) * 0.7f + speed * 1.3f, 0f, Mathf.Sin(Time.time * 3f) * 2f);
                TailRight.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 7f + 1f) * Mathf.Min(10f, speed) * 0.7f + speed * 1.3f, 0f, -Mathf.Sin(Time.time * 3f) * 2f);
            }
        }
    }
}
