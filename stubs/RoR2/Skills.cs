// Stand-in for the game's skills and entity states (RoR2.Skills, RoR2.GenericSkill, RoR2.SkillLocator,
// RoR2.EntityStateMachine and the EntityStates namespace): stock, recharge, readiness, activation
// on the named state machine through interrupt priorities, and the states' life cycle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, beginSkillCooldownOnSkillEnd, attackSpeedBuffsRestockSpeed,
            cancelSprintingOnActivation = true, canceledFromSprinting, isCombatSkill = true, mustKeyPress;
        public virtual bool IsReady(GenericSkill skill) => skill.stock >= requiredStock;
        public virtual bool CanExecute(GenericSkill skill)
        {
            EntityStateMachine machine = skill.StateMachine;
            return skill.IsReady() && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }
        public virtual void OnExecute(GenericSkill skill)
        {
            skill.StateMachine.SetInterruptState(EntityStateCatalog.Instantiate(activationState, skill), interruptPriority);
            if (cancelSprintingOnActivation && skill.characterBody) skill.characterBody.isSprinting = false;
            skill.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skill.rechargeStopwatch = 0;
            if (skill.characterBody) skill.characterBody.SkillActivated(skill);
        }
        public virtual void OnFixedUpdate(GenericSkill skill, float deltaTime) => skill.RunRecharge(deltaTime);
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable] public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
    }
}

