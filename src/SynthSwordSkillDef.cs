/*
 * Skill definition whose stock mirrors the arsenal's free swords and whose recharge bar tracks the
 * soonest sword cooldown. IsReady also requires a SynthArsenal with at least one free sword.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SynthSurvivor
{
    public sealed class SynthSwordSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill skill)
        {
            SynthArsenal arsenal = skill.characterBody ? skill.characterBody.GetComponent<SynthArsenal>() : null;
            return arsenal && arsenal.FreeSwords() > 0 && base.IsReady(skill);
        }

        public override void OnFixedUpdate(GenericSkill skill, float deltaTime)
        {
            SynthArsenal arsenal = skill.characterBody ? skill.characterBody.GetComponent<SynthArsenal>() : null;
            // Without an arsenal, the stock recharge behaviour applies; with one, base recharge
            // never runs and stock is set directly.
            if (!arsenal) { base.OnFixedUpdate(skill, deltaTime); return; }

            int free = arsenal.FreeSwords();
            if (skill.stock != free) skill.stock = free;

            float interval = skill.CalculateFinalRechargeInterval();
            float wait = float.MaxValue;
            float now = Time.time;
            // Only slots that are not launched and are still cooling count. The bar shows interval
            // minus the shortest wait, e.g. interval 4 and wait 1 gives 3, and it reads 0 when
            // nothing is cooling.
            for (int i = 0; i < 5; i++)
            {
                if (arsenal.SwordLaunch[i] <= 0f && now < arsenal.SwordReady[i])
                    wait = Mathf.Min(wait, arsenal.SwordReady[i] - now);
            }
            skill.rechargeStopwatch = wait < float.MaxValue
                ? Mathf.Clamp(interval - wait, 0f, interval) : 0f;
        }
    }
}
