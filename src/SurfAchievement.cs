/*
 * Counts kills made with the body's utility skill and grants the achievement on the twentieth
 * qualifying kill in a run. The client-side achievement turns server tracking on when the required
 * body is in use and off when it is not. The server-side part subscribes to global character
 * deaths and run starts while installed, and removes both handlers on uninstall. The counter
 * resets only at the start of a run, so kills add up across the whole run.
 */
using RoR2;
using RoR2.Achievements;

namespace SynthSurvivor
{
    public sealed class SynthSurfAchievement : BaseAchievement
    {
        protected override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("SynthBody");
        }

        protected override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            SetServerTracked(true);
        }

        protected override void OnBodyRequirementBroken()
        {
            SetServerTracked(false);
        }
    }

    public sealed class SynthSurfAchievementServer : BaseServerAchievement
    {
        private int kills;

        public override void OnInstall()
        {
            base.OnInstall();
            GlobalEventManager.onCharacterDeathGlobal += Death;
            Run.onRunStartGlobal += Reset;
        }

        private void Reset(Run run)
        {
            kills = 0;
        }

        public override void OnUninstall()
        {
            GlobalEventManager.onCharacterDeathGlobal -= Death;
            Run.onRunStartGlobal -= Reset;
            base.OnUninstall();
        }

        private void Death(DamageReport report)
        {
            // A death counts only if a run exists and the attacker is the tracked body and passes
            // Plugin.IsSynth. The damage must also come from the utility source, carry an empty
            // proc chain mask and not be damage over time, and the equipped utility skill must be
            // named "SYNTH_UTILITY".
            if (!Run.instance || !IsCurrentBody(report.attackerBody) || !Plugin.IsSynth(report.attackerBody)
                || report.damageInfo.damageType.damageSource != DamageSource.Utility
                || report.damageInfo.procChainMask.mask != 0u
                || report.damageInfo.dotIndex != DotController.DotIndex.None
                || report.attackerBody.skillLocator.utility.skillDef.skillName != "SYNTH_UTILITY")
                return;
            // The pre-increment makes the twentieth kill reach 20. Later kills also pass the test
            // and call Grant again.
            if (++kills >= 20) Grant();
        }
    }
}
