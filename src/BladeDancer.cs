/*
 * Registers a non-stacking surf buff that adds 0.7 to the move speed multiplier, plus an
 * unlockable with its achievement text, and holds the two server-side damage helpers the sword
 * states share. Contact sweeps a capsule between two positions and passes each eligible hurt box
 * to Hit, which builds and applies one damage event and then fires the global on-hit events.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public static class BladeDancer
    {
        public static BuffDef SurfBuff;
        public static UnlockableDef SurfUnlock;

        private static RecalculateStatsAPI.StatHookEventHandler surfSpeed = (body, args) =>
        {
            if (body.HasBuff(SurfBuff)) args.moveSpeedMultAdd += 0.7f;
        };

        /// <summary>
        /// Call once during content setup: each call creates new definitions and subscribes the
        /// speed hook again.
        /// </summary>
        public static void Register()
        {
            SurfBuff = ScriptableObject.CreateInstance<BuffDef>();
            SurfBuff.name = "SynthSwordSurf";
            SurfBuff.canStack = false;
            SurfBuff.iconSprite = SynthIcons.Make(4);
            SurfBuff.buffColor = Plugin.Accent;
            ContentAddition.AddBuffDef(SurfBuff);
            RecalculateStatsAPI.GetStatCoefficients += surfSpeed;

            SurfUnlock = ScriptableObject.CreateInstance<UnlockableDef>();
            SurfUnlock.cachedName = "Skills.Synth.Schwertsurfen";
            SurfUnlock.nameToken = "SYNTH_SURF_NAME";
            SurfUnlock.achievementIcon = SynthIcons.Make(4);
            ContentAddition.AddUnlockableDef(SurfUnlock);
            SynthLocale.Add("ACHIEVEMENT_TOXSYNTHSURF_NAME", "Synth: Klingen in Bewegung");
            SynthLocale.Add("ACHIEVEMENT_TOXSYNTHSURF_DESCRIPTION", "Besiege als Synth in einem Run 20 Gegner mit Klingenwirbel.");
        }

        /// <summary>Sword hit: coefficient scales with the character's damage.</summary>
        public static void Hit(CharacterBody owner, HurtBox hurt, float coefficient, float proc, DamageSource source)
        {
            HealthComponent health = hurt ? hurt.healthComponent : null;
            // Returns without effect off the server, or for a missing owner, a missing or dead
            // target, the owner itself, or a target on the owner's team.
            if (!NetworkServer.active || !owner || !health || !health.alive || health == owner.healthComponent || hurt.teamIndex == owner.teamComponent.teamIndex) return;
            DamageInfo info = new DamageInfo
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                position = hurt.transform.position,
                damage = owner.damage * coefficient,
                crit = Util.CheckRoll(owner.crit, owner.master),
                procCoefficient = proc,
                damageType = new DamageTypeCombo { damageSource = source },
            };
            health.TakeDamage(info);
            if (GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            }
        }

        /// <summary>Sweep a path between two positions, hitting everyone in the band once (respecting re-hit delay).</summary>
        public static void Contact(CharacterBody owner, Vector3 from, Vector3 to, float coefficient, float proc, System.Collections.Generic.Dictionary<HealthComponent, float> next, float delay)
        {
            if (!NetworkServer.active) return;
            if (Vector3.Distance(from, to) > 8f) from = to; // respawn / blink jump: no retroactive hits along the way
            // The capsule runs from 0.8 below the start to 0.3 above the end, stretching the band
            // vertically around the core path.
            Vector3 a = from - Vector3.up * 0.8f;
            Vector3 b = to + Vector3.up * 0.3f;
            // Radius is the larger of 0.7 and body radius plus 0.25, times the arsenal size: a
            // body radius of 0.6 gives 0.85 before scaling.
            float radius = Mathf.Max(0.7f, owner.radius + 0.25f) * SynthArsenal.Size(owner);
            foreach (Collider collider in Physics.OverlapCapsule(a, b, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurt = collider.GetComponent<HurtBox>();
                if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || hurt.healthComponent == owner.healthComponent || hurt.teamIndex == owner.teamComponent.teamIndex) continue;
                // next holds each target's earliest next-hit time; with delay 0.5, a hit at 3.0 s
                // blocks that target until 3.5 s, and a second hurt box of the same target in this
                // overlap is skipped at once.
                if (next.TryGetValue(hurt.healthComponent, out float ready) && Time.time < ready) continue;
                next[hurt.healthComponent] = Time.time + delay;
                // Every contact hit is tagged as Utility, whichever skill swept it.
                Hit(owner, hurt, coefficient, proc, DamageSource.Utility);
            }
        }
    }
}
