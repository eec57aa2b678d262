// Stand-in for the game's own assets: the prefabs, materials and shaders that the plug-in loads by
// address or resource path, built in code as plain content (no scenes, no art). Each carries the
// names and parts the plug-in reads: the survivor body it clones with its skeleton, model, skin and
// state machines, the Commando body and AI master, the Arrow and the Artificer fire bolt with their
// effects, the Void overlay material, the Null safe ward's sphere, and the final boss's body.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>A behaviour of the cloned survivor that the plug-in strips by its name.</summary>
    public class SeekerController : MonoBehaviour { }
    /// <summary>A behaviour of the Arrow that the plug-in strips by its name.</summary>
    public class ProjectileTargetComponent : MonoBehaviour { }

    public static partial class GameContent
    {
        public const int BodyLayer = 8;
        static bool booted;
        static Shader standard, remap;

        /// <summary>Stand-in only: the game starts: its shaders, addressable assets and resources become loadable.</summary>
        public static void Boot()
        {
            if (booted) return;
            booted = true;
            standard = Shader.Declare("Hopoo Games/Deferred/Standard", "_Color", "_MainTex", "_NormalTex", "_NormalStrength", "_EmTex", "_EmColor", "_EmPower",
                "_SpecularStrength", "_SpecularExponent", "_Smoothness", "_FresnelMask", "_FresnelBoost", "_FlowHeightmap", "_FlowHeightRamp", "_FlowEmissionStrength", "_FresnelRamp", "_FresnelOn", "_FlowmapOn", "_FlashColor");
            remap = Shader.Declare("Hopoo Games/FX/Cloud Remap", "_TintColor", "_MainTex", "_RemapTex");
            Shader.Declare("Standard", "_Color", "_MainTex", "_EmissionColor");
            var events = new GameObject("GlobalEventManager"); Engine.Persist(events); events.AddComponent<GlobalEventManager>();
            GameObject seeker = null, commando = null, master = null, arrow = null, fire = null, ward = null;
            Material voidOverlay = null;
            Addressables.Register("RoR2/DLC2/Seeker/SeekerBody.prefab", () => seeker ?? (seeker = SeekerBody()));
            Addressables.Register("RoR2/DLC1/EliteVoid/matEliteVoidOverlay.mat", () => voidOverlay ?? (voidOverlay = new Material(remap) { name = "matEliteVoidOverlay" }));
            Addressables.Register("RoR2/Base/NullSafeWard/NullSafeWard.prefab", () => ward ?? (ward = NullSafeWard()));
            // The Commando built here is a plain body with no SkillLocator or skills, unlike the
            // game's CommandoBody, which carries its four skill slots and their families.
            LegacyResourcesAPI.Register("Prefabs/CharacterBodies/CommandoBody", () => commando ?? (commando = Body("CommandoBody", 110, TeamIndex.Player)));
            LegacyResourcesAPI.Register("Prefabs/CharacterMasters/CommandoMonsterMaster", () => master ?? (master = Master()));
            LegacyResourcesAPI.Register("Prefabs/Projectiles/Arrow", () => arrow ?? (arrow = Arrow()));
            LegacyResourcesAPI.Register("Prefabs/Projectiles/MageFireboltBasic", () => fire ?? (fire = FireBolt()));
            GameObject brother = Body("BrotherHurtBody", 1400, TeamIndex.Monster);
            brother.GetComponent<CharacterBody>().isChampion = true;
            GameBodies.Add(brother);
            GameBodies.Add(Body("DummyBody", 400, TeamIndex.Monster));
        }

        static Material Mat(string name, Color color) { var m = new Material(standard) { name = name }; m.SetColor("_Color", color); return m; }
        static Transform Node(Transform parent, string name, Vector3 local)
        {
            var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = local; return t;
        }

        /// <summary>A plain body prefab: stats, health, team, motor, input, direction, a Body state machine, and a model with one hurt box.</summary>
        public static GameObject Body(string name, float health, TeamIndex team)
        {
            GameObject go = Engine.Prefab(name); go.layer = BodyLayer;
            var body = go.AddComponent<CharacterBody>(); body.baseMaxHealth = health; body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.defaultCrosshairPrefab = Engine.Prefab("StandardCrosshair"); body.preferredPodPrefab = Engine.Prefab("SurvivorPod");
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterDirection>();
            var main = go.AddComponent<EntityStateMachine>(); main.customName = "Body";
            main.initialStateType = main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<CharacterMotor>();
            Transform model = Node(go.transform, "mdl" + name, Vector3.zero);
            go.AddComponent<ModelLocator>().modelTransform = model;
            var cm = model.gameObject.AddComponent<CharacterModel>(); cm.body = body;
            HurtBox(model, go.GetComponent<HealthComponent>(), 0.5f);
            return go;
        }

        static void HurtBox(Transform model, HealthComponent health, float radius)
        {
            Transform box = Node(model, "MainHurtBox", Vector3.up);
            box.gameObject.layer = LayerIndex.entityPrecise.intVal;
            var capsule = box.gameObject.AddComponent<CapsuleCollider>(); capsule.radius = radius; capsule.height = 2f; capsule.isTrigger = true;
            box.gameObject.AddComponent<HurtBox>().healthComponent = health;
        }

        /// <summary>
        /// This master has only a CharacterMaster and a BaseAI, with no AISkillDriver components
        /// and no body prefab set, unlike the game's CommandoMonsterMaster, which names
        /// CommandoBody as its body and picks its skills through such drivers.
        /// </summary>
        static GameObject Master()
        {
            GameObject go = Engine.Prefab("CommandoMonsterMaster");
            go.AddComponent<CharacterMaster>().teamIndex = TeamIndex.Monster;
            go.AddComponent<BaseAI>();
            return go;
        }

        /// <summary>The survivor body the plug-in clones: skeleton, model, skin, skills and state machines.</summary>
        static GameObject SeekerBody()
        {
            GameObject go = Body("SeekerBody", 110, TeamIndex.Player);
            var body = go.GetComponent<CharacterBody>();
            body.bodyFlags = CharacterBody.BodyFlags.HasBackstabPassive;
            go.AddComponent<SeekerController>();
            var bodyMachine = go.GetComponent<EntityStateMachine>();
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Seeker.SeekerStance));
            var weapon = go.AddComponent<EntityStateMachine>(); weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Seeker.SeekerStance));
            go.AddComponent<NetworkStateMachine>().Machines = new[] { bodyMachine, weapon };
            var locator = go.AddComponent<SkillLocator>();
            // Every slot here, including the fifth one that the locator does not reference, shares
            // this one family with a single skill, unlike the game, where each slot of the
            // survivor has its own family of skills.
            var seekerSkill = ScriptableObject.CreateInstance<SkillDef>(); seekerSkill.skillName = "SeekerSpiritPunch";
            var family = ScriptableObject.CreateInstance<SkillFamily>(); family.variants = new[] { new SkillFamily.Variant { skillDef = seekerSkill } };
            GenericSkill Slot() { var s = go.AddComponent<GenericSkill>(); s.Family = family; return s; }
            locator.primary = Slot(); locator.secondary = Slot(); locator.utility = Slot(); locator.special = Slot();
            Slot();
            locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = false, skillNameToken = "SEEKER_PASSIVE_NAME" };

            Transform model = go.GetComponent<ModelLocator>().modelTransform;
            model.name = "mdlSeeker";
            Transform root = Node(model, "Root", Vector3.zero);
            Transform hips = Node(root, "Hips", new Vector3(0, 1f, 0));
            Transform spine1 = Node(hips, "Spine1", new Vector3(0, 0.12f, 0)), spine2 = Node(spine1, "Spine2", new Vector3(0, 0.2f, 0));
            Transform neck = Node(spine2, "Neck", new Vector3(0, 0.25f, 0)), head = Node(neck, "Head", new Vector3(0, 0.1f, 0));
            var hands = new Dictionary<string, Transform>();
            foreach (int side in new[] { -1, 1 })
            {
                string p = side < 0 ? "L_" : "R_";
                Transform clav = Node(spine2, p + "Clav", new Vector3(side * 0.05f, 0.2f, 0));
                Transform upper = Node(clav, p + "Upperarm", new Vector3(side * 0.15f, 0, 0));
                Transform fore = Node(upper, p + "Forearm", new Vector3(side * 0.28f, 0, 0));
                Transform hand = Node(fore, p + "Hand", new Vector3(side * 0.25f, 0, 0)); hands[p] = hand;
                string[] fingers = { "Index", "Middle", "Ring", "Pinky" };
                for (int f = 0; f < 4; f++)
                {
                    Transform joint = Node(hand, p + fingers[f] + "_01", new Vector3(side * 0.08f, 0, 0.03f - f * 0.02f));
                    for (int s = 2; s <= 3; s++) joint = Node(joint, p + fingers[f] + "_0" + s, new Vector3(side * 0.03f, 0, 0));
                }
                Transform thumb = Node(hand, p + "Thumb_01", new Vector3(side * 0.03f, -0.01f, 0.045f));
                for (int s = 2; s <= 3; s++) thumb = Node(thumb, p + "Thumb_0" + s, new Vector3(side * 0.02f, 0, 0.02f));
                Transform thigh = Node(hips, p + "Thigh", new Vector3(side * 0.1f, -0.05f, 0));
                Transform shin = Node(thigh, p + "Shin", new Vector3(0, -0.45f, 0));
                Transform foot = Node(shin, p + "Foot", new Vector3(0, -0.45f, 0));
                Node(foot, p + "Toe", new Vector3(0, -0.05f, 0.12f));
            }
            Transform[] bones = root.GetComponentsInChildren<Transform>(true);
            SkinnedMeshRenderer Skin(string name, Material material)
            {
                Transform node = Node(model, name, Vector3.zero);
                var r = node.gameObject.AddComponent<SkinnedMeshRenderer>();
                var mesh = new Mesh { name = name, vertices = new[] { new Vector3(0, 1, 0), new Vector3(0.1f, 1, 0), new Vector3(0, 1.1f, 0) } };
                mesh.boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = 1, weight0 = 1 }, 3).ToArray();
                mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * node.localToWorldMatrix).ToArray();
                mesh.triangles = new[] { 0, 1, 2 };
                r.sharedMesh = mesh; r.bones = bones; r.rootBone = hips; r.sharedMaterial = material;
                return r;
            }
            var renderers = new Renderer[] { Skin("meshSeekerBody", Mat("matSeeker", new Color(0.8f, 0.7f, 0.6f))), Skin("meshSeekerGlass", Mat("matSeekerGlass", Color.white)),
                Skin("meshSeekerCloth", Mat("matSeekerCloth", new Color(0.2f, 0.3f, 0.6f))), Skin("SeekerPropsLotus", Mat("matSeekerLotus", Color.white)) };
            var cm = model.GetComponent<CharacterModel>();
            cm.baseRendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial }).ToArray();
            var locatorChildren = model.gameObject.AddComponent<ChildLocator>();
            locatorChildren.transformPairs = new[] { ("Base", root), ("Pelvis", hips), ("Stomach", spine1), ("Chest", spine2), ("Head", head), ("HandL", hands["L_"]), ("HandR", hands["R_"]) }
                .Select(p => new ChildLocator.NameTransformPair { name = p.Item1, transform = p.Item2 }).ToArray();
            var rules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>(); rules.name = "idrsSeeker";
            rules.keyAssetRuleGroups = new[] { ("Chest", new Vector3(0, 0.1f, -0.2f)), ("Pelvis", new Vector3(0, 0, 0.15f)), ("Head", new Vector3(0, 0.2f, 0)) }
                .Select(p => new ItemDisplayRuleSet.KeyAssetRuleGroup { displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { ruleType = ItemDisplayRuleType.ParentedPrefab, childName = p.Item1, localPos = p.Item2, localScale = Vector3.one } } } }).ToArray();
            cm.itemDisplayRuleSet = rules;
            var animator = model.gameObject.AddComponent<Animator>();
            var controller = new RuntimeAnimatorController { name = "animSeeker", parameterNames = new[] { "isMoving", "isGrounded", "isSprinting", "forwardSpeed", "rightSpeed", "walkSpeed", "FireGauntlet.playbackRate" } };
            animator.runtimeAnimatorController = controller;
            var skins = model.gameObject.AddComponent<ModelSkinController>();
            var param = ScriptableObject.CreateInstance<SkinDefParams>();
            param.rendererInfos = cm.baseRendererInfos;
            param.meshReplacements = renderers.OfType<SkinnedMeshRenderer>().Select(r => new SkinDefParams.MeshReplacement { renderer = r, mesh = r.sharedMesh }).ToArray();
            param.gameObjectActivations = new SkinDefParams.GameObjectActivation[0];
            var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = "skinSeekerDefault"; skin.rootObject = model.gameObject; skin.skinDefParams = param;
            skins.skins = new[] { skin };
            skins.animatorControllerRef = new AssetOrDirectReference<RuntimeAnimatorController> { directRef = controller };
            return go;
        }

        static GameObject Projectile(string name, float radius)
        {
            GameObject go = Engine.Prefab(name); go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamFilter>();
            go.AddComponent<ProjectileController>();
            go.AddComponent<ProjectileDamage>();
            go.AddComponent<ProjectileSimple>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>().radius = radius;
            return go;
        }

        static GameObject Effect(string name, Color tint)
        {
            GameObject fx = Engine.Prefab(name);
            var m = new Material(remap) { name = "mat" + name }; m.SetColor("_TintColor", tint); m.SetTexture("_RemapTex", Texture2D.whiteTexture);
            fx.AddComponent<MeshRenderer>().sharedMaterial = m;
            var ps = fx.AddComponent<ParticleSystem>(); var main = ps.main; main.startColor = new ParticleSystem.MinMaxGradient(tint);
            fx.AddComponent<Light>().color = tint;
            return fx;
        }

        static GameObject Arrow()
        {
            GameObject go = Projectile("Arrow", 0.2f);
            go.AddComponent<ProjectileSingleTargetImpact>();
            go.AddComponent<ProjectileTargetComponent>();
            go.GetComponent<ProjectileController>().ghostPrefab = Effect("ArrowGhost", Color.white);
            return go;
        }

        static GameObject FireBolt()
        {
            GameObject go = Projectile("MageFireboltBasic", 0.3f);
            go.GetComponent<ProjectileSimple>().desiredForwardSpeed = 80;
            GameObject ghost = Effect("MageFireboltGhost", new Color(1f, 0.5f, 0.2f));
            ghost.AddComponent<ProjectileGhostController>();
            go.GetComponent<ProjectileController>().ghostPrefab = ghost;
            var explosion = go.AddComponent<ProjectileImpactExplosion>();
            explosion.blastRadius = 0.5f;
            explosion.impactEffect = Effect("OmniExplosionVFXFireball", new Color(1f, 0.6f, 0.1f));
            explosion.expiredEffect = Effect("FireballExpired", new Color(1f, 0.6f, 0.1f));
            go.GetComponent<ProjectileDamage>().damageType = DamageType.IgniteOnHit;
            return go;
        }

        static GameObject NullSafeWard()
        {
            GameObject go = Engine.Prefab("NullSafeWard");
            Transform sphere = Node(go.transform, "IndicatorSphere", Vector3.zero);
            var m = new Material(remap) { name = "matNullSafeWardSphere" }; m.SetColor("_TintColor", new Color(0.2f, 0.3f, 0.8f, 0.3f));
            sphere.gameObject.AddComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }
    }
}
