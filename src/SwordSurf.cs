/*
 * Surfing and its side effects: the BladeSurf state marks the arsenal as surfing, adds the speed
 * buff, rides a sword board and deals light contact damage along its path every fixed frame. While
 * active it is listed in Active by motor, and the motor patch passes each velocity update to that
 * surf's Velocity. The other patches read the arsenal flags to lock skills, zero walk animation
 * parameters, remove a bonus stock from the sword skills, and hold rooted bodies still unless they
 * surf.
 */
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    /// <summary>While in the domain every skill is locked; while surfing the secondary and special are.</summary>
    [HarmonyPatch]
    public static class SynthSurfLock
    {
        /// <summary>
        /// Domain locks every skill of the body; surfing locks only the secondary and special; a
        /// skill without a body or arsenal is never locked.
        /// </summary>
        private static bool Locked(GenericSkill skill)
        {
            if (!skill || !skill.characterBody) return false;
            SynthArsenal arsenal = skill.characterBody.GetComponent<SynthArsenal>();
            if (!arsenal) return false;
            if (arsenal.Domain) return true;
            if (!arsenal.Surfing) return false;
            SkillLocator locator = skill.characterBody.skillLocator;
            return locator && (skill == locator.secondary || skill == locator.special);
        }

        [HarmonyPatch(typeof(GenericSkill), "CanExecute")]
        [HarmonyPostfix]
        private static void Can(GenericSkill __instance, ref bool __result)
        {
            // Only ever turns a true result false and never makes a skill usable.
            if (__result && Locked(__instance)) __result = false;
        }

        [HarmonyPatch(typeof(GenericSkill), "IsReady")]
        [HarmonyPostfix]
        private static void Ready(GenericSkill __instance, ref bool __result)
        {
            if (__result && Locked(__instance)) __result = false;
        }
    }

    public sealed partial class BladeSurf : SynthCast
    {
        /// <summary>
        /// Horizontal glide velocity, seeded on enter from current movement or, when slower than 1,
        /// from facing times move speed; the board faces along it.
        /// </summary>
        public Vector3 Glide;
        private bool released;
        private Vector3 previous;
        private GameObject board;
        private readonly Dictionary<HealthComponent, float> contacts = new Dictionary<HealthComponent, float>();

        public float Air = -1f;
        public const float RiseSpeed = 7.5f;
        public const float BaseAir = 1.5f;
        public const float AirPerJump = 1.5f;
        public const float MaxRise = 7f;
        public const float RisePerJump = 2.5f;
        public const float GlideFall = -2.6f;
        private float vy;
        private float groundY;

        public override void OnEnter()
        {
            base.OnEnter();
            arsenal.Surfing = true;
            // Marks stats dirty so the next recalculation applies the surf stock patch and the
            // buff's speed.
            characterBody.MarkAllStatsDirty();
            Glide = Vector3.ProjectOnPlane(characterMotor.velocity, Vector3.up);
            if (Glide.sqrMagnitude < 1f) Glide = characterDirection.forward * moveSpeedStat;
            previous = characterBody.corePosition;
            // The last surf entered for a motor wins; OnExit removes the entry only if it is still
            // this one.
            Active[characterMotor] = this;
            if (NetworkServer.active) characterBody.AddBuff(BladeDancer.SurfBuff);

            board = new GameObject("SynthSurfboard");
            Transform model = characterBody.modelLocator ? characterBody.modelLocator.modelTransform : null;
            // Without a model the board stays unparented, and Update places it at the feet each
            // frame.
            if (model)
            {
                board.transform.SetParent(model, false);
                board.transform.localPosition = Vector3.up * 0.08f;
            }
            SynthPassThrough.Begin(characterMotor);
            Transform plank = SynthVisuals.Sword(board.transform, "SurfSword", new Vector3(0f, 0f, -0.65f), Quaternion.Euler(90f, 0f, 0f), 1.8f);
            plank.localScale = new Vector3(3.2f, 1.8f, 1.8f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // released latches once the utility button is up, so the press that began surfing
            // cannot end it; a fresh press after 0.2 s does.
            if (!inputBank.skill3.down) released = true;
            // Light contact: coefficient 1.2, proc 0.2, each target hit again only after 0.5 s.
            BladeDancer.Contact(characterBody, previous, characterBody.corePosition, 1.2f, 0.2f, contacts, 0.5f);
            previous = characterBody.corePosition;
            // Death also ends the surf.
            if (isAuthority && (!characterBody.healthComponent.alive || (fixedAge > 0.2f && released && inputBank.skill3.justPressed))) outer.SetNextStateToMain();
        }

        public override void Update()
        {
            base.Update();
            if (board)
            {
                if (!board.transform.parent) board.transform.position = characterBody.footPosition + Vector3.up * 0.08f;
                // Falls back to facing when the glide is nearly zero.
                Vector3 towards = Glide.sqrMagnitude > 0.1f ? Glide : characterDirection.forward;
                board.transform.rotation = Util.QuaternionSafeLookRotation(towards);
            }
        }

        public override void OnExit()
        {
            if (Active.TryGetValue(characterMotor, out BladeSurf self) && self == this) Active.Remove(characterMotor);
            arsenal.Surfing = false;
            characterBody.MarkAllStatsDirty();
            // The buff count is set to 0 rather than decremented.
            if (NetworkServer.active) characterBody.SetBuffCount(BladeDancer.SurfBuff.buffIndex, 0);
            if (board) Object.Destroy(board);
            SynthPassThrough.End(characterMotor);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public static readonly Dictionary<CharacterMotor, BladeSurf> Active = new Dictionary<CharacterMotor, BladeSurf>();
    }

    /// <summary>Clear the walking animation parameters while surfing or in the domain.</summary>
    [HarmonyPatch(typeof(EntityStates.BaseCharacterMain), "UpdateAnimationParameters")]
    public static class SynthStandStill
    {
        /// <summary>
        /// Parameter names per animator controller, read once and reused for every body sharing
        /// that controller.
        /// </summary>
        private static readonly Dictionary<RuntimeAnimatorController, HashSet<string>> known = new Dictionary<RuntimeAnimatorController, HashSet<string>>();

        /// <summary>Only touch parameters the current body's Animator actually has.</summary>
        private static bool Has(Animator an, string name)
        {
            RuntimeAnimatorController controller = an.runtimeAnimatorController;
            if (!controller) return false;
            if (!known.TryGetValue(controller, out HashSet<string> parameters))
            {
                parameters = new HashSet<string>();
                foreach (AnimatorControllerParameter parameter in an.parameters) parameters.Add(parameter.name);
                known[controller] = parameters;
            }
            return parameters.Contains(name);
        }

        private static void Bool(Animator an, string name, bool v) { if (Has(an, name)) an.SetBool(name, v); }
        private static void Float(Animator an, string name) { if (Has(an, name)) an.SetFloat(name, 0f); }

        /// <summary>
        /// Runs after the game's own parameter update, overwriting its movement values for surfing
        /// or domain bodies.
        /// </summary>
        private static void Postfix(EntityStates.BaseCharacterMain __instance)
        {
            CharacterBody body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
            SynthArsenal arsenal = body ? body.GetComponent<SynthArsenal>() : null;
            // Bodies without the arsenal, or neither surfing nor in the domain, keep the game's
            // parameters.
            if (!arsenal || (!arsenal.Surfing && !arsenal.Domain)) return;
            Animator animator = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<Animator>() : null;
            if (!animator) return;
            Bool(animator, "isMoving", false);
            Bool(animator, "isSprinting", false);
            Float(animator, "forwardSpeed");
            Float(animator, "rightSpeed");
            Float(animator, "walkSpeed");
            if (arsenal.Surfing) Bool(animator, "isGrounded", true); // leave the glide's air pose
        }
    }

    /// <summary>While surfing, the sword skills on primary and secondary lose one bonus stock.</summary>
    [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
    public static class SynthSurfStock
    {
        private static void Postfix(CharacterBody __instance)
        {
            SynthArsenal arsenal = __instance ? __instance.GetComponent<SynthArsenal>() : null;
            if (!arsenal || !arsenal.Surfing || !__instance.skillLocator) return;
            foreach (GenericSkill skill in new[] { __instance.skillLocator.primary, __instance.skillLocator.secondary })
            {
                if (!skill || !skill.skillDef) continue;
                string name = skill.skillDef.skillName;
                // Only skills named SYNTH_SWORDS or SYNTH_HUNTERS on primary or secondary lose
                // stock.
                if (name != "SYNTH_SWORDS" && name != "SYNTH_HUNTERS") continue;
                // Takes one from whatever bonus stock the body calculation left, then clamps
                // current stock: a max of 3 becomes 2, and a full 3 drops to 2.
                skill.SetBonusStockFromBody(skill.bonusStockFromBody - 1);
                if (skill.stock > skill.maxStock) skill.stock = skill.maxStock;
            }
        }
    }

    /// <summary>Rooted bodies stand still unless surfing; surfing bodies get their glide velocity.</summary>
    [HarmonyPatch(typeof(CharacterMotor), "UpdateVelocity")]
    public static class SynthSurfMotor
    {
        /// <summary>
        /// __0 is the velocity being computed and __1 the time step; a surf takes precedence over
        /// rooting.
        /// </summary>
        private static void Postfix(CharacterMotor __instance, ref Vector3 __0, float __1)
        {
            if (BladeDomain.Rooted.Contains(__instance) && !BladeSurf.Active.ContainsKey(__instance)) __0 = Vector3.zero;
            if (BladeSurf.Active.TryGetValue(__instance, out BladeSurf surf)) surf.Velocity(ref __0, __1);
        }
    }
}
