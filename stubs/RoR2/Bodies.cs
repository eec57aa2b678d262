// Stand-in for the game's character types (RoR2 assembly): bodies and their stats and buffs,
// health and damage, teams, hurt boxes, motors, input banks, masters and users. Plain versions
// of what the plug-in calls, doing the plain work: stats from base and level values plus the
// stat hooks, buffs with timers, damage through barrier and health, death reports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4 }
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
    public class TeamFilter : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }

    public class BuffDef : ScriptableObject
    {
        public bool canStack, isDebuff, isHidden;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, ImmuneToGoo = 8, HasBackstabPassive = 16, Void = 1024 }
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100, levelMaxHealth, baseRegen, levelRegen, baseDamage = 12, levelDamage, baseArmor, levelArmor;
        public float baseMoveSpeed = 7, levelMoveSpeed, baseAttackSpeed = 1, levelAttackSpeed, baseCrit = 1, levelCrit, baseJumpPower = 15;
        public int baseJumpCount = 1;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject defaultCrosshairPrefab, preferredPodPrefab;
        public BodyFlags bodyFlags;
        public bool isChampion, isElite;
        public float radius = 0.5f;
        public HurtBox mainHurtBox;
        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;
        public float level = 1;
        public bool isSprinting;
        public CharacterMaster master;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float moveSpeed { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount => baseJumpCount;
        bool statsDirty = true;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        /// <summary>
        /// Always true in this stub; in the game it depends on which peer has authority over the
        /// body.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        /// <summary>
        /// A fixed offset above the root here; the game takes the position of the body's core
        /// transform.
        /// </summary>
        public Vector3 corePosition => transform.position + Vector3.up * 1f;
        public Vector3 footPosition => transform.position;
        public event Action<GenericSkill> onSkillActivatedServer;
        internal void SkillActivated(GenericSkill skill) => onSkillActivatedServer?.Invoke(skill);

        // Buffs: a count per buff index, and the timers that remove stacks again.
        int[] buffs = new int[0];
        readonly List<(BuffIndex buff, float until)> timed = new List<(BuffIndex, float)>();
        int Slot(BuffIndex i) { if ((int)i >= buffs.Length) Array.Resize(ref buffs, (int)i + 1); return (int)i; }
        public int GetBuffCount(BuffDef def) => def && def.buffIndex != BuffIndex.None ? GetBuffCount(def.buffIndex) : 0;
        public int GetBuffCount(BuffIndex i) => i == BuffIndex.None || (int)i >= buffs.Length ? 0 : buffs[(int)i];
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public bool HasBuff(BuffIndex i) => GetBuffCount(i) > 0;
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void AddBuff(BuffIndex i)
        {
            if (i == BuffIndex.None) return;
            BuffDef def = BuffCatalog.GetBuffDef(i);
            if (def && !def.canStack && GetBuffCount(i) > 0) return;
            SetBuffCount(i, GetBuffCount(i) + 1);
        }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex i) { if (GetBuffCount(i) > 0) SetBuffCount(i, GetBuffCount(i) - 1); }
        public void SetBuffCount(BuffIndex i, int count)
        {
            if (i == BuffIndex.None) return;
            int slot = Slot(i);
            buffs[slot] = Math.Max(0, count);
            if (count <= 0) timed.RemoveAll(t => t.buff == i);
            MarkAllStatsDirty();
        }
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            // An existing non-stacking buff takes the new duration here even when shorter; the
            // game keeps the longer of the old and new timers.
            if (!def.canStack && HasBuff(def))
            {
                // A non-stacking buff only has its timer refreshed.
                timed.RemoveAll(t => t.buff == def.buffIndex);
                timed.Add((def.buffIndex, Time.time + duration));
                return;
            }
            AddBuff(def); timed.Add((def.buffIndex, Time.time + duration));
        }
        public void AddTimedBuff(BuffDef def, float duration, int maxStacks)
        {
            if (!def) return;
            if (GetBuffCount(def) >= maxStacks)
            {
                // At the cap the oldest stack's timer is renewed instead of adding a stack.
                int oldest = timed.FindIndex(t => t.buff == def.buffIndex);
                if (oldest >= 0) timed.RemoveAt(oldest); else return;
                timed.Add((def.buffIndex, Time.time + duration));
                return;
            }
            AddTimedBuff(def, duration);
        }
        public void ClearTimedBuffs(BuffDef def)
        {
            if (!def) return;
            int n = timed.RemoveAll(t => t.buff == def.buffIndex);
            SetBuffCount(def.buffIndex, GetBuffCount(def.buffIndex) - n);
        }

        public void MarkAllStatsDirty() { statsDirty = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            float lvl = level - 1;
            // Only base and level values and the stat hooks enter here; the game also adds the
            // effects of items, buffs and more.
            var args = RecalculateStatsAPI.Collect(this);
            float oldMax = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * lvl + args.baseHealthAdd) * (1 + args.healthMultAdd);
            regen = (baseRegen + levelRegen * lvl) * (1 + args.regenMultAdd);
            damage = (baseDamage + levelDamage * lvl + args.baseDamageAdd) * (1 + args.damageMultAdd);
            armor = baseArmor + levelArmor * lvl + args.armorAdd;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lvl) * (1 + args.moveSpeedMultAdd) / (1 + args.moveSpeedReductionMultAdd);
            // The game reads this factor from the body's sprintingSpeedMultiplier field, which
            // defaults to 1.45.
            if (isSprinting) moveSpeed *= 1.45f;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lvl) * (1 + args.attackSpeedMultAdd);
            crit = baseCrit + levelCrit * lvl + args.critAdd;
            jumpPower = baseJumpPower * (1 + args.jumpPowerMultAdd);
            // Items give no bonus stock here; each slot's bonus is set afresh on every recalculation.
            SkillLocator skills = skillLocator;
            if (skills) foreach (GenericSkill s in skills.allSkills) s.SetBonusStockFromBody(0);
            HealthComponent h = healthComponent;
            // A lower maximum only caps health here; when the maximum rises the game also heals by
            // the difference.
            if (h && oldMax > 0 && maxHealth != oldMax) h.health = Mathf.Min(h.health, maxHealth);
        }

        void Awake() { if (!mainHurtBox) mainHurtBox = GetComponentsInChildren<HurtBox>(true).FirstOrDefault(); }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        void Start()
        {
            RecalculateStats();
            HealthComponent h = healthComponent;
            if (h && h.health <= 0) h.health = maxHealth;
        }
        void FixedUpdate()
        {
            for (int i = timed.Count - 1; i >= 0; i--)
                if (Time.time >= timed[i].until)
                {
                    BuffIndex b = timed[i].buff; timed.RemoveAt(i);
                    int slot = Slot(b); buffs[slot] = Math.Max(0, buffs[slot] - 1); statsDirty = true;
                }
            if (statsDirty) RecalculateStats();
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, barrier, shield;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0;
        public float fullHealth => body ? body.maxHealth : 0;
        /// <summary>
        /// Barrier is capped at full health here; the game caps it at health plus shield and lets
        /// it decay over time, which this stub never does.
        /// </summary>
        public void AddBarrier(float amount) { if (alive) barrier = Mathf.Min(barrier + amount, fullHealth); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || damageInfo == null) return;
            CharacterBody self = body;
            if (damageInfo.rejected) { GlobalEventManager.instance?.RejectedHit(this, damageInfo); return; }
            // A crit always doubles damage here; the game uses the attacker's crit multiplier, and
            // flags such as BypassArmor or NonLethal, which do nothing in this stub, change the
            // damage there.
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float armor = self ? self.armor : 0;
            amount *= armor >= 0 ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            float dealt = amount;
            float fromBarrier = Mathf.Min(barrier, amount); barrier -= fromBarrier; amount -= fromBarrier;
            float fromShield = Mathf.Min(shield, amount); shield -= fromShield; amount -= fromShield;
            health -= amount;
            var report = new DamageReport(damageInfo, this, dealt);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0)
            {
                health = 0;
                GlobalEventManager.ServerCharacterDeath(report);
            }
        }
        void FixedUpdate() { CharacterBody b = body; if (b && alive && b.regen > 0) health = Mathf.Min(fullHealth, health + b.regen * Time.fixedDeltaTime); }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        static readonly List<HurtBox> bullseyes = new List<HurtBox>();
        public static IReadOnlyList<HurtBox> readOnlyBullseyesList => bullseyes;
        public HealthComponent healthComponent;
        public bool isBullseye = true;
        public DamageModifier damageModifier;
        public TeamIndex teamIndex => healthComponent && healthComponent.GetComponent<TeamComponent>() is TeamComponent t && t ? t.teamIndex : TeamIndex.None;
        void OnEnable() { if (isBullseye) bullseyes.Add(this); }
        void OnDisable() { bullseyes.Remove(this); }
    }

    public class ModelLocator : MonoBehaviour { public Transform modelTransform; }
    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string name) => transformPairs.FirstOrDefault(p => p.name == name).transform;
    }
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward { get => transform.forward; set { Vector3 f = Vector3.ProjectOnPlane(value, Vector3.up); if (f.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(f); } }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down; bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool now) { wasDown = down; down = now; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        public Vector3 aimOrigin => transform.position + Vector3.up * 1.4f;
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        CharacterBody body;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body ? body : null;
        /// <summary>Spawns this master's body at a point (as the game's stage does for each player).</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            GameObject go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            TeamComponent team = go.GetComponent<TeamComponent>(); if (team) team.teamIndex = teamIndex;
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> all = new List<PlayerCharacterMasterController>();
        public static IReadOnlyList<PlayerCharacterMasterController> instances => all;
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void OnEnable() { all.Add(this); }
        void OnDisable() { all.Remove(this); }
    }

    public class NetworkUser : MonoBehaviour
    {
        public LocalUser localUser;
        public CharacterMaster master;
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;
    }

    public class LocalUser
    {
        public bool isUIFocused;
        public UserProfile userProfile = new UserProfile();
        public NetworkUser currentNetworkUser;
    }

    /// <summary>The user's saved unlocks: a plain list of unlockable names.</summary>
    public class UserProfile
    {
        public readonly List<string> unlockables = new List<string>();
        public event Action<UnlockableDef> onUnlockableGranted;
        public bool HasUnlockable(UnlockableDef def) => def == null || unlockables.Contains(def.cachedName);
        public void GrantUnlockable(UnlockableDef def)
        {
            if (def == null || unlockables.Contains(def.cachedName)) return;
            unlockables.Add(def.cachedName);
            onUnlockableGranted?.Invoke(def);
        }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public float damage, procCoefficient = 1;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly float damageDealt;
        public readonly bool victimIsBoss, victimIsChampion, victimIsElite;
        public DamageReport(DamageInfo info, HealthComponent victim, float damageDealt)
        {
            damageInfo = info; this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
            victimIsChampion = victimBody && victimBody.isChampion;
            // Boss status simply follows champion status here; the game takes it from the victim's
            // master.
            victimIsBoss = victimIsChampion;
            victimIsElite = victimBody && victimBody.isElite;
        }
    }

    [Flags] public enum DamageType : ulong { Generic = 0, NonLethal = 1, BypassArmor = 2, IgniteOnHit = 4, Stun1s = 8, BypassBlock = 16, BypassOneShotProtection = 32, SlowOnHit = 64 }
    public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }
    public enum DamageColorIndex : byte { Default }
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        /// <summary>Stand-in: the modded damage types R2API's DamageAPI tags this damage with.</summary>
        public ulong moddedTypes;
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo { damageType = t };
    }
    public struct ProcChainMask { public uint mask; }
    public static class DotController { public enum DotIndex { None = -1, Bleed, Burn } }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : UnityEngine.MonoBehaviour
    {
        public UnityEngine.LayerMask CollidableLayers = ~0;
        internal bool forceUnground;
        /// <summary>
        /// Only a flag is set here; the real motor leaves the ground for a short time on its next
        /// update.
        /// </summary>
        public void ForceUnground() { forceUnground = true; }
    }
}
