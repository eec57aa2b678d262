/*
 * Holds the tunable numbers for a two-crossbow kit, the buff and projectile prefabs built from
 * them, a component that lets a bolt pierce, and the rapid-fire skill state. HunterBalance.Load
 * binds every setting through the config file and copies each value into a static field that the
 * other types read. HunterKit.RegisterBuff creates the buff and adds move speed while a body has
 * it; Cleanup removes that hook. BuildProjectiles clones Plugin's bolt prefabs, so those must
 * exist first, and Choose swaps a requested prefab for its burning twin while the buff is active.
 * SynthPiercingBolt sweeps each physics step on the server so that one bolt damages each enemy
 * once and stops only at terrain.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.HudOverlay;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace SynthSurvivor
{
    /// <summary>
    /// The fields keep the values read when Load ran. Percentage settings are divided by 100 into
    /// coefficients, so the default of 250 becomes 2.5.
    /// </summary>
    public static class HunterBalance
    {
        public static float PierceDamage;
        public static float StormDamage;
        public static float StormRate;
        public static float StormDuration;
        public static float StormAngle;
        public static float StormCooldown;
        public static float DisengageDamage;
        public static float DisengageRadius;
        public static float DisengageDistance;
        public static float DisengageCooldown;
        public static float HuntDuration;
        public static float HuntCooldown;
        public static float HuntSpeed;
        public static float HookRange;
        public static float HookCooldown;
        /// <summary>
        /// Value appends one entry per setting each time Load runs, and nothing here clears the
        /// list.
        /// </summary>
        public static readonly List<ConfigEntry<float>> Entries = new List<ConfigEntry<float>>();
        public static void Load(ConfigFile config)
        {
            PierceDamage = Value(config, "Durchbohren", "Schaden pro Bolzen", 250f, 1f, 2000f, "Prozent Grundschaden pro Bolzen. Zwei durchbohrende Bolzen.") / 100f;
            StormDamage = Value(config, "Pfeilsturm", "Schaden pro Bolzen", 70f, 1f, 1000f, "Prozent Grundschaden pro Bolzen. Proc-Koeffizient 0,4.") / 100f;
            // Unlike the damage settings, this stays in bolts per second; Arrowstorm turns it into
            // a shot interval.
            StormRate = Value(config, "Pfeilsturm", "Bolzen pro Sekunde", 14f, 2f, 40f, "Gesamtrate beider Armbrüste bei Angriffstempo 1. Skaliert mit Angriffstempo.");
            StormDuration = Value(config, "Pfeilsturm", "Maximale Dauer", 5f, 0.5f, 10f, "Sekunden. Loslassen von M2 beendet den Sturm sofort.");
            StormAngle = Value(config, "Pfeilsturm", "Horizontaler Winkel", 40f, 5f, 90f, "Gesamter horizontaler Fächerwinkel in Grad. Vertikale Streuung: 8 Grad.");
            StormCooldown = Value(config, "Pfeilsturm", "Abklingzeit", 10f, 1f, 60f, "Sekunden ab Ende des Sturms.");
            DisengageDamage = Value(config, "Disengage", "Explosionsschaden", 250f, 1f, 2000f, "Prozent Grundschaden am Absprungort. Betäubt 1 Sekunde.") / 100f;
            DisengageRadius = Value(config, "Disengage", "Explosionsradius", 4f, 1f, 12f, "Meter. Wände blockieren die Explosion.");
            DisengageDistance = Value(config, "Disengage", "Sprungweite", 12f, 3f, 25f, "Ungefähre horizontale Sprungweite in Metern auf ebenem Gelände.");
            DisengageCooldown = Value(config, "Disengage", "Abklingzeit", 8f, 1f, 60f, "Sekunden ab Ende des Sprungs.");
            HuntDuration = Value(config, "Wilde Jagd", "Dauer", 8f, 1f, 30f, "Sekunden. Bolzen durchbohren Gegner und entzünden sie.");
            HuntCooldown = Value(config, "Wilde Jagd", "Abklingzeit", 30f, 1f, 90f, "Sekunden ab Ende der Wilden Jagd.");
            HuntSpeed = Value(config, "Wilde Jagd", "Bewegungstempo", 20f, 0f, 100f, "Zusätzliches Bewegungstempo in Prozent.") / 100f;
            HookRange = Value(config, "Jägerhaken", "Reichweite", 60f, 10f, 100f, "Meter. Nur Gelände, keine Gegner. Halten zum Schwingen, loslassen zum Lösen.");
            HookCooldown = Value(config, "Jägerhaken", "Abklingzeit", 6f, 1f, 30f, "Sekunden ab Lösen des Hakens.");
        }
        private static float Value(ConfigFile c, string group, string name, float value, float min, float max, string text)
        {
            // The range limits what the config accepts, and the description is extended with a
            // note that changes need a game restart. Value returns entry.Value as it is right now,
            // so later edits to the entry never reach the static fields.
            ConfigEntry<float> entry = c.Bind(group, name, value, new ConfigDescription(text + " Änderungen nach Spielneustart.", new AcceptableValueRange<float>(min, max)));
            Entries.Add(entry); return entry.Value;
        }
        /// <summary>
        /// Formats a coefficient as a percentage with at most one decimal, independent of the
        /// player's locale: 2.5 gives "250 %".
        /// </summary>
        public static string P(float coefficient) { return (coefficient * 100f).ToString("0.#", CultureInfo.InvariantCulture) + " %"; }
        /// <summary>
        /// Formats with at most one decimal using invariant digits, so 12 gives "12" and 0.5 gives
        /// "0.5".
        /// </summary>
        public static string N(float number) { return number.ToString("0.#", CultureInfo.InvariantCulture); }
    }
    public static class HunterKit
    {
        /// <summary>
        /// These stay null until BuildProjectiles runs.
        /// </summary>
        public static GameObject PiercingBolt, StormBolt, FireBolt, FireVolley, FireStorm;
        public static BuffDef HuntBuff;
        public static Material FireMaterial;
        public static void RegisterBuff()
        {
            // With canStack false the buff is simply present or absent, which is all that Stats
            // and Burning test.
            HuntBuff = ScriptableObject.CreateInstance<BuffDef>(); HuntBuff.name = "SynthWildHunt"; HuntBuff.buffColor = new Color(1f, .27f, .06f); HuntBuff.iconSprite = SynthIcons.Make(10); HuntBuff.canStack = false; ContentAddition.AddBuffDef(HuntBuff);
            // Cleanup must detach this same static handler.
            RecalculateStatsAPI.GetStatCoefficients += Stats;
        }
        public static void Cleanup() { RecalculateStatsAPI.GetStatCoefficients -= Stats; }
        /// <summary>
        /// With the default setting of 20, HuntSpeed is 0.2, so a buffed body gets +0.2 on its move
        /// speed multiplier.
        /// </summary>
        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) { if (HuntBuff && body.HasBuff(HuntBuff)) args.moveSpeedMultAdd += HunterBalance.HuntSpeed; }
        /// <summary>
        /// Returns false when there is no body or when the buff has not been registered yet.
        /// </summary>
        public static bool Burning(CharacterBody body) { return body && HuntBuff && body.HasBuff(HuntBuff); }
        public static void BuildProjectiles()
        {
            PiercingBolt = Piercer(Plugin.VolleyBolt, "SynthPiercingBolt", .7f, false);
            // StormBolt keeps its source's normal impact behaviour; only its proc coefficient
            // changes. It must be created before the next line clones it into FireStorm.
            StormBolt = PrefabAPI.InstantiateClone(Plugin.Bolt, "SynthStormBolt");
            StormBolt.GetComponent<ProjectileController>().procCoefficient = .4f; ContentAddition.AddProjectile(StormBolt);
            // Three burning variants, which Choose maps to: single bolt, volley, and storm.
            FireBolt = Piercer(Plugin.Bolt, "SynthFireBolt", 1f, true); FireVolley = Piercer(Plugin.VolleyBolt, "SynthFireVolley", .7f, true); FireStorm = Piercer(StormBolt, "SynthFireStorm", .4f, true);
        }
        /// <summary>
        /// Turns a clone into a piercing bolt. Removing the single-target impact keeps the bolt
        /// from dying on its first hit, and trigger colliders keep physics from stopping it. The
        /// added SynthPiercingBolt then deals all the damage.
        /// </summary>
        private static GameObject Piercer(GameObject source, string name, float proc, bool burning)
        {
            GameObject prefab = PrefabAPI.InstantiateClone(source, name);
            ProjectileSingleTargetImpact stop = prefab.GetComponent<ProjectileSingleTargetImpact>();
            if (stop) Object.DestroyImmediate(stop);
            foreach (Collider collider in prefab.GetComponents<Collider>()) collider.isTrigger = true;
            prefab.AddComponent<SynthPiercingBolt>();
            ProjectileController projectile = prefab.GetComponent<ProjectileController>(); projectile.procCoefficient = proc;
            if (burning)
            {
                // Burning variants get a freshly built ghost with bolt geometry and a fire effect
                // instead of the source's visual.
                GameObject ghost = PrefabAPI.CreateEmptyPrefab(name + "Ghost", false);
                ghost.AddComponent<ProjectileGhostController>(); SynthGeometry.Bolt(ghost.transform, false, false); SynthFireVisual.Create(ghost.transform, true);
                projectile.ghostPrefab = ghost; projectile.ghostPrefabAddress = null;
                // Writes the same ghost into ProjectileController's non-public
                // ghostAssetOrDirectReference field through reflection. GetField returns null if
                // no field has that name, and SetValue on null would throw.
                typeof(ProjectileController).GetField("ghostAssetOrDirectReference", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(projectile, new RoR2.ContentManagement.AssetOrDirectReference<GameObject> { directRef = ghost });
            }
            ContentAddition.AddProjectile(prefab); return prefab;
        }
        /// <summary>
        /// Returns the prefab unchanged unless the body is burning. In that case the volley or
        /// piercing bolt maps to FireVolley, the storm bolt to FireStorm, and anything else, such
        /// as Plugin.Bolt, to FireBolt.
        /// </summary>
        public static GameObject Choose(GameObject prefab, CharacterBody body)
        {
            if (!Burning(body)) return prefab;
            if (prefab == Plugin.VolleyBolt || prefab == PiercingBolt) return FireVolley;
            if (prefab == StormBolt) return FireStorm;
            return FireBolt;
        }
    }
    /// <summary>
    /// Applies damage along the path the projectile moved since the last physics step, hitting
    /// enemies in order of distance until terrain is reached.
    /// </summary>
    public sealed class SynthPiercingBolt : MonoBehaviour
    {
        /// <summary>
        /// The position at the end of the last processed step. It is reset in Initialized so the
        /// first sweep starts where the projectile is once initialized, not where Awake saw it.
        /// </summary>
        private Vector3 previous;
        private ProjectileController controller;
        private ProjectileDamage damage;
        private bool dead;
        /// <summary>
        /// Ensures each health component is damaged at most once per bolt, across all steps.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        /// <summary>
        /// These are fixed buffers: casts that find more than 64 or 32 colliders drop the extra
        /// results.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[64];
        private readonly Collider[] overlaps = new Collider[32];
        private void Awake() { controller = GetComponent<ProjectileController>(); damage = GetComponent<ProjectileDamage>(); previous = transform.position; controller.onInitialized += Initialized; }
        private void Initialized(ProjectileController projectile) { previous = transform.position; }
        private void OnDestroy() { if (controller) controller.onInitialized -= Initialized; }
        private void FixedUpdate()
        {
            if (!NetworkServer.active || dead || !controller || !controller.owner || !damage) return;
            Vector3 delta = transform.position - previous; float length = delta.magnitude;
            // `previous` is not advanced here, so very small movements add up until a sweep runs.
            if (length < .0001f) return;
            Vector3 direction = delta / length;
            // Terrain is checked first, and the enemy sweep below is shortened to the wall
            // distance so nothing behind the wall is hit.
            bool hitWall = Physics.Raycast(previous, direction, out RaycastHit wall, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float first = hitWall ? wall.distance : length;
            // A sphere cast ignores colliders that already overlap its start sphere, so this
            // overlap catches enemies touching the start point and reports them at distance 0.
            int close = Physics.OverlapSphereNonAlloc(previous, .12f, overlaps, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < close; i++) Hit(overlaps[i], overlaps[i].ClosestPoint(previous), direction, 0f);
            int count = Physics.SphereCastNonAlloc(previous, .12f, direction, hits, first, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            // SphereCastNonAlloc returns hits in no guaranteed order. This insertion sort puts
            // them nearest first, so damage is applied along the flight path in order.
            for (int i = 1; i < count; i++) { RaycastHit hit = hits[i]; int j = i - 1; while (j >= 0 && hits[j].distance > hit.distance) { hits[j + 1] = hits[j]; j--; } hits[j + 1] = hit; }
            for (int i = 0; i < count; i++) Hit(hits[i].collider, hits[i].point, direction, hits[i].distance);
            previous = transform.position;
            // `dead` stops any further step from running before Destroy takes effect.
            if (hitWall) { dead = true; Destroy(gameObject); }
        }
        private void Hit(Collider collider, Vector3 point, Vector3 direction, float distance)
        {
            HurtBox target = collider.GetComponent<HurtBox>();
            // Skips missing or dead targets, the owner, teammates, and anything this bolt has
            // already hit. victims.Add is evaluated last, so only a target that passes every other
            // check gets recorded.
            if (!target || !target.healthComponent || !target.healthComponent.alive || target.healthComponent.gameObject == controller.owner || target.teamIndex == controller.teamFilter.teamIndex || !victims.Add(target.healthComponent)) return;
            // Builds a BulletAttack only to reuse its hit callback, carrying over the projectile's
            // damage, crit, proc and damage type without firing a ray.
            BulletAttack bullet = new BulletAttack { owner = controller.owner, weapon = gameObject, origin = previous, aimVector = direction, damage = damage.damage, procCoefficient = controller.procCoefficient, procChainMask = controller.procChainMask, isCrit = damage.crit, damageType = damage.damageType, damageColorIndex = damage.damageColorIndex, falloffModel = BulletAttack.FalloffModel.None };
            // The hit keeps the hurtbox's own damage modifier, and the surface normal points back
            // along the flight direction.
            BulletAttack.BulletHit impact = new BulletAttack.BulletHit { ray = new Ray(previous, direction), point = point, collider = collider, hitHurtBox = target, hurtBox = target, entityObject = target.healthComponent.gameObject, damageModifier = target.damageModifier, surfaceNormal = -direction, distance = distance };
            bullet.hitCallback(bullet, ref impact);
        }
    }
    /// <summary>
    /// Fires bolts alternately from the two hands while the secondary button is held, up to
    /// StormDuration.
    /// </summary>
    public sealed class Arrowstorm : SynthAttack
    {
        /// <summary>
        /// nextShot is the fixedAge at which the next bolt is due. sequence counts the bolts fired
        /// and drives the hand choice and the spread.
        /// </summary>
        private float nextShot; private int sequence;
        public int Shots { get; private set; }
        public override void OnEnter() { base.OnEnter(); duration = HunterBalance.StormDuration; control.Animate("Storm", duration, 0); }
        public override void FixedUpdate()
        {
            // Release is ignored for the first 0.06 s of the state, and only the authority ends
            // it.
            if (isAuthority && fixedAge > .06f && !inputBank.skill2.down) { outer.SetNextStateToMain(); return; }
            characterBody.isSprinting = false;
            // Default 14 bolts/s at attack speed 1 gives an interval of about 0.071 s; at attack
            // speed 2 it is about 0.036 s. Attack speed is floored at 0.1 so the interval stays
            // finite.
            float interval = 1f / (HunterBalance.StormRate * Mathf.Max(.1f, characterBody.attackSpeed)); int shots = 0;
            // When the interval is shorter than a step, several bolts that are due fire in one
            // step. The cap is 4 per step, and any shots still owed carry over because nextShot
            // stays behind fixedAge.
            while (fixedAge < duration && fixedAge >= nextShot && shots++ < 4)
            {
                // Yields an offset in [-0.5, 0.5) that is scaled by StormAngle. Bolt 0 gives -0.5,
                // which is -20° at 40°; bolt 1 gives about 0.118, about 4.7°.
                float window = Mathf.Repeat(sequence * .618034f, 1f) - .5f;
                // Vertical offset in [-4, 4]. Bolt 1 gives sin(2.4) × 4 ≈ 2.7.
                float height = Mathf.Sin(sequence * 2.399963f) * 4f;
                int hand = sequence++ % 2;
                Shoot(HunterKit.StormBolt, HunterBalance.StormDamage, hand, DamageSource.Secondary, false, window * HunterBalance.StormAngle, height);
                // The hand animation lasts two intervals, but never less than 0.06 s.
                Shots++; nextShot += interval; control.HandStart[hand] = Time.time; control.HandDuration[hand] = Mathf.Max(.06f, 2f * interval);
            }
            base.FixedUpdate();
        }
        /// <summary>
        /// Resets the motion and both hand timers; control is null-checked before use.
        /// </summary>
        public override void OnExit() { if (control) { control.Motion = "Idle"; control.HandDuration[0] = control.HandDuration[1] = 0f; } base.OnExit(); }
    }
}
