/*
 * A run posture backed by a non-stacking buff. Register creates the buff and hooks stat
 * recalculation so a buffed body gains movement speed and jump power. FeralRun sets the arsenal's
 * Feral flag, adds the buff on the server and forces sprinting. Each tick it keeps sprinting on
 * while there is movement input. It ends on an attack key, death or a fresh utility press, and
 * OnExit clears both the flag and the buff.
 */
using EntityStates;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    /// Buff for the run posture, boosting movement speed and jump power while it is held.
    public static class SynthFeral
    {
        public static BuffDef Buff;
        /// <summary>
        /// Added to the additive movement multiplier, so this adds one whole base speed.
        /// </summary>
        public const float Speed = 1f;
        public const float Jump = 0.4f;

        public static void Register()
        {
            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "SynthRaubtierlauf";
            Buff.canStack = false;
            Buff.isDebuff = false;
            Buff.buffColor = new Color(0.85f, 0.55f, 1f);
            Buff.iconSprite = SynthIcons.Make(13);
            ContentAddition.AddBuffDef(Buff);
            RecalculateStatsAPI.GetStatCoefficients += delegate (CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
            {
                if (body.HasBuff(Buff))
                {
                    args.moveSpeedMultAdd += SynthFeral.Speed;
                    args.jumpPowerMultAdd += SynthFeral.Jump;
                }
            };
        }

        public static bool On(CharacterBody body)
        {
            // False for a missing body or before Register has created the buff.
            return body && Buff && body.HasBuff(Buff);
        }
    }

    /// Raubtierlauf: running in the four-legged posture while sprinting. Attacking, dying or pressing the utility key again ends it.
    public sealed class FeralRun : SynthCast
    {
        bool released;

        public override void OnEnter()
        {
            base.OnEnter();
            arsenal.Feral = true;
            if (NetworkServer.active) characterBody.AddBuff(SynthFeral.Buff);
            characterBody.isSprinting = true;
            Util.PlaySound("Play_merc_shift_start", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Becomes true once the key that started the run is let go, and is never reset.
            if (!inputBank.skill3.down) released = true;
            // resume sprinting whenever there is movement input
            if (isAuthority && !characterBody.isSprinting && characterMotor)
            {
                // A squared threshold of 0.01 means movement input above 0.1 in length.
                if (characterMotor.moveDirection.sqrMagnitude > 0.01f) characterBody.isSprinting = true;
            }
            // Non-authority copies only track the key release; the exit decision is the
            // authority's.
            if (!isAuthority) return;
            bool off = inputBank.skill1.down || inputBank.skill2.down || inputBank.skill4.down;
            // The 0.2-second guard and the release flag keep the press that entered the state from
            // ending it.
            if (!characterBody.healthComponent.alive || off || (fixedAge > 0.2f && released && inputBank.skill3.justPressed))
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            arsenal.Feral = false;
            // Setting the count to 0 removes the buff outright.
            if (NetworkServer.active) characterBody.SetBuffCount(SynthFeral.Buff.buffIndex, 0);
            Util.PlaySound("Play_merc_shift_end", gameObject);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
