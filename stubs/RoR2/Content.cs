// Stand-in for the game's content, catalogs, runs and models (RoR2 assembly): survivor, body,
// buff, unlockable, difficulty, rule and artifact catalogs, the application's load and fixed-update
// events, the run, skins and the character model, LegacyResourcesAPI, the AI's targets, and the
// few UI types the plug-in names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName, nameToken;
        public Sprite achievementIcon;
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        public static event Action onFixedUpdate;
        static bool hooked;
        /// <summary>Stand-in only: the game finishes loading: the catalogs are filled, then onLoad fires.</summary>
        public static void FinishLoading()
        {
            GameContent.Catalogs();
            if (!hooked) { hooked = true; Engine.BeforeFixedUpdate += () => onFixedUpdate?.Invoke(); }
            onLoad?.Invoke();
        }
    }

    public static class BuffCatalog
    {
        internal static readonly List<BuffDef> defs = new List<BuffDef>();
        public static BuffDef GetBuffDef(BuffIndex i) => (int)i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        internal static void Add(BuffDef def) { if (def.buffIndex != BuffIndex.None) return; def.buffIndex = (BuffIndex)defs.Count; defs.Add(def); }
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        public static BodyIndex FindBodyIndex(string name) { int i = bodies.FindIndex(b => b && b.name == name); return (BodyIndex)i; }
        public static GameObject GetBodyPrefab(BodyIndex i) => (int)i >= 0 && (int)i < bodies.Count ? bodies[(int)i] : null;
        internal static void Add(GameObject body)
        {
            if (bodies.Contains(body)) return;
            bodies.Add(body);
            body.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)(bodies.Count - 1);
        }
    }


    public static class UnlockableCatalog
    {
        internal static readonly List<UnlockableDef> defs = new List<UnlockableDef>();
        public static UnlockableDef GetUnlockableDef(string name) => defs.FirstOrDefault(d => d.cachedName == name);
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
    public class DifficultyDef { public string nameToken; public float scalingValue = 1; public DifficultyDef(float scaling, string nameToken) { scalingValue = scaling; this.nameToken = nameToken; } }
    public static class DifficultyCatalog
    {
        static readonly List<DifficultyDef> defs = new List<DifficultyDef> { new DifficultyDef(1, "DIFFICULTY_EASY_NAME"), new DifficultyDef(2, "DIFFICULTY_NORMAL_NAME"), new DifficultyDef(3, "DIFFICULTY_HARD_NAME") };
        public static DifficultyDef GetDifficultyDef(DifficultyIndex i) => (int)i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        /// <summary>Stand-in only: registers a difficulty as another plug-in would, and returns its index.</summary>
        public static DifficultyIndex Register(DifficultyDef def) { defs.Add(def); return (DifficultyIndex)(defs.Count - 1); }
    }

    public class RuleDef
    {
        public string globalName;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public RuleDef(string globalName) { this.globalName = globalName; }
        public RuleChoiceDef AddChoice(string localName) { var c = new RuleChoiceDef { localName = localName, ruleDef = this }; choices.Add(c); return c; }
    }
    public class RuleChoiceDef { public string localName; public RuleDef ruleDef; }
    public static class RuleCatalog
    {
        static readonly List<RuleDef> rules = new List<RuleDef>();
        public static RuleDef FindRuleDef(string globalName) => rules.FirstOrDefault(r => r.globalName == globalName);
        /// <summary>Stand-in only: registers a rule as another plug-in would.</summary>
        public static void Register(RuleDef rule) => rules.Add(rule);
    }
    public class RuleBook
    {
        readonly Dictionary<RuleDef, RuleChoiceDef> chosen = new Dictionary<RuleDef, RuleChoiceDef>();
        /// <summary>
        /// A rule with no applied choice gives its first choice here. The game's rule book falls
        /// back to the rule's default choice instead.
        /// </summary>
        public RuleChoiceDef GetRuleChoice(RuleDef rule) => chosen.TryGetValue(rule, out var c) ? c : rule.choices.FirstOrDefault();
        public void ApplyChoice(RuleChoiceDef choice) => chosen[choice.ruleDef] = choice;
    }

    public enum ArtifactIndex { None = -1 }
    public class ArtifactDef : ScriptableObject { public string cachedName; public ArtifactIndex artifactIndex = ArtifactIndex.None; }
    public static class ArtifactCatalog
    {
        static readonly List<ArtifactDef> defs = new List<ArtifactDef>();
        public static int artifactCount => defs.Count;
        public static ArtifactDef GetArtifactDef(ArtifactIndex i) => (int)i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        /// <summary>Stand-in only: registers an artifact.</summary>
        public static void Register(ArtifactDef def) { def.artifactIndex = (ArtifactIndex)defs.Count; defs.Add(def); }
    }
    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance;
        readonly HashSet<ArtifactDef> on = new HashSet<ArtifactDef>();
        void Awake() { instance = this; }
        public bool IsArtifactEnabled(ArtifactDef def) => on.Contains(def);
        public void SetArtifactEnabled(ArtifactDef def, bool enabled) { if (enabled) on.Add(def); else on.Remove(def); }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public RuleBook ruleBook = new RuleBook();
        void Awake() { instance = this; }
        void Start() { onRunStartGlobal?.Invoke(this); }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        /// <summary>
        /// This event is never raised in the stub. In the game, it fires when a teleporter finishes
        /// charging.
        /// </summary>
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Cloak = Make("bdCloak", false), Entangle = Make("bdEntangle", false), HiddenInvincibility = Make("bdHiddenInvincibility", false);
        }
        internal static BuffDef Make(string name, bool stack) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = name; b.canStack = stack; return b; }
    }
    public static class DLC3Content
    {
        public static class Buffs { public static readonly BuffDef Taunted = RoR2Content.Make("bdTaunted", false); }
    }

    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, Func<UnityEngine.Object>> assets = new Dictionary<string, Func<UnityEngine.Object>>();
        /// <summary>Stand-in only: the game's content registers each resource path it serves.</summary>
        public static void Register(string path, Func<UnityEngine.Object> load) => assets[path] = load;
        public static T Load<T>(string path) where T : UnityEngine.Object => assets.TryGetValue(path, out var load) ? load() as T : null;
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; public AssetReferenceT<Mesh> meshAddress; }
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; public bool spawnPrefabOnModelObject; }
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public GameObjectActivation[] gameObjectActivations;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams, optimizedSkinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        /// <summary>Puts the skin's materials, meshes and activations on a model copy (matched by path from the root object).</summary>
        public void Apply(GameObject model)
        {
            // This stub applies only this skin's own parameters and ignores baseSkins and
            // skinDefParamsAddress. The game also merges in the base skins' changes and applies
            // minion and projectile ghost replacements.
            SkinDefParams p = optimizedSkinDefParams ? optimizedSkinDefParams : skinDefParams;
            if (!p) return;
            Transform Map(Component c) => c && rootObject ? Path(model.transform, rootObject.transform, c.transform) : null;
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var info in p.rendererInfos ?? new CharacterModel.RendererInfo[0])
            {
                Transform t = Map(info.renderer); Renderer r = t ? t.GetComponent<Renderer>() : null;
                if (!r) continue;
                var copy = info; copy.renderer = r; infos.Add(copy);
                r.sharedMaterial = info.defaultMaterial;
            }
            foreach (var m in p.meshReplacements ?? new SkinDefParams.MeshReplacement[0])
            {
                Transform t = Map(m.renderer); if (!t) continue;
                if (t.GetComponent<SkinnedMeshRenderer>() is SkinnedMeshRenderer s && s) s.sharedMesh = m.mesh;
                else if (t.GetComponent<MeshFilter>() is MeshFilter f && f) f.sharedMesh = m.mesh;
            }
            foreach (var a in p.gameObjectActivations ?? new SkinDefParams.GameObjectActivation[0])
            { Transform t = a.gameObject ? Path(model.transform, rootObject.transform, a.gameObject.transform) : null; if (t) t.gameObject.SetActive(a.shouldActivate); }
            CharacterModel cm = model.GetComponent<CharacterModel>();
            if (cm && infos.Count > 0) cm.baseRendererInfos = infos.ToArray();
        }
        /// <summary>The node in a copy of the root's hierarchy that stands where the given node stands under the root.</summary>
        static Transform Path(Transform target, Transform root, Transform node)
        {
            if (node == null || !node.IsChildOf(root)) return null;
            var steps = new List<int>();
            for (Transform t = node; t != root; t = t.parent)
            {
                int i = 0; while (t.parent.GetChild(i) != t) i++;
                steps.Insert(0, i);
            }
            foreach (int i in steps) { if (i >= target.childCount) return null; target = target.GetChild(i); }
            return target;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
        public AssetOrDirectReference<RuntimeAnimatorController> animatorControllerRef;
        /// <summary>A body's model wears the skin its body was given (the loadout's skin).</summary>
        void Start() { CharacterModel model = GetComponent<CharacterModel>(); if (model && model.body) ApplySkin((int)model.body.skinIndex); }
        public void ApplySkin(int index)
        {
            if (index < 0 || index >= skins.Length) return;
            currentSkinIndex = index;
            skins[index].Apply(gameObject);
        }
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }
    [Serializable] public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }
    [Serializable] public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }
    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable] public struct KeyAssetRuleGroup { public UnityEngine.Object keyAsset; public DisplayRuleGroup displayRuleGroup; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable] public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }
        private static Material revealedMaterial;
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        /// <summary>
        /// This field is never read in the stub. The game uses it to attach item displays to the
        /// model.
        /// </summary>
        public ItemDisplayRuleSet itemDisplayRuleSet;
        private Material[] currentOverlays = new Material[6];
        private int activeOverlayCount;
        private bool materialsDirty = true;
        /// <summary>Stand-in: the overlay materials now shown on the model, as plain data.</summary>
        public IEnumerable<Material> Overlays => currentOverlays.Take(activeOverlayCount);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateOverlays()
        {
            // The stand-in game has no overlay of its own to show (no elite or item effects).
            if (activeOverlayCount != 0) materialsDirty = true;
            activeOverlayCount = 0;
        }
        /// <summary>
        /// Here the model only rebuilds its shared materials when they change. The game's model
        /// also manages visibility and item displays.
        /// </summary>
        void LateUpdate()
        {
            UpdateOverlays();
            if (!materialsDirty) return;
            materialsDirty = false;
            foreach (RendererInfo info in baseRendererInfos)
            {
                if (!info.renderer) continue;
                var mats = new List<Material> { info.defaultMaterial };
                if (!info.ignoreOverlays) mats.AddRange(Overlays);
                info.renderer.sharedMaterials = mats.ToArray();
            }
        }
    }

    public static partial class GameContent
    {
        /// <summary>Fills the catalogs from the game's own content and what ContentAddition received.</summary>
        internal static void Catalogs()
        {
            foreach (BuffDef b in new[] { RoR2Content.Buffs.Cloak, RoR2Content.Buffs.Entangle, RoR2Content.Buffs.HiddenInvincibility, DLC3Content.Buffs.Taunted }) BuffCatalog.Add(b);
            foreach (BuffDef b in R2API.ContentAddition.buffDefs) BuffCatalog.Add(b);
            foreach (GameObject b in GameBodies) BodyCatalog.Add(b);
            foreach (GameObject b in R2API.ContentAddition.bodyPrefabs) BodyCatalog.Add(b);
            foreach (UnlockableDef u in R2API.ContentAddition.unlockableDefs) if (!UnlockableCatalog.defs.Contains(u)) UnlockableCatalog.defs.Add(u);
        }
        /// <summary>The game's own body prefabs, registered by the stand-in content.</summary>
        public static readonly List<GameObject> GameBodies = new List<GameObject>();
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target { public GameObject gameObject; }
        public Target currentEnemy = new Target(), customTarget = new Target();
        public float enemyAttention;
    }
}

namespace RoR2.UI
{
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public UnityEngine.UI.Image iconImage;
        public TMPro.TextMeshProUGUI cooldownText, stockText;
        /// <summary>
        /// Only the stock count is shown here, and cooldownText and iconImage are never touched.
        /// The game's skill icon also updates the cooldown text and the icon image.
        /// </summary>
        private void LateUpdate() { if (stockText && targetSkill) stockText.text = targetSkill.stock.ToString(); }
    }
}

namespace RoR2.Audio { public static class AudioStandIn { } }
namespace RoR2.Orbs { public static class OrbStandIn { } }
namespace RoR2.Networking { public static class NetworkStandIn { } }
namespace RoR2.HudOverlay { public static class HudOverlayStandIn { } }
namespace HG { public static class HGStandIn { } }
