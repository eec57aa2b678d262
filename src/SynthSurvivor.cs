/*
 * Implements a crossbow survivor's skills as entity states: a shared attack base fires bolts from
 * either hand, a dive ends in a short cloak, and an attack begun while cloaked is an ambush.
 * SynthController is the per-body hub: attacks call BeginAttack on entry to consume the cloak and
 * grant barrier, Dive calls StartDive and then Cloak on exit, and every state records its motion
 * through Animate. On the server, CloakSequence numbers cloak periods, and SynthProjectileMetadata
 * copies that number onto each projectile. SynthWallPin drives a victim sideways for a short time
 * and deals extra damage if a steep surface stops it.
 */
using BepInEx;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;

namespace SynthSurvivor {
    public sealed class SynthPrimarySkillDef : SkillDef {
        /// <summary>
        /// Returns false when the sword skill's free-sword count is zero, while the secondary key
        /// is held and that skill has stock and is ready, or on the tick the special key is pressed
        /// with the special usable, so the primary does not compete with those skills. Otherwise
        /// the base cooldown and stock rules decide.
        /// </summary>
        public override bool IsReady(GenericSkill skill) {
            CharacterBody b = skill.characterBody;
            if (b && skill.skillDef && skill.skillDef.skillName == "SYNTH_SWORDS") {
                SynthArsenal a = b.GetComponent<SynthArsenal>();
                // A missing SynthArsenal does not block the skill; only a count of zero does.
                if (a && a.FreeSwords() == 0) return false;
            }
            if (b && b.inputBank && b.skillLocator) {
                InputBankTest i = b.inputBank;
                SkillLocator l = b.skillLocator;
                if (i.skill2.down && l.secondary && l.secondary.stock > 0 && l.secondary.IsReady())
                    return false;
                if (i.skill4.justPressed && l.special && l.special.stock > 0 && l.special.IsReady())
                    return false;
            }
            return base.IsReady(skill);
        }
    }

    public sealed class SynthController : MonoBehaviour {
        CharacterBody body;
        bool wasCloaked;
        /// <summary>
        /// CloakSequence counts cloak periods on the server; NextHand is a running counter whose
        /// parity picks the hand, shared by PrimaryBolt and NightBolt.
        /// </summary>
        public int CloakSequence, NextHand;
        public bool LastAttackAmbush;
        public string Motion = "Idle";
        public float MotionStart, MotionDuration;
        public int MotionHand;
        /// <summary>
        /// -100 puts each hand's last shot far in the past, so neither hand reads as mid-shot
        /// before its first Shot motion.
        /// </summary>
        public readonly float[] HandStart = new[] {-100f, -100f};
        public readonly float[] HandDuration = new float[2];
        public int BarrierGrants { get; private set; }
        void Awake() { body = GetComponent<CharacterBody>(); }
        // A cloak from Cloak() that ran out unused ends its period, so the next cloak counts anew.
        void FixedUpdate() { if (wasCloaked && !(body && body.HasBuff(RoR2Content.Buffs.Cloak))) wasCloaked = false; }
        /// <summary>
        /// Every peer reports whether the body is cloaked, but only the server consumes the cloak.
        /// It advances CloakSequence unless Cloak() already did for this period (wasCloaked), so a
        /// period is counted once whether it came from a dive or another source.
        /// </summary>
        public bool BeginAttack() {
            bool cloaked = body && body.HasBuff(RoR2Content.Buffs.Cloak);
            LastAttackAmbush = cloaked;
            if (NetworkServer.active && cloaked) {
                if (!wasCloaked) CloakSequence++;
                body.ClearTimedBuffs(RoR2Content.Buffs.Cloak);
                // Clearing timed stacks and then zeroing the count removes the cloak whatever way
                // it was added.
                body.SetBuffCount(RoR2Content.Buffs.Cloak.buffIndex, 0);
                GrantBarrier();
                wasCloaked = false;
            }
            return cloaked;
        }
        void GrantBarrier() {
            if (NetworkServer.active && body && body.healthComponent && body.healthComponent.alive) {
                // 15% of max health: a body with 200 max health gains 30 barrier.
                body.healthComponent.AddBarrier(body.maxHealth * .15f);
                BarrierGrants++;
            }
        }
        /// <summary>
        /// Sends the Weapon machine back to its main state when it is not Idle, so the dive cuts
        /// short any running attack.
        /// </summary>
        public void StartDive() {
            EntityStateMachine w = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (w && !(w.state is EntityStates.Idle)) w.SetNextStateToMain();
        }
        /// <summary>
        /// Server only. A new period is counted only when the body is not already cloaked, so
        /// re-cloaking mid-cloak adds a 1.25 s stack without a new number. wasCloaked then stops
        /// BeginAttack from counting it again.
        /// </summary>
        public void Cloak() {
            if (NetworkServer.active && body) {
                if (!body.HasBuff(RoR2Content.Buffs.Cloak)) CloakSequence++;
                body.AddTimedBuff(RoR2Content.Buffs.Cloak, 1.25f);
                wasCloaked = true;
            }
        }
        /// <summary>
        /// Only Shot motions update per-hand timing, and they use the unclamped duration. Any other
        /// motion zeroes both hand durations so no hand keeps a stale shot. MotionDuration is
        /// floored at .01 so it is never zero.
        /// </summary>
        public void Animate(string motion, float duration, int hand = 0) {
            Motion = motion; MotionStart = Time.time;
            MotionDuration = Mathf.Max(.01f, duration);
            MotionHand = hand;
            if (motion == "Shot") { HandStart[hand] = Time.time; HandDuration[hand] = duration; }
            else HandDuration[0] = HandDuration[1] = 0;
        }
    }