namespace RoR2
{
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name; public readonly bool isFolder; public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] private SkillFamily _skillFamily;
        public string skillName;
        public SkillFamily skillFamily => _skillFamily;
        internal SkillFamily Family { set => _skillFamily = value; }
        public SkillDef baseSkill, skillDef;
        public int stock;
        public float rechargeStopwatch;
        public int bonusStockFromBody { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public string skillNameToken => skillDef ? skillDef.skillNameToken : null;
        public int maxStock => skillDef ? Math.Max(0, skillDef.baseMaxStock + bonusStockFromBody) : 0;
        internal EntityStateMachine StateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        public void SetBaseSkill(SkillDef def) { baseSkill = def; AssignSkill(def); }
        void AssignSkill(SkillDef def)
        {
            skillDef = def;
            if (def && def.fullRestockOnAssign) stock = maxStock;
            rechargeStopwatch = 0;
        }
        void Awake() { if (!skillDef && baseSkill) AssignSkill(baseSkill); else if (!skillDef && _skillFamily && _skillFamily.variants.Length > 0) SetBaseSkill(_skillFamily.variants[_skillFamily.defaultVariantIndex].skillDef); }
        public void SetBonusStockFromBody(int value) { bonusStockFromBody = value; }
        /// <summary>
        /// Returns the base interval unchanged, unlike the game, where the body's cooldown scale
        /// and flat cooldown reduction shorten it, so recharge in this stub never speeds up from
        /// items or buffs.
        /// </summary>
        public float CalculateFinalRechargeInterval() => skillDef ? skillDef.baseRechargeInterval : 0f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsReady() => skillDef && skillDef.IsReady(this);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }
        internal void RunRecharge(float dt)
        {
            if (stock >= maxStock) { rechargeStopwatch = 0; return; }
            if (skillDef.beginSkillCooldownOnSkillEnd && StateMachine && StateMachine.state != null && StateMachine.state.activatorSkill == this) return;
            rechargeStopwatch += dt;
            float interval = CalculateFinalRechargeInterval();
            if (rechargeStopwatch >= interval)
            {
                stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
                rechargeStopwatch -= interval;
            }
        }
        void FixedUpdate() { if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime); }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable] public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        /// <summary>
        /// Only the four named slots appear here, with empty ones dropped, unlike the game, where
        /// allSkills holds every GenericSkill component on the object, so an extra slot such as the
        /// fifth on the cloned survivor is left out.
        /// </summary>
        public IEnumerable<GenericSkill> allSkills => new[] { primary, secondary, utility, special }.Where(s => s);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;
        public bool HasPendingState() => nextState != null;
        public static EntityStateMachine FindByCustomName(GameObject go, string name) =>
            go ? go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name) : null;
        public void SetNextState(EntityState next) { nextState = next; }
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.Instantiate(mainStateType, null));
        public bool CanInterruptState(InterruptPriority priority) => state == null || priority >= state.GetMinimumInterruptPriority();
        public bool SetInterruptState(EntityState next, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(next); return true;
        }
        void SetState(EntityState next)
        {
            nextState = null;
            state?.OnExit();
            state = next;
            if (state == null) return;
            state.outer = this;
            state.OnEnter();
        }
        void Start() { if (state == null) SetState(EntityStateCatalog.Instantiate(initialStateType, null)); }
        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
            if (nextState != null) SetState(nextState);
        }
        void Update() { state?.Update(); }
        void OnDestroy() { state?.OnExit(); state = null; }
    }

    public class NetworkStateMachine : MonoBehaviour
    {
        [SerializeField] private EntityStateMachine[] stateMachines = new EntityStateMachine[0];
        internal EntityStateMachine[] Machines { get => stateMachines; set => stateMachines = value; }
    }

    internal static class EntityStateCatalog
    {
        internal static EntityState Instantiate(SerializableEntityStateType type, GenericSkill activator)
        {
            if (type.stateType == null) return null;
            var s = (EntityState)Activator.CreateInstance(type.stateType, true);
            s.activatorSkill = activator;
            return s;
        }
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable] public struct SerializableEntityStateType
    {
        public string typeName;
        public SerializableEntityStateType(Type type) { typeName = type?.AssemblyQualifiedName; }
        public Type stateType => typeName == null ? null : Type.GetType(typeName);
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;
        internal GenericSkill activatorSkill;
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        protected TeamComponent teamComponent => outer.GetComponent<TeamComponent>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        protected ModelLocator modelLocator => outer.GetComponent<ModelLocator>();
        protected Rigidbody rigidbody => outer.GetComponent<Rigidbody>();
        /// <summary>
        /// Always true here, so every state acts as if it owned the object, unlike the game, where
        /// this depends on whether the local client has network authority over it.
        /// </summary>
        protected bool isAuthority => true;
        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        protected float GetDeltaTime() => Time.fixedDeltaTime;
        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator() { Transform m = GetModelTransform(); return m ? m.GetComponent<Animator>() : null; }
        /// <summary>
        /// This stub only records the state name on the animator's layer and sets the playback-rate
        /// parameter to 1 / duration (a duration of 0.5 gives 2), ignoring crossfadeDuration, so no
        /// blend happens as with a real Unity cross-fade.
        /// </summary>
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            Animator a = GetModelAnimator();
            if (!a) return;
            a.Playing[layerName] = animationStateName;
            if (duration > 0) a.SetFloat(playbackRateParam, 1f / duration);
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat = 1, moveSpeedStat, critStat;
        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody b = characterBody;
            if (b) { damageStat = b.damage; attackSpeedStat = b.attackSpeed; moveSpeedStat = b.moveSpeed; critStat = b.crit; }
        }
        protected bool RollCrit() => Util.CheckRoll(critStat, characterBody ? characterBody.master : null);
        /// <summary>
        /// Duration and snap are ignored here and the facing is set straight to the aim direction,
        /// unlike the game, where the duration also keeps the body in aim mode for that long.
        /// </summary>
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            CharacterDirection d = characterDirection; InputBankTest i = inputBank;
            if (d && i) d.forward = i.aimDirection;
        }
    }

    public class BaseSkillState : BaseState { }
    public class Idle : EntityState { }

    public class BaseCharacterMain : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void UpdateAnimationParameters()
        {
            Animator a = GetModelAnimator();
            if (!a) return;
            bool moving = characterMotor && characterMotor.moveDirection.sqrMagnitude > 0.01f;
            a.SetBool("isMoving", moving);
            a.SetBool("isGrounded", !characterMotor || characterMotor.isGrounded);
            a.SetBool("isSprinting", characterBody && characterBody.isSprinting);
            a.SetFloat("walkSpeed", characterBody ? characterBody.moveSpeed : 0);
        }
        public override void Update() { base.Update(); UpdateAnimationParameters(); }
    }

    /// <summary>The body's main state: moves by the input bank, jumps, and fires each held skill.</summary>
    public class GenericCharacterMain : BaseCharacterMain
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest input = inputBank; CharacterMotor motor = characterMotor; CharacterBody body = characterBody;
            if (!input || !body) return;
            if (motor)
            {
                motor.moveDirection = input.moveVector;
                if (input.moveVector.sqrMagnitude > 0.01f && characterDirection) characterDirection.forward = input.moveVector;
                if (input.jump.justPressed && (motor.isGrounded || motor.jumpCount < body.maxJumpCount)) motor.Jump(body.jumpPower);
            }
            SkillLocator skills = skillLocator;
            if (!skills) return;
            Fire(skills.primary, input.skill1); Fire(skills.secondary, input.skill2); Fire(skills.utility, input.skill3); Fire(skills.special, input.skill4);
        }
        static void Fire(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef) return;
            if (skill.skillDef.mustKeyPress ? button.justPressed : button.down) skill.ExecuteIfReady();
        }
    }
}

namespace EntityStates.Mage.Weapon
{
    public class FireFireBolt : BaseSkillState
    {
        public GameObject projectilePrefab => RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MageFireboltBasic");
    }
}

namespace EntityStates.Seeker
{
    /// <summary>A stand-in state of the cloned survivor, which the plug-in replaces on its own machines.</summary>
    public class SeekerStance : BaseState { }
}
