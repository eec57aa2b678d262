/*
 * Movement and attack buffs for the Synth body. Register creates a stacking Schwung buff and a
 * single rush buff. It hooks stat recalculation once for both, adding 10% attack and movement
 * speed per Schwung stack and 60% movement while rushing. Rush and Grant add timed buffs, and only
 * on the server.
 */
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    /// Schwung: a stacking buff where every stack speeds up movement and attacking until it wears off; the rush buff adds movement speed.
    public static class SynthMomentum
    {
        public static BuffDef Buff;
        public const float PerStack = 0.1f;
        public const float Duration = 2f;
        /// <summary>
        /// Cap passed to AddTimedBuff, so full Schwung gives +0.5 to both multipliers.
        /// </summary>
        public const int Max = 5;
        public static BuffDef RushBuff;
        public const float RushSpeed = 0.6f;
        public const float RushTime = 2f;

        public static void Register()
        {
            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "SynthSchwung";
            Buff.canStack = true;
            Buff.isDebuff = false;
            Buff.buffColor = new Color(0.85f, 0.55f, 1f);
            Buff.iconSprite = SynthIcons.Make(27);
            ContentAddition.AddBuffDef(Buff);
            RushBuff = ScriptableObject.CreateInstance<BuffDef>();
            RushBuff.name = "SynthEchoRush";
            RushBuff.canStack = false;
            RushBuff.buffColor = new Color(0.75f, 0.55f, 1f);
            RushBuff.iconSprite = SynthIcons.Make(23);
            ContentAddition.AddBuffDef(RushBuff);
            RecalculateStatsAPI.GetStatCoefficients += delegate (CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
            {
                int stacks = body.GetBuffCount(Buff);
                // Three stacks add 0.3 to attack and movement; with the rush as well, movement
                // gains 0.9.
                if (stacks > 0)
                {
                    args.attackSpeedMultAdd += PerStack * stacks;
                    args.moveSpeedMultAdd += PerStack * stacks;
                }
                if (body.HasBuff(RushBuff)) args.moveSpeedMultAdd += RushSpeed;
            };
        }

        public static void Rush(CharacterBody body)
        {
            // Clients do nothing here; buffs are added only on the server.
            if (!NetworkServer.active || !body || !RushBuff) return;
            body.AddTimedBuff(RushBuff, RushTime);
        }

        public static void Grant(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !Buff) return;
            // Each grant lasts two seconds and is capped at Max stacks.
            body.AddTimedBuff(Buff, Duration, Max);
        }
    }
}