    /// <summary>
    /// Subclasses set duration after base.OnEnter, and the authority leaves the state once fixedAge
    /// reaches it. ambush is read once on entry and marks every projectile this state fires.
    /// </summary>
    public abstract class SynthAttack : EntityStates.BaseSkillState {
        protected SynthController control;
        protected bool ambush;
        protected float duration;
        public override void OnEnter() {
            base.OnEnter();
            control = GetComponent<SynthController>();
            ambush = control.BeginAttack();
            characterBody.isSprinting = false;
            // Holds the character facing the aim for 2 seconds.
            base.StartAimMode(2f, false);
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // Only the authority ends the state; other peers follow the network state change.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() {
            // The primary can be interrupted by ordinary skills; every other attack needs
            // priority-skill input to be cut short.
            return this is PrimaryBolt ? EntityStates.InterruptPriority.Skill
                                       : EntityStates.InterruptPriority.PrioritySkill;
        }
        protected void Sound(string name) { Util.PlaySound(name, gameObject); }
        protected void Shoot(GameObject prefab, float coefficient, int hand,
                             DamageSource source, bool pin = false, float yaw = 0,
                             float pitch = 0) {
            // Only the authority spawns projectiles, so each shot is fired once rather than once
            // per peer.
            if (!isAuthority) return;
            Ray aim = Plugin.Aim(base.characterBody);
            Vector3 origin = aim.origin + aim.direction * .12f, direction = aim.direction;
            // First-person emission, when available, supplies both origin and direction.
            if (SynthFirstPerson.TryEmission(characterBody, hand, out Vector3 emitted, out Vector3 emittedDirection)) {
                origin = emitted;
                direction = emittedDirection;
            } else {
                // In third person, derive origin and muzzle direction from one
                // solved impact rather than merely following the bow's pointing
                // toward the aim ray.
                Transform crossbow = SynthModel.Find(characterBody.modelLocator.modelTransform,
                    hand == 0 ? "SynthCrossbowRight" : "SynthCrossbowLeft");
                // When no crossbow transform is found, the default origin and aim direction stand.
                if (crossbow) {
                    Transform loaded = SynthModel.Find(crossbow, "LoadedBolt");
                    origin = loaded.TransformPoint(new Vector3(0, 0, .22f));
                    // Impact defaults to the point 600 units along the aim. The loop keeps the
                    // nearest hit in the world or precise-hurtbox layers, triggers included, and
                    // skips the shooter's own colliders and hurtboxes.
                    Vector3 impact = aim.GetPoint(600f); float nearest = 600f;
                    foreach (RaycastHit hit in Physics.RaycastAll(aim, 600f,
                                LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                                QueryTriggerInteraction.Collide)) {
                        HurtBox h = hit.collider.GetComponent<HurtBox>();
                        if (hit.collider.transform.IsChildOf(characterBody.transform) ||
                            (h && h.healthComponent && h.healthComponent.gameObject == gameObject) ||
                            hit.distance >= nearest) continue;
                        nearest = hit.distance; impact = hit.point;
                    }
                    // If world geometry lies between the aim origin and the bolt, the origin is
                    // pulled back to .03 before the blocking point so the projectile does not
                    // spawn behind a wall.
                    if (Physics.Linecast(aim.origin, origin, out RaycastHit blocked,
                            LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        origin = blocked.point - aim.direction * .03f;
                    direction = impact - origin;
                    // direction is not normalized yet, so this requires the impact to lie at least
                    // .05 units ahead of the muzzle along the aim. An impact beside or behind the
                    // bolt (dot 0 or below) switches to an origin just in front of the aim origin.
                    if (Vector3.Dot(direction, aim.direction) < .05f) {
                        origin = aim.origin + aim.direction * .03f;
                        direction = impact - origin;
                    }
                    // Guards the normalize against an impact sitting on the origin itself.
                    if (direction.sqrMagnitude < .001f) direction = aim.direction;
                    direction.Normalize();
                }
            }
            // HunterKit.Choose may swap the prefab after the direction has been solved.
            prefab = HunterKit.Choose(prefab, base.characterBody);
            // Yaw and pitch, in degrees, are applied in the frame of the final direction, so any
            // offset is relative to where the bolt already points.
            if (yaw != 0 || pitch != 0)
                direction = (Util.QuaternionSafeLookRotation(direction) *
                    Quaternion.Euler(pitch, yaw, 0)) * Vector3.forward;
            // Flags accumulate: ignite while burning, the ambush type when the state began
            // cloaked, and the pin type on request.
            DamageTypeCombo type = new DamageTypeCombo { damageSource = source };
            if (HunterKit.Burning(base.characterBody)) type.damageType |= DamageType.IgniteOnHit;
            if (ambush) DamageAPI.AddModdedDamageType(ref type, Plugin.AmbushDamage);
            if (pin) DamageAPI.AddModdedDamageType(ref type, Plugin.PinDamage);
            // Damage is damageStat times coefficient: with damageStat 12, the primary's .7 gives
            // 8.4.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                projectilePrefab = prefab, owner = gameObject, position = origin,
                rotation = Util.QuaternionSafeLookRotation(direction),
                damage = damageStat * coefficient, crit = RollCrit(), force = 0,
                damageTypeOverride = type });
            Sound("Play_huntress_m1_shoot");
        }
    }

