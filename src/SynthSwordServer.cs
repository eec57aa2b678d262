/*
 * Server-side achievement that, once installed, checks every fixed update whether the tracked
 * player's current body has a SynthArsenal with at least 200 direct hits, and grants itself when
 * it does.
 */
using R2API;
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace SynthSurvivor
{
    public sealed class SynthSwordServer : BaseServerAchievement
    {
        public override void OnInstall()
        {
            base.OnInstall();
            RoR2Application.onFixedUpdate += Tick;
        }

        public override void OnUninstall()
        {
            RoR2Application.onFixedUpdate -= Tick;
            base.OnUninstall();
        }

        private void Tick()
        {
            CharacterBody body = serverAchievementTracker.networkUser.GetCurrentBody();
            if (!body || !Run.instance) return;
            SynthArsenal arsenal = body.GetComponent<SynthArsenal>();
            // The threshold is inclusive, so exactly 200 hits grants.
            if (arsenal && arsenal.DirectHits >= 200) Grant();
        }
    }
}
