/*
 * Runs a survivor's weapon kit: one component per body tracks Resonance stacks, five sword slots,
 * echo spots, a ticking blade ring and a delayed star strike, and the skill states below call into
 * it. Register, RegisterStates and BuildProjectiles set up the buff, stat hook, states and
 * projectile prefabs, and must run before any body fires, because Fire and Echo read the static
 * prefab fields. Stacks rise on arcane hits or Resonate, start to decay three seconds after the
 * last hit, and scale attack speed and blast radius. SynthShot sits on each spawned projectile,
 * scales its collider and ghost by the owner's stacks, and uses up a pending echo. Timed effects
 * run in FixedUpdate; damage is dealt only where NetworkServer.active holds.
 */
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SynthSurvivor {
    /// <summary>
    /// Per-body state for one caster, read through GetComponent by projectiles, skill states and
    /// the static damage handler.
    /// </summary>
    public sealed class SynthArsenal : MonoBehaviour {
        /// <summary>
        /// Stackable buff kept between 0 and 8 by the Mathf.Min(8, …) writes; each stack adds 3%
        /// attack speed in Stats and 8% to RadiusMultiplier.
        /// </summary>
        public static BuffDef Resonance;
        public static UnlockableDef SwordUnlock;
        public static GameObject Magic, Sword, MagicEcho, SwordEcho;
        /// <summary>
        /// Tinted prefab tables indexed by SynthTint.Of(Body): slot 0 holds the default
        /// Magic/MagicEcho, slots 1 to 5 hold palette variants built in BuildProjectiles.
        /// </summary>
        public static readonly GameObject[] MagicBy = new GameObject[6], EchoBy = new GameObject[6];
        public CharacterBody Body;
        public Vector3 RingPoint, StarPoint;
        public bool RingActive, StarActive;
        public int SwordIndex;
        /// <summary>
        /// A value of zero or less means the slot is free; Usable rejects any positive value, and
        /// ArcaneImpulse writes the launch Time.time here.
        /// </summary>
        public readonly float[] SwordLaunch = new float[] { -100f, -100f, -100f, -100f, -100f };
        /// <summary>
        /// Earliest Time.time at which each slot may be used again; all zero at start, so every
        /// slot begins ready.
        /// </summary>
        public readonly float[] SwordReady = new float[5];
        public int SwapSlot = -1;
        /// <summary>
        /// The -10 defaults keep SlashSlot at -1 before the first slash, since -10 + 0.4 lies below
        /// any Time.time.
        /// </summary>
        public float LastSlash = -10f, SlashStart = -10f, SlashDuration = 0.4f;
        /// <summary>
        /// ringStart and nextTick schedule ring ticks; echoUntil closes the one-shot echo window;
        /// lastHit and nextDecay drive Resonance decay.
        /// </summary>
        private float ringStart, nextTick, echoUntil, lastHit, nextDecay;
        private Vector3 echoPoint;
        /// <summary>
        /// ticks counts ring blasts already fired and is capped at 8 by FixedUpdate.
        /// </summary>
        private int ticks, starIndex;
        /// <summary>
        /// EchoSpots and echoEnds are parallel lists: the same index is one echo's position and its
        /// expiry time, so they are added and removed together.
        /// </summary>
        public readonly List<Vector3> EchoSpots = new List<Vector3>();
        private readonly List<float> echoEnds = new List<float>();
        private float starStart;
        public bool Dancing, Dashing, Surfing, Domain;
        public float HideUntil, ParryUntil;
        public int Counters;
        public float DomainStart;
        private bool starFour;
        /// <summary>
        /// During the slash window gives 0 for a positive SlashDir and 4 otherwise, and -1 outside
        /// it; for example SlashStart 10, duration 0.4, SlashDir 1 at time 10.2 gives 0.
        /// </summary>
        public int SlashSlot { get { return Time.time < SlashStart + SlashDuration ? (SlashDir > 0 ? 0 : 4) : -1; } }
        public int SlashStep, SlashDir;
        public float MirrorUntil;
        public bool SlashHeavy;
        public bool Feral;
        public int DirectHits;

        /// <summary>
        /// Slot 2 is also withheld while Surfing, even when it is home and off cooldown.
        /// </summary>
        public bool Usable(int i) { return SwordLaunch[i] <= 0f && Time.time >= SwordReady[i] && !(Surfing && i == 2); }
        /// <summary>
        /// Gives the primary's final recharge interval only when the primary skill's name token
        /// matches; with no body, no skill locator or another primary it gives 0.
        /// </summary>
        public float HunterCooldown { get {
            GenericSkill s = Body && Body.skillLocator ? Body.skillLocator.primary : null;
            return s && s.skillDef && s.skillDef.skillNameToken == "SYNTH_HUNTERS_NAME" ? s.CalculateFinalRechargeInterval() : 0f;
        } }
        public int FreeSwords() { int c = 0; for (int i = 0; i < 5; i++) if (Usable(i)) c++; return c; }
        /// <summary>
        /// Round-robin search starting at SwordIndex; for example SwordIndex 3 with slots 3 and 4
        /// busy checks 3, 4, 0, returns 0 and sets SwordIndex to 1. SwordIndex may become 5, which
        /// the modulo wraps; on -1 it is left unchanged.
        /// </summary>
        public int NextSword() {
            for (int n = 0; n < 5; n++) {
                int i = (SwordIndex + n) % 5;
                if (Usable(i)) { SwordIndex = i + 1; return i; }
            }
            return -1;
        }
        /// <summary>
        /// Falls back to 1 for a null body or one without this component.
        /// </summary>
        public static float Size(CharacterBody b) { SynthArsenal s = b ? b.GetComponent<SynthArsenal>() : null; return s ? s.RadiusMultiplier : 1f; }
        /// <summary>
        /// Ranges from 1 to 1.64; for example 5 stacks give 1 + 0.08 × 5 = 1.4. Needs Body, which
        /// Awake sets.
        /// </summary>
        public float RadiusMultiplier { get { return 1f + .08f * Mathf.Clamp(Body.GetBuffCount(Resonance), 0, 8); } }

        /// <summary>
        /// Subscribes Stats to the stat hook, so it must run only once, or each extra subscription
        /// adds the attack speed bonus again.
        /// </summary>
        public static void Register() {
            Resonance = ScriptableObject.CreateInstance<BuffDef>();
            Resonance.name = "SynthEinklang";
            Resonance.canStack = true;
            Resonance.buffColor = Plugin.Accent;
            Resonance.iconSprite = SynthIcons.Make(15);
            ContentAddition.AddBuffDef(Resonance);
            SynthLocale.Add("ACHIEVEMENT_TOXSYNTHEINKLANG_NAME", "Synth: Einklang halten");
            SynthLocale.Add("ACHIEVEMENT_TOXSYNTHEINKLANG_DESCRIPTION", "Lande als Synth in einem Run 200 direkte Primärtreffer bei vollem Einklang. Item-Procs und Nachbildungen zählen nicht.");
            RecalculateStatsAPI.GetStatCoefficients += Stats;
        }
        /// <summary>
        /// Adds 0.03 per stack to the additive attack speed multiplier, so 8 stacks give +24%.
        /// </summary>
        static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) {
            if (Plugin.IsSynth(body)) args.attackSpeedMultAdd += body.GetBuffCount(Resonance) * .03f;
        }

        /// <summary>
        /// The created flags are read into one local and not checked; BladeDancer registers its own
        /// content after the states.
        /// </summary>
        public static void RegisterStates() {
            bool created;
            ContentAddition.AddEntityState<ArcaneImpulse>(out created);
            ContentAddition.AddEntityState<BladeSlash>(out created);
            ContentAddition.AddEntityState<BladeHammerCast>(out created);
            ContentAddition.AddEntityState<BanishCircleCast>(out created);
            ContentAddition.AddEntityState<BladeSwapThrow>(out created);
            ContentAddition.AddEntityState<BladeSwapArrive>(out created);
            ContentAddition.AddEntityState<FeralRun>(out created);
            ContentAddition.AddEntityState<ArcaneEchoCast>(out created);
            ContentAddition.AddEntityState<SynthSixSeven>(out created);
            ContentAddition.AddEntityState<SwordVolley>(out created);
            ContentAddition.AddEntityState<BladeCommand>(out created);
            ContentAddition.AddEntityState<HoverStep>(out created);
            ContentAddition.AddEntityState<Starbreak>(out created);
            ContentAddition.AddEntityState<BladeDance>(out created);
            ContentAddition.AddEntityState<BladeDash>(out created);
            ContentAddition.AddEntityState<BladeSurf>(out created);
            ContentAddition.AddEntityState<BladeDomain>(out created);
            ContentAddition.AddEntityState<BladeWhirl>(out created);
            ContentAddition.AddEntityState<HunterSwordCast>(out created);
            ContentAddition.AddEntityState<BladeCageCast>(out created);
            ContentAddition.AddEntityState<SwordLanceCharge>(out created);
            ContentAddition.AddEntityState<MirrorBladeCast>(out created);
            ContentAddition.AddEntityState<BladeCometCast>(out created);
            BladeDancer.Register();
        }
        /// <summary>
        /// The component must sit on the same GameObject as the CharacterBody, since every member
        /// that reads Body relies on this lookup.
        /// </summary>
        void Awake() { Body = GetComponent<CharacterBody>(); }

        /// <summary>
        /// Clones Plugin.Bolt through Projectile, so Plugin.Bolt must exist first; palette names
        /// for indices 1 to 5 make each prefab name unique.
        /// </summary>
        public static void BuildProjectiles() {
            Magic = SynthFireball.Build("SynthArcaneImpulse", false);
            MagicBy[0] = Magic;
            Sword = Projectile("SynthSwordProjectile", true, false);
            MagicEcho = SynthFireball.Build("SynthArcaneEcho", true);
            EchoBy[0] = MagicEcho;
            for (int i = 1; i < 6; i++) {
                MagicBy[i] = SynthFireball.Build("SynthArcaneImpulse" + SynthTint.Palettes[i].Name, false, i);
                EchoBy[i] = SynthFireball.Build("SynthArcaneEcho" + SynthTint.Palettes[i].Name, true, i);
            }
            SwordEcho = Projectile("SynthSwordEcho", true, true);
        }
        /// <summary>
        /// Turns a clone of Plugin.Bolt into a sword or lance projectile: removes its metadata
        /// component, adds SynthShot with the flags, sets speed (75 sword, 100 otherwise) and a 6
        /// second lifetime, swaps colliders for one sphere and attaches a fresh ghost.
        /// </summary>
        static GameObject Projectile(string name, bool sword, bool echo) {
            GameObject projectile = PrefabAPI.InstantiateClone(Plugin.Bolt, name, true);
            SynthProjectileMetadata metadata = projectile.GetComponent<SynthProjectileMetadata>();
            if (metadata) UnityEngine.Object.DestroyImmediate(metadata);
            SynthShot shot = projectile.AddComponent<SynthShot>();
            shot.IsSword = sword;
            shot.IsEcho = echo;
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = sword ? 75 : 100;
            simple.lifetime = 6;
            // Every existing collider is removed so the added sphere alone sets hit size; its
            // radius matches the default SynthShot later scales.
            foreach (Collider c in projectile.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            SphereCollider collider = projectile.AddComponent<SphereCollider>();
            collider.radius = sword ? .17f : .22f;
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            controller.procCoefficient = 1;

            GameObject ghost = PrefabAPI.CreateEmptyPrefab(name + "Ghost", false);
            ghost.AddComponent<ProjectileGhostController>();
            if (sword) SynthVisuals.Sword(ghost.transform, "Sword", Vector3.zero, Quaternion.Euler(90, 0, 0), .8f);
            else SynthVisuals.Lance(ghost.transform);
            controller.ghostPrefab = ghost;
            // The ghost is set both on ghostPrefab and, by reflection, on the controller's
            // asset-or-direct reference field, so both point at the same ghost.
            RoR2.ContentManagement.AssetOrDirectReference<GameObject> reference = new RoR2.ContentManagement.AssetOrDirectReference<GameObject>();
            reference.directRef = ghost;
            // If no field of that name exists, GetField returns null and the SetValue call throws.
            typeof(ProjectileController).GetField("ghostAssetOrDirectReference",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(controller, reference);
            ContentAddition.AddProjectile(projectile);
            return projectile;
        }

        /// <summary>
        /// Server-side damage handler: DirectHits rises only when the attacker already had 8 stacks
        /// before this hit and a run exists; stacks then rise by one, capped at 8, and decay is put
        /// off for 3 seconds. For example a hit at 8 stacks adds one DirectHit and stays at 8.
        /// </summary>
        public static void Damage(DamageReport report) {
            if (!NetworkServer.active || !report.attackerBody || !Plugin.IsSynth(report.attackerBody) || report.damageDealt <= 0 || report.damageInfo.rejected) return;
            // A null inflictor leaves shot null, so the return below skips the hit.
            SynthShot shot = report.damageInfo.inflictor ? report.damageInfo.inflictor.GetComponent<SynthShot>() : null;
            if (!shot || shot.IsEcho || shot.IsSword) return; // only her arcane blasts feed Einklang
            SynthArsenal a = report.attackerBody.GetComponent<SynthArsenal>();
            if (report.attackerBody.GetBuffCount(Resonance) >= 8 && Run.instance) a.DirectHits++;
            report.attackerBody.SetBuffCount(Resonance.buffIndex,
                Mathf.Min(8, report.attackerBody.GetBuffCount(Resonance) + 1));
            a.lastHit = Time.time;
            a.nextDecay = Time.time + 3f;
        }

        /// <summary>
        /// Aim point up to 60 m out: hits on world or precise hurtbox layers, triggers included,
        /// are checked, the caster's own colliders and hurtboxes skipped, and the nearest hit kept,
        /// since RaycastAll does not sort its results. With no hit the point 60 m along the aim is
        /// returned.
        /// </summary>
        public static Vector3 Target(CharacterBody body) {
            Ray aim = Plugin.Aim(body);
            Vector3 point = aim.GetPoint(60f);
            float nearest = 60f;
            foreach (RaycastHit h in Physics.RaycastAll(aim, 60f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                if (h.collider.transform.IsChildOf(body.transform) || h.distance >= nearest) continue;
                HurtBox box = h.collider.GetComponent<HurtBox>();
                if (box && box.healthComponent == body.healthComponent) continue;
                nearest = h.distance; point = h.point;
            }
            return point;
        }

        /// <summary>
        /// Spawns 0.3 m ahead of the aim origin unless the first-person emission gives a hand
        /// point; swords deal 1.8× damage, arcane shots SynthFireball.Damage with the current tint.
        /// Crit is rolled for each projectile.
        /// </summary>
        public void Fire(bool sword, int hand) {
            Ray aim = Plugin.Aim(Body);
            Vector3 position = aim.origin + aim.direction * 0.3f, direction = aim.direction;
            if (SynthFirstPerson.TryEmission(Body, hand, out Vector3 p, out Vector3 d)) { position = p; direction = d; }
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                projectilePrefab = sword ? Sword : MagicBy[SynthTint.Of(Body)], owner = gameObject,
                position = position, rotation = Util.QuaternionSafeLookRotation(direction),
                damage = Body.damage * (sword ? 1.8f : SynthFireball.Damage),
                crit = Util.CheckRoll(Body.crit, Body.master),
                damageTypeOverride = new DamageTypeCombo { damageSource = DamageSource.Primary, damageType = DamageType.Generic }
            });
            // Arcane shots alone get copies: each live echo spot fires its own bolt at a fresh
            // Target raycast, spawned 0.4 m along its direction and scaled by BoltShare, tagged as
            // Utility damage.
            if (EchoLive && !sword) foreach (Vector3 spot in EchoSpots) {
                Vector3 aimAt = Target(Body), dir = (aimAt - spot).normalized;
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                    projectilePrefab = EchoBy[SynthTint.Of(Body)], owner = gameObject, position = spot + dir * .4f,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    damage = Body.damage * SynthFireball.Damage * ArcaneEchoCast.BoltShare,
                    crit = Util.CheckRoll(Body.crit, Body.master),
                    damageTypeOverride = new DamageTypeCombo { damageSource = DamageSource.Utility, damageType = DamageType.Generic }
                });
            }
        }

        /// <summary>
        /// One-shot copy: after LeaveEcho, the first non-echo projectile initialized on the server
        /// within 2 seconds is fired again from echoPoint with the original's damage and crit;
        /// zeroing echoUntil closes the window. Before any LeaveEcho, echoUntil is 0, so nothing is
        /// copied.
        /// </summary>
        public void Echo(SynthShot shot, ProjectileDamage damage, Vector3 direction) {
            if (Time.time > echoUntil) return;
            echoUntil = 0;
            Vector3 aim = Target(Body), dir = (aim - echoPoint).normalized;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                projectilePrefab = shot.IsSword ? SwordEcho : EchoBy[SynthTint.Of(Body)], owner = gameObject, position = echoPoint,
                rotation = Util.QuaternionSafeLookRotation(dir), damage = damage.damage, crit = damage.crit,
                damageTypeOverride = new DamageTypeCombo { damageSource = DamageSource.Primary, damageType = DamageType.Generic }
            });
        }
        /// <summary>
        /// Prunes expired spots before counting, so the count covers only live echoes.
        /// </summary>
        public bool EchoLive { get { Prune(); return EchoSpots.Count > 0; } }
        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited; removing from
        /// both lists keeps their indices paired.
        /// </summary>
        void Prune() { for (int i = echoEnds.Count - 1; i >= 0; i--) if (Time.time >= echoEnds[i]) { echoEnds.RemoveAt(i); EchoSpots.RemoveAt(i); } }
        /// <summary>
        /// Adds an echo at the body's current core position that lasts life seconds.
        /// </summary>
        public void EchoStart(float life) {
            Prune();
            EchoSpots.Add(Body.corePosition);
            echoEnds.Add(Time.time + life);
        }

        /// <summary>
        /// Stores the departure point for Echo, opens a 2 second window and spawns a decoy there.
        /// </summary>
        public void LeaveEcho() {
            echoPoint = Body.corePosition;
            echoUntil = Time.time + 2f;
            SynthDecoy.Spawn(Body);
        }

        /// <summary>
        /// nextTick equals now, so the next FixedUpdate fires the first ring blast at once; a new
        /// ring resets the tick count.
        /// </summary>
        public void BeginRing(Vector3 point) {
            RingPoint = point;
            RingActive = true;
            ringStart = Time.time;
            ticks = 0;
            nextTick = Time.time;
        }
        /// <summary>
        /// The RingActive guard lets callers invoke this more than once: BladeCommand calls it in
        /// FixedUpdate and OnExit, and FixedUpdate here calls it after 3 seconds, yet the strike
        /// happens once.
        /// </summary>
        public void ReturnRing() {
            if (!RingActive) return;
            RingActive = false;
            // Four lines at 90° steps, each starting 3 m out and 1 m up from the ring centre; for
            // i = 1 the offset is (0, 1, 3). Each line runs to the caster for 1.5× damage at 0.7
            // proc.
            if (NetworkServer.active) for (int i = 0; i < 4; i++) {
                float angle = i * Mathf.PI * .5f;
                StrikeLine(RingPoint + new Vector3(Mathf.Cos(angle) * 3f, 1f, Mathf.Sin(angle) * 3f), Body.corePosition, 1.5f, .7f);
            }
        }

        /// <summary>
        /// starFour records Surfing at cast time, and that value later picks the impact damage; the
        /// impact follows 0.86 seconds after this call.
        /// </summary>
        public void BeginStars(Vector3 point) {
            StarPoint = point;
            StarActive = true;
            starIndex = 0;
            starStart = Time.time;
            starFour = Surfing;
            SynthBladeMonument.Create(point, starFour);
        }

        /// <summary>
        /// Grants a stack the same way as Damage for callers that do not go through a damage
        /// report, and only on the server.
        /// </summary>
        public void Resonate() {
            if (!NetworkServer.active) return;
            if (Body.GetBuffCount(Resonance) >= 8 && Run.instance) DirectHits++;
            Body.SetBuffCount(Resonance.buffIndex, Mathf.Min(8, Body.GetBuffCount(Resonance) + 1));
            lastHit = Time.time;
            nextDecay = Time.time + 3f;
        }

        /// <summary>
        /// Decay: once 3 seconds have passed since the last hit, one stack drops every 0.5 seconds.
        /// For example 8 stacks with the last hit at t = 10 reach 7 at 13 and 0 at 16.5, checked at
        /// fixed steps.
        /// </summary>
        void FixedUpdate() {
            SynthTint.Use(Body);
            if (NetworkServer.active && Time.time >= nextDecay && Time.time - lastHit >= 3f && Body.GetBuffCount(Resonance) > 0) {
                Body.SetBuffCount(Resonance.buffIndex, Body.GetBuffCount(Resonance) - 1);
                nextDecay = Time.time + 0.5f;
            }
            // Up to 8 ring blasts scheduled from ringStart at 0.375 s steps (0 to 2.625 s), each 5
            // m, 1× damage, 0.4 proc; ticks advance on every peer, damage only on the server.
            if (RingActive && ticks < 8 && Time.time >= nextTick) {
                if (NetworkServer.active) Blast(RingPoint, 5f, 1f, .4f, false, DamageSource.Secondary);
                ticks++;
                nextTick = ringStart + ticks * .375f;
            }
            if (RingActive && Time.time - ringStart >= 3f) ReturnRing();
            // Visuals and burning ground appear on each peer running this; the server blast uses
            // 9.75 m × RadiusMultiplier, for example 9.75 × 1.64 ≈ 16 m at 8 stacks, and 11.2× or
            // 14× damage.
            if (StarActive && Time.time >= starStart + .86f) {
                SynthVisuals.Impact(StarPoint);
                SynthBurningGround.Create(Body, StarPoint);
                if (NetworkServer.active) Blast(StarPoint, 9.75f * RadiusMultiplier, starFour ? 11.2f : 14f, 1f, true);
                StarActive = false;
            }
        }

        /// <summary>
        /// Flat blast with no falloff or knockback force; when pull is set, non-champion bodies of
        /// other teams with a motor, whose core lies within the radius, get their velocity set to
        /// 10 m/s toward the point plus 2 m/s up.
        /// </summary>
        void Blast(Vector3 point, float radius, float damage, float proc, bool pull, DamageSource source = DamageSource.Special) {
            new BlastAttack {
                attacker = gameObject, inflictor = gameObject, teamIndex = Body.teamComponent.teamIndex,
                position = point, radius = radius, baseDamage = Body.damage * damage, baseForce = 0f,
                procCoefficient = proc, crit = Util.CheckRoll(Body.crit, Body.master),
                falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageType = new DamageTypeCombo { damageSource = source }
            }.Fire();
            if (pull) foreach (HurtBox box in HurtBox.readOnlyBullseyesList) {
                CharacterBody body = box.healthComponent ? box.healthComponent.body : null;
                if (!body || !body.characterMotor || body.isChampion || body.teamComponent.teamIndex == Body.teamComponent.teamIndex || Vector3.Distance(body.corePosition, point) > radius) continue;
                body.characterMotor.velocity = (point - body.corePosition).normalized * 10f + Vector3.up * 2f;
            }
        }

        /// <summary>
        /// Damage along a segment: it is cut short at the first world hit, then swept with a 0.45 m
        /// sphere. The HashSet means a body with several hurtboxes is hit once; the caster and its
        /// team are skipped, and segments under 0.01 m do nothing.
        /// </summary>
        void StrikeLine(Vector3 from, Vector3 to, float coefficient, float proc) {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.01f) return;
            if (Physics.Raycast(from, delta.normalized, out RaycastHit blocked, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                length = blocked.distance;
            HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
            foreach (RaycastHit hit in Physics.SphereCastAll(from, .45f, delta.normalized, length, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                if (!box || !box.healthComponent || box.healthComponent == Body.healthComponent || !seen.Add(box.healthComponent) || box.teamIndex == Body.teamComponent.teamIndex) continue;
                box.healthComponent.TakeDamage(new DamageInfo {
                    attacker = gameObject, inflictor = gameObject, damage = Body.damage * coefficient,
                    procCoefficient = proc, position = hit.point, crit = Util.CheckRoll(Body.crit, Body.master),
                    damageType = new DamageTypeCombo { damageSource = DamageSource.Secondary }
                });
            }
        }
    }

    /// <summary>
    /// Per-projectile helper: on initialization it scales the sphere collider by the owner's
    /// stacks, and each frame it scales the ghost to match.
    /// </summary>
    public sealed class SynthShot : MonoBehaviour {
        public bool IsSword, IsEcho;
        ProjectileController controller;
        bool initialized;
        public float BaseRadius = -1;
        public Vector3 BaseVisualScale = Vector3.one;
        float visualMultiplier = 1;
        /// <summary>
        /// Subscribes early so the controller's initialization event reaches Initialized; OnDestroy
        /// removes the handler again.
        /// </summary>
        void Awake() {
            controller = GetComponent<ProjectileController>();
            controller.onInitialized += Initialized;
        }
        /// <summary>
        /// Resets the flags whenever the object is enabled, so a reused instance initializes again.
        /// </summary>
        void OnEnable() {
            initialized = false;
            visualMultiplier = 1;
        }
        /// <summary>
        /// Multiplier is clamped to 1 to 1.64, the RadiusMultiplier range; for example 5 stacks
        /// give a radius of 0.22 × 1.4 = 0.308. Echo shots skip the Echo call, so a copy never
        /// makes another copy.
        /// </summary>
        void Initialized(ProjectileController pc) {
            SynthArsenal sender = pc.owner ? pc.owner.GetComponent<SynthArsenal>() : null;
            visualMultiplier = sender ? Mathf.Clamp(sender.RadiusMultiplier, 1, 1.64f) : 1;
            SphereCollider collider = GetComponent<SphereCollider>();
            if (collider) collider.radius = (BaseRadius > 0 ? BaseRadius : IsSword ? .17f : .22f) * visualMultiplier;
            initialized = true;
            if (NetworkServer.active && sender && !IsEcho) sender.Echo(this, GetComponent<ProjectileDamage>(), transform.forward);
        }
        /// <summary>
        /// Fallback that initializes the shot if the controller's event did not fire before Start.
        /// </summary>
        void Start() {
            if (!initialized) Initialized(controller);
        }
        /// <summary>
        /// Runs every frame, since the ghost is a separate object that may not exist when
        /// Initialized runs.
        /// </summary>
        void LateUpdate() {
            if (controller && controller.ghost) controller.ghost.transform.localScale = BaseVisualScale * visualMultiplier;
        }
        void OnDestroy() { if (controller) controller.onInitialized -= Initialized; }
    }

    /// <summary>
    /// Base for the skill states: OnEnter caches the arsenal and controller from the same object,
    /// stops sprinting and holds aim for 2 seconds; each callback applies the body's tint before
    /// the base logic.
    /// </summary>
    public abstract class SynthCast : BaseSkillState {
        protected SynthArsenal arsenal;
        protected SynthController control;
        protected void Gesture(string state, string rate, float time) {
            PlayCrossfade("Gesture, Override", state, rate, time, 0.05f);
            PlayCrossfade("Gesture, Additive", state, rate, time, 0.05f);
        }
        public override void OnEnter() {
            SynthTint.Use(characterBody);
            base.OnEnter();
            arsenal = GetComponent<SynthArsenal>();
            control = GetComponent<SynthController>();
            characterBody.isSprinting = false;
            StartAimMode(2f);
        }
        public override void FixedUpdate() { SynthTint.Use(characterBody); base.FixedUpdate(); }
        public override void Update() { SynthTint.Use(characterBody); base.Update(); }
        public override void OnExit() { SynthTint.Use(characterBody); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    /// <summary>
    /// Primary cast: duration is the base time over attack speed, floored at 0.1; for example 0.38
    /// / 1.5 ≈ 0.253 s. The shot fires once at 60% of that.
    /// </summary>
    public class ArcaneImpulse : SynthCast {
        float duration;
        bool fired;
        int hand;
        protected virtual bool Sword { get { return false; } }
        public override void OnEnter() {
            base.OnEnter();
            duration = (Sword ? 0.38f : SynthFireball.Duration) / Mathf.Max(0.1f, attackSpeedStat);
            // Post-increment then modulo 2 alternates hands 0, 1, 0 on each cast.
            hand = control.NextHand++ % 2;
            control.Animate("Shot", duration, hand);
            SeekerCast(hand, duration);
            Util.PlaySound("Play_mage_m1_shoot", gameObject);
        }
        /// <summary>
        /// Plays a full-body cast when standing still on the ground, otherwise only the gesture
        /// layers, leaving the legs to movement animation.
        /// </summary>
        void SeekerCast(int side, float time) {
            Animator animator = GetModelAnimator();
            if (!animator) return;
            string cast = side == 0 ? "Cast1Right" : "Cast1Left";
            if (!animator.GetBool("isMoving") && animator.GetBool("isGrounded")) PlayCrossfade("FullBody, Override", cast, "FireGauntlet.playbackRate", time, .05f);
            else {
                PlayCrossfade("Gesture, Additive", cast, "FireGauntlet.playbackRate", time, .05f);
                PlayCrossfade("Gesture, Override", cast, "FireGauntlet.playbackRate", time, .05f);
            }
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * 0.6f) {
                fired = true;
                // The sword branch runs on every peer and marks the slot launched; arcane shots
                // are fired by the authority only. With no free slot nothing launches, but the
                // state still ends on time.
                if (Sword) {
                    int slot = arsenal.NextSword();
                    if (slot >= 0) {
                        arsenal.SwordLaunch[slot] = Time.time;
                        SynthBoomerang.Launch(characterBody, arsenal, slot);
                    }
                } else if (isAuthority) arsenal.Fire(false, hand);
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// Same timing and hand logic, but with a 0.38 s base and a boomerang launch in place of an
    /// arcane shot.
    /// </summary>
    public sealed class SwordVolley : ArcaneImpulse { protected override bool Sword { get { return true; } } }

    /// <summary>
    /// Holds a blade ring at the aim point; it recalls at 3.2 seconds, or when skill2 is released
    /// and then pressed again after 0.25 seconds.
    /// </summary>
    public sealed class BladeCommand : SynthCast {
        bool released;
        public override void OnEnter() {
            base.OnEnter();
            arsenal.BeginRing(SynthArsenal.Target(characterBody));
            control.Animate("BladeCast", .6f, 0);
            Gesture("UnseenHandPrep", "PrepUnseenHand.playbackRate", .5f);
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (!inputBank.skill2.down) released = true;
            if (isAuthority && (fixedAge >= 3.2f || (fixedAge > .25f && released && inputBank.skill2.down))) {
                arsenal.ReturnRing();
                outer.SetNextStateToMain();
            }
        }
        /// <summary>
        /// Also recalls on exit, so an interrupted state still brings the ring back; ReturnRing's
        /// guard avoids a second strike.
        /// </summary>
        public override void OnExit() { arsenal.ReturnRing(); control.Animate("BladeRecall", .6f, 0); Gesture("UnseenHandFinish", "PrepUnseenHand.playbackRate", .4f); base.OnExit(); }
    }

    /// <summary>
    /// Short dash: moves along input, or facing if there is no input, at 30 m/s with vertical speed
    /// forced to 2, for 0.22 s (about 6.6 m), leaving an echo at the start point.
    /// </summary>
    public sealed class HoverStep : SynthCast {
        Vector3 dir;
        public override void OnEnter() {
            base.OnEnter();
            dir = inputBank.moveVector.sqrMagnitude > .01f ? inputBank.moveVector.normalized : characterDirection.forward;
            arsenal.LeaveEcho();
            SynthPassThrough.Begin(characterMotor);
            control.Animate("Dive", .25f, 0);
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority && characterMotor) {
                characterMotor.velocity = dir * 30f;
                characterMotor.velocity.y = 2f;
            }
            if (isAuthority && fixedAge >= .22f) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Ends pass-through and keeps 30% of the dash speed so the stop is not abrupt.
        /// </summary>
        public override void OnExit() { SynthPassThrough.End(characterMotor); if (isAuthority && characterMotor) characterMotor.velocity *= .3f; base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    /// <summary>
    /// Aims a star strike and previews it each tick; releasing skill4 after 0.15 s or reaching 5 s
    /// ends the state, and OnExit then starts the strike.
    /// </summary>
    public sealed class Starbreak : SynthCast {
        Vector3 target;
        public override void OnEnter() {
            base.OnEnter();
            target = SynthArsenal.Target(characterBody);
            control.Animate("StarAim", 5f, 0);
            Gesture("PalmBlastPrep", "FireGauntlet.playbackRate", .35f);
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            target = SynthArsenal.Target(characterBody);
            SynthVisuals.Preview(characterBody, target, true);
            if (isAuthority && fixedAge > .15f && (!inputBank.skill4.down || fixedAge >= 5f)) outer.SetNextStateToMain();
        }
        public override void OnExit() {
            // Exits before 0.15 s cast nothing, so an early interruption cancels the strike.
            if (fixedAge >= .15f) arsenal.BeginStars(target);
            SynthVisuals.Preview(characterBody, target, false);
            control.Animate("StarRelease", .7f, 0);
            Gesture("PalmBlastFinish", "FireGauntlet.playbackRate", .5f);
            base.OnExit();
        }
    }

    /// <summary>
    /// Turns on server-side tracking while the local user plays the body named SynthBody and turns
    /// it off when they switch away.
    /// </summary>
    public sealed class SynthSwordAchievement : RoR2.Achievements.BaseAchievement {
        protected override RoR2.BodyIndex LookUpRequiredBodyIndex() { return RoR2.BodyCatalog.FindBodyIndex("SynthBody"); }
        protected override void OnBodyRequirementMet() {
            base.OnBodyRequirementMet();
            SetServerTracked(true);
        }
        protected override void OnBodyRequirementBroken() {
            SetServerTracked(false);
            base.OnBodyRequirementBroken();
        }
    }
}