    public sealed class PrimaryBolt : SynthAttack {
        bool fired, receivedSide; int side;
        public override void OnEnter() {
            base.OnEnter();
            // Attack speed divides the duration, floored at .1: at 1.0 the shot takes .14 s and
            // fires at .084 s, and at 2.0 it takes .07 s.
            duration = 0.14f / Mathf.Max(.1f, attackSpeedStat);
            // A side received from the network is kept. Otherwise the counter's parity picks it,
            // so consecutive shots alternate between hand 0 (right crossbow) and hand 1 (left).
            if (!receivedSide) { side = control.NextHand++ % 2; }
            control.Animate("Shot", duration, side);
        }
        public override void FixedUpdate() {
            // Firing is checked before base.FixedUpdate, so when one tick carries fixedAge past
            // both the fire time and the duration, the shot still leaves before the state ends.
            if (!fired && fixedAge >= duration * .6f) {
                fired = true;
                Shoot(Plugin.Bolt, .7f, side, DamageSource.Primary);
            }
            base.FixedUpdate();
        }
        /// <summary>
        /// The chosen side is sent so other peers animate the same hand.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer); writer.Write(side);
        }
        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            side = reader.ReadInt32(); receivedSide = true;
            // control is null until OnEnter runs; in that case OnEnter animates with the received
            // side.
            if (control) control.Animate("Shot", duration, side);
        }
    }

    public sealed class TwinVolley : SynthAttack {
        bool fired;
        public override void OnEnter() {
            base.OnEnter();
            // .45 s at attack speed 1. Both bolts leave on the same tick at 35% (.1575 s), one
            // from each hand.
            duration = .45f / Mathf.Max(.1f, attackSpeedStat);
            control.Animate("Volley", duration);
        }
        public override void FixedUpdate() {
            if (!fired && fixedAge >= duration * .35f) {
                fired = true;
                Shoot(HunterKit.PiercingBolt, HunterBalance.PierceDamage, 0,
                    DamageSource.Secondary);
                Shoot(HunterKit.PiercingBolt, HunterBalance.PierceDamage, 1,
                    DamageSource.Secondary);
            }
            base.FixedUpdate();
        }
    }

    public sealed class NightBolt : SynthAttack {
        bool fired, received; int hand;
        public override void OnEnter() {
            base.OnEnter();
            // .26 s at attack speed 1, firing at 20% (.052 s) with coefficient 2.5.
            duration = .26f / Mathf.Max(.1f, attackSpeedStat);
            // Shares NextHand with the primary, so night bolts continue the left-right
            // alternation. A hand already received from the network is kept.
            if (!received) hand = control.NextHand++ % 2;
            control.Animate("Night", duration, hand);
        }
        public override void FixedUpdate() {
            if (!fired && fixedAge >= duration * .2f) {
                fired = true;
                Shoot(Plugin.Bolt, 2.5f, hand,
                    DamageSource.Secondary);
            }
            base.FixedUpdate();
        }
        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer); writer.Write(hand);
        }
        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader); hand = reader.ReadInt32(); received = true;
            if (control) control.Animate("Night", duration, hand);
        }
    }

    public sealed class Recall : SynthAttack {
        public override void OnEnter() {
            base.OnEnter();
            // A fixed .45 s, unaffected by attack speed. Only the authority sends the recall
            // request, carrying the ambush flag taken on entry.
            duration = .45f;
            control.Animate("Recall", duration);
            if (isAuthority) GetComponent<SynthRecall>().Request(ambush);
            Sound("Play_huntress_R_snipe_shoot");
        }
    }

    public sealed class Impale : SynthAttack {
        bool fired;
        public override void OnEnter() {
            base.OnEnter();
            // .65 s at attack speed 1, firing at 38% (.247 s): a single hand-0 bolt at coefficient
            // 8 that carries the pin damage type.
            duration = .65f / Mathf.Max(.1f, attackSpeedStat);
            control.Animate("Impale", duration);
        }
        public override void FixedUpdate() {
            if (!fired && fixedAge >= duration * .38f) {
                fired = true;
                Shoot(Plugin.HeavyBolt, 8f, 0,
                    DamageSource.Special, true);
            }
            base.FixedUpdate();
        }
    }

    /// <summary>
    /// Not a SynthAttack, so it neither consumes an existing cloak nor grants barrier; it grants
    /// its own cloak on exit.
    /// </summary>
    public sealed class Dive : EntityStates.BaseSkillState {
        Vector3 direction;
        SynthController control;
        float moved;
        float duration = .2f;
        public override void OnEnter() {
            base.OnEnter();
            control = GetComponent<SynthController>();
            control.StartDive();
            // Direction falls back in order: movement input, then backward along the flattened
            // aim, then backward from the body's facing when a near-vertical aim flattens to
            // almost nothing.
            direction = base.inputBank.moveVector;
            if (direction.sqrMagnitude < .01f)
                direction = -Vector3.ProjectOnPlane(Plugin.Aim(base.characterBody).direction,
                    Vector3.up);
            direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            if (direction.sqrMagnitude < .1f) direction = -base.characterDirection.forward;
            control.Animate("Dive", duration + .15f);
            Util.PlaySound("Play_bandit2_shift_enter", gameObject);
            characterBody.isSprinting = false;
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority) {
                // Spreads a 5-unit shove over .2 s. At a 1/60 s tick each step is about .417 and
                // twelve steps reach 5; Min clips the last step so the total never exceeds 5.
                float step = Mathf.Min(5f - moved,
                    5f / duration * base.GetDeltaTime());
                // A snap removes horizontal inertia without suppressing gravity
                // or preserving momentum sideways; rootMotion supplies the boost.
                characterMotor.velocity = new Vector3(0, characterMotor.velocity.y, 0);
                characterMotor.rootMotion += direction * step; moved += step;
                if (fixedAge >= duration) outer.SetNextStateToMain();
            }
        }
        public override void OnExit() {
            // The cloak is granted on any exit while alive, including an interrupted dive; Cloak
            // itself acts only on the server.
            if (characterBody && characterBody.healthComponent &&
                    characterBody.healthComponent.alive && control)
                control.Cloak();
            base.OnExit();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() {
            // Only a death state can interrupt the dive.
            return EntityStates.InterruptPriority.Death;
        }
        /// <summary>
        /// Writes the chosen direction into the state's network data.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer); writer.Write(direction);
        }
        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader); direction = reader.ReadVector3();
        }
    }

    /// <summary>
    /// On the server, stamps a projectile with its owner's CloakSequence at the moment of capture.
    /// -1 means the owner has no SynthController or capture has not happened yet.
    /// </summary>
    public sealed class SynthProjectileMetadata : MonoBehaviour {
        public int AmbushSequence = -1;
        bool captured;
        public void Capture() {
            // Capture succeeds at most once. A projectile whose owner is not set yet keeps
            // captured false and is retried on the next FixedUpdate.
            if (captured || !NetworkServer.active) return;
            ProjectileController p = GetComponent<ProjectileController>();
            if (!p || !p.owner) return;
            SynthController s = p.owner.GetComponent<SynthController>();
            AmbushSequence = s ? s.CloakSequence : -1;
            captured = true;
        }
        /// <summary>
        /// Capture can also be called directly before the first physics tick; calls after a success
        /// do nothing.
        /// </summary>
        void FixedUpdate() { Capture(); }
    }

    // Server-authoritative temporary wall pin.
    public sealed class SynthWallPin : MonoBehaviour {
        CharacterBody victim, attacker;
        Vector3 direction;
        float remaining, damage;
        bool crit, active;
        public bool WallTriggered { get; private set; }
        /// <summary>
        /// Starts or restarts the push. Its direction is the horizontal line from the attacker's
        /// core to the hit point, or the attacker's flattened aim when the hit lies straight above
        /// or below the core. Slam damage is fixed here at 4× the attacker's damage and keeps the
        /// hit's crit.
        /// </summary>
        public void Begin(DamageReport report) {
            victim = GetComponent<CharacterBody>();
            attacker = report.attackerBody;
            direction = Vector3.ProjectOnPlane(report.damageInfo.position -
                attacker.corePosition, Vector3.up).normalized;
            if (direction.sqrMagnitude < .1f)
                direction = Vector3.ProjectOnPlane(attacker.inputBank.aimDirection,
                    Vector3.up).normalized;
            damage = attacker.damage * 4f;
            crit = report.damageInfo.crit;
            // .4 s of push at 20 units/s moves the victim at most 8 units.
            remaining = .4f;
            active = true; WallTriggered = false;
        }
        /// <summary>
        /// Runs on the server each tick while active. A steep hit ahead ends the pin with damage;
        /// otherwise the victim is driven at 20 units/s horizontally while keeping its vertical
        /// speed.
        /// </summary>
        void FixedUpdate() {
            if (!NetworkServer.active || !active || !victim || !victim.healthComponent.alive ||
                    !victim.characterMotor) return;
            float step = Mathf.Min(remaining, Time.fixedDeltaTime);
            CharacterMotor m = victim.characterMotor;
            // Sphere radius is 70% of the victim's radius, at least .15. With a .02 s step the
            // sweep reaches 20 × .02 + .18 = .58 units, one tick of travel plus margin.
            if (Physics.SphereCast(victim.corePosition, Mathf.Max(.15f, victim.radius *
                    .7f), direction, out RaycastHit hit,
                    20f * step + .18f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                // Only surfaces whose normal has y below .65 count as walls; floors and gentle
                // slopes are ignored and the push continues over them.
                if (hit.normal.y < .65f) {
                    WallTriggered = true; active = false;
                    m.velocity = new Vector3(0, m.velocity.y, 0);
                    // The slam carries a proc coefficient of 0 and is passed to the global hit
                    // events after the damage is applied.
                    DamageInfo info = new DamageInfo {
                        attacker = attacker ? attacker.gameObject : null,
                        inflictor = attacker ? attacker.gameObject : null,
                        damage = damage, crit = crit, procCoefficient = 0f, position = hit.point,
                        damageType = new DamageTypeCombo { damageType = DamageType.BypassOneShotProtection,
                            damageSource = DamageSource.Special } };
                    victim.healthComponent.TakeDamage(info);
                    if (GlobalEventManager.instance) {
                        GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
                        GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
                    }
                    return;
                }
            }
            m.velocity = direction * 20f + Vector3.up * m.velocity.y;
            // remaining counts down by whole ticks. When it reaches zero the pin ends without
            // damage and horizontal speed is cleared.
            remaining -= Time.fixedDeltaTime;
            if (remaining <= 0) { active = false;
                m.velocity = new Vector3(0, m.velocity.y, 0); }
        }
    }
}
