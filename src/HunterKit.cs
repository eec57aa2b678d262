/*
 * Implements three skill states and their visuals: a backward leap that fires a stunning blast
 * where it started, a buff state that lasts as long as its timed buff, and a grappling hook that
 * swings the body around a world anchor. Disengage and HunterHook aim in OnEnter unless a
 * serialized copy already set the received flag, so every peer uses the same leap direction or
 * anchor. Movement, the blast and state exits run only on the authority, while ring bursts, ropes
 * and hook tips are built on each peer. A Harmony postfix recolours the hunt skill icon while
 * HunterKit.Burning reports true for its body.
 */
using EntityStates;
using HarmonyLib;
using R2API;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
namespace SynthSurvivor {
    /// <summary>
    /// Leaps backwards in a fixed-height arc and blasts the spot it left, ending early once the
    /// body lands.
    /// </summary>
    public sealed class Disengage : BaseSkillState {
        /// <summary>
        /// airControl holds the motor's value so OnExit can restore it, and received is set only by
        /// OnDeserialize, so OnEnter keeps the sent direction instead of re-aiming.
        /// </summary>
        const float Duration = 0.85f; float airControl; SynthController control; Vector3 direction; bool received = false;
        public Vector3 Origin { get; private set; }
        public override void OnEnter() {
            base.OnEnter(); control = GetComponent<SynthController>(); control.StartDive(); control.BeginAttack(); characterBody.isSprinting = false;
            // Air control is zeroed so input cannot steer the leap, and Origin is captured before
            // any movement so the blast and burst stay at the start point.
            Origin = characterBody.corePosition; airControl = characterMotor.airControl; characterMotor.airControl = 0f;
            // Flattens the aim onto the horizontal plane and negates it to leap away from the aim.
            // When aiming nearly straight up or down, normalizing the tiny projection yields zero,
            // so the reverse of the facing direction is used instead.
            if (!received) { direction = -Vector3.ProjectOnPlane(Plugin.Aim(characterBody).direction, Vector3.up).normalized; if (direction.sqrMagnitude < 0.01f) direction = -characterDirection.forward; }
            control.Animate("Disengage", Duration);
            Util.PlaySound("Play_bandit2_shift_enter", gameObject);
            if (isAuthority) {
                // Unground first so the motor does not snap back to the floor. The horizontal
                // speed covers DisengageDistance in Duration, and the upward speed g·T/2 lands the
                // body back at launch height at Duration. For example, with gravity.y = -30 the
                // upward speed is 30 × 0.85 × 0.5 = 12.75.
                characterMotor.Motor.ForceUnground(); characterMotor.velocity = direction * (HunterBalance.DisengageDistance / Duration) + Vector3.up * (-Physics.gravity.y * Duration * 0.5f);
                // The blast has no falloff, so every target in radius takes full damage plus a
                // one-second stun. It is centred on Origin, not on the moving body.
                BlastAttack attack = new BlastAttack { attacker = gameObject, inflictor = gameObject, position = Origin, radius = HunterBalance.DisengageRadius, baseDamage = damageStat * HunterBalance.DisengageDamage, baseForce = 250f, bonusForce = Vector3.up * 200f, crit = RollCrit(), procCoefficient = 1f, teamIndex = teamComponent.teamIndex, attackerFiltering = AttackerFiltering.NeverHitSelf, falloffModel = BlastAttack.FalloffModel.None, losType = BlastAttack.LoSType.NearestHit, damageType = new DamageTypeCombo { damageType = DamageType.Stun1s, damageSource = DamageSource.Utility } };
                // The blast is tagged with Plugin.DisengageDamage so hits can be recognized as
                // coming from this skill. It fires only on the authority, so it is not repeated by
                // other peers.
                DamageAPI.AddModdedDamageType(attack, Plugin.DisengageDamage); attack.Fire();
            }
            SynthBurst.Create(Origin, HunterBalance.DisengageRadius);
        }
        /// <summary>
        /// The 0.18 s grace keeps the body from ending the state on the first ticks, when it may
        /// still read as grounded.
        /// </summary>
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && (fixedAge >= Duration || fixedAge > 0.18f && characterMotor.isGrounded)) outer.SetNextStateToMain(); }
        /// <summary>
        /// The saved air control is restored, and air control stays off until the next collision so
        /// the leap's momentum carries on.
        /// </summary>
        public override void OnExit() { if (characterMotor) { characterMotor.airControl = airControl; characterMotor.disableAirControlUntilCollision = true; } base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
        /// <summary>
        /// The leap direction is written so OnDeserialize can fill it in and mark the state as
        /// received.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(direction); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); direction = r.ReadVector3(); received = true; }
    }
    public sealed class WildHunt : BaseSkillState {
        /// <summary>
        /// The buff is added only on the server. The state ends on the authority after HuntDuration
        /// or on death.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) characterBody.AddTimedBuff(HunterKit.HuntBuff, HunterBalance.HuntDuration); SynthController control = GetComponent<SynthController>(); if (control) control.Animate("Hunt", 0.4f); Util.PlaySound("Play_huntress_R_aim_loop", gameObject); }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && (fixedAge >= HunterBalance.HuntDuration || !characterBody.healthComponent.alive)) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return (InterruptPriority)9; }
    }
    public sealed class HunterHook : BaseSkillState {
        /// <summary>
        /// travel is the hook's flight time at 100 units per second, and ropeLength is fixed when
        /// the hook attaches.
        /// </summary>
        Vector3 origin; bool found, received; float travel, ropeLength, airControl; LineRenderer rope; GameObject tip; SynthController control;
        public Vector3 Anchor { get; private set; }
        public bool Attached { get; private set; }
        /// <summary>
        /// Raycasts only against world geometry. On a miss the anchor becomes the ray point at
        /// HookRange, so the rope still flies out before FixedUpdate ends the state. A 40-unit
        /// distance gives travel 0.4 s, and the animation lasts at least 0.2 s. The rope and tip
        /// objects are local to each peer and are destroyed in OnExit.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); control = GetComponent<SynthController>(); characterBody.isSprinting = false; origin = characterBody.corePosition; airControl = characterMotor.airControl; characterMotor.airControl = 0f; if (!received) { Ray ray = Plugin.Aim(characterBody); found = Physics.Raycast(ray, out RaycastHit hit, HunterBalance.HookRange, LayerIndex.world.mask, QueryTriggerInteraction.Ignore); Anchor = found ? hit.point : ray.GetPoint(HunterBalance.HookRange); } travel = Vector3.Distance(origin, Anchor) / 100f; control.Animate("Hook", Mathf.Max(0.2f, travel)); GameObject link = new GameObject("SynthSurvivorRope"); rope = link.AddComponent<LineRenderer>(); rope.useWorldSpace = true; rope.positionCount = 2; rope.startWidth = rope.endWidth = 0.025f; rope.sharedMaterial = SynthGeometry.Steel; tip = new GameObject("SynthSurvivorHook"); SynthGeometry.Bolt(tip.transform, false, false); tip.transform.localScale = Vector3.one * 0.5f; Util.PlaySound("Play_loader_m2_shoot", gameObject); }
        /// <summary>
        /// Releasing the utility button or dying ends the state at once. After travel, a miss ends
        /// it too. On attach, rope length is fixed (at least 3) and a small upward kick is added.
        /// Each tick, movement input steers perpendicular to the rope. At full length, outward
        /// velocity is cancelled and a pull of 15 per unit of overshoot, capped at 35, is applied.
        /// For example, 1 m of overshoot gives 15 and 3 m gives 35. A constant reel-in of 6 is
        /// added, speed is clamped to 55, and the state ends within 2 units of the anchor.
        /// </summary>
        public override void FixedUpdate() { base.FixedUpdate(); if (!isAuthority) return; if (!inputBank.skill3.down || !characterBody.healthComponent.alive) { outer.SetNextStateToMain(); return; } if (fixedAge < travel) return; if (!found) { outer.SetNextStateToMain(); return; } if (!Attached) { Attached = true; ropeLength = Mathf.Max(3f, Vector3.Distance(characterBody.corePosition, Anchor)); characterMotor.Motor.ForceUnground(); characterMotor.velocity += Vector3.up * 4f; Util.PlaySound("Play_loader_m2_impact", gameObject); } if (characterMotor.isGrounded) characterMotor.Motor.ForceUnground(); Vector3 delta = Anchor - characterBody.corePosition, dir = delta.normalized, velocity = characterMotor.velocity; velocity += Vector3.ProjectOnPlane(inputBank.moveVector, dir) * 25f * GetDeltaTime(); if (delta.magnitude >= ropeLength - 0.15f) { float outward = Vector3.Dot(velocity, -dir); if (outward > 0f) velocity += dir * outward; velocity += dir * Mathf.Min(35f, Mathf.Max(0f, delta.magnitude - ropeLength) * 15f) * GetDeltaTime(); } velocity += dir * 6f * GetDeltaTime(); characterMotor.velocity = Vector3.ClampMagnitude(velocity, 55f); if (delta.magnitude < 2f) outer.SetNextStateToMain(); }
        /// <summary>
        /// Runs every frame to draw the rope. It starts at the first-person emission point, else at
        /// the left crossbow part, else just in front of the core. The end moves from origin to
        /// Anchor over travel, and the 0.01 floor avoids dividing by zero.
        /// </summary>
        public override void Update() { base.Update(); if (!rope) return; Vector3 start = characterBody.corePosition + characterDirection.forward * 0.25f; if (SynthFirstPerson.TryEmission(characterBody, 1, out Vector3 position, out _)) start = position; else if (characterBody.modelLocator) { Transform crossbow = SynthModel.Find(characterBody.modelLocator.modelTransform, "SynthCrossbowLeft"); if (crossbow) start = crossbow.position; } Vector3 end = Vector3.Lerp(origin, Anchor, Mathf.Clamp01(age / Mathf.Max(0.01f, travel))); rope.SetPosition(0, start); rope.SetPosition(1, end); if (tip) { tip.transform.position = end; if ((end - start).sqrMagnitude > 0.01f) tip.transform.rotation = Util.QuaternionSafeLookRotation(end - start); } }
        /// <summary>
        /// Air control stays off until collision only if the hook attached. Motion is reset only
        /// while it is still "Hook", so a motion set meanwhile by other code is left alone.
        /// </summary>
        public override void OnExit() { if (characterMotor) { characterMotor.airControl = airControl; if (Attached) characterMotor.disableAirControlUntilCollision = true; } if (rope) Object.Destroy(rope.gameObject); if (tip) Object.Destroy(tip); if (control && control.Motion == "Hook") control.Motion = "Idle"; Util.PlaySound("Play_loader_m2_end", gameObject); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
        /// <summary>
        /// Both the anchor and whether it hit are sent, so other peers skip the raycast and agree
        /// on the outcome.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(Anchor); w.Write(found); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Anchor = r.ReadVector3(); found = r.ReadBoolean(); received = true; }
    }
    public sealed class SynthBurst : MonoBehaviour {
        LineRenderer line; float began, radius;
        /// <summary>
        /// 49 points are used because point 48 lies at angle 2π and closes the circle onto point 0.
        /// Points are in local space around the object's position.
        /// </summary>
        public static void Create(Vector3 position, float radius) { GameObject go = new GameObject("SynthDisengageBurst"); go.transform.position = position; SynthBurst burst = go.AddComponent<SynthBurst>(); burst.radius = radius; burst.began = Time.time; burst.line = go.AddComponent<LineRenderer>(); burst.line.positionCount = 49; burst.line.useWorldSpace = false; burst.line.sharedMaterial = SynthGeometry.Glow; burst.line.startWidth = burst.line.endWidth = 0.1f; }
        /// <summary>
        /// Over 0.35 s the radius grows from 15% to 100% while the width shrinks to zero, and then
        /// the object destroys itself. At progress 0.5 the radius scale is 0.575 and the width is
        /// 0.05.
        /// </summary>
        void Update() { float progress = (Time.time - began) / 0.35f; if (progress >= 1f) { Destroy(gameObject); return; } for (int i = 0; i < 49; ++i) { float a = i * Mathf.PI * 2f / 48f; line.SetPosition(i, new Vector3(Mathf.Cos(a), 0.05f, Mathf.Sin(a)) * radius * Mathf.Lerp(0.15f, 1f, progress)); } line.startWidth = line.endWidth = 0.1f * (1f - progress); }
    }
    public sealed class SynthFireVisual : MonoBehaviour {
        public static void Create(Transform parent, bool trail) {
            GameObject go = new GameObject("SynthHellfire"); go.transform.SetParent(parent, false);
            // The system is stopped and cleared before its modules are configured, and it is
            // started again by the Play call at the end.
            ParticleSystem system = go.AddComponent<ParticleSystem>(); system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // World simulation leaves particles behind as the parent moves. The trail variant uses
            // larger particles and, below, a higher emission rate.
            ParticleSystem.MainModule main = system.main; main.playOnAwake = true; main.startLifetime = new ParticleSystem.MinMaxCurve(0.1f, 0.22f); main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.4f); main.startSize = new ParticleSystem.MinMaxCurve(trail ? 0.1f : 0.04f, trail ? 0.22f : 0.1f); main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.65f, 0.08f, 0.85f), new Color(1f, 0.12f, 0.015f, 0.6f)); main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 32;
            ParticleSystem.EmissionModule emission = system.emission; emission.rateOverTime = trail ? 65f : 18f;
            ParticleSystem.ShapeModule shape = system.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 10f; shape.radius = 0.025f;
            // Particles shrink linearly to nothing over their lifetime.
            ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            // Particles fade from white to red while alpha drops from 1 to 0.
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime; color.enabled = true; Gradient gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.1f, 0f), 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }); color.color = gradient;
            // The material is built once, by copying the default sprite material from a temporary
            // SpriteRenderer that is then destroyed. It is cached in HunterKit.FireMaterial, so
            // later calls share it.
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>(); if (!HunterKit.FireMaterial) { GameObject source = new GameObject("SynthFireMaterialSource"); SpriteRenderer sprite = source.AddComponent<SpriteRenderer>(); HunterKit.FireMaterial = new Material(sprite.sharedMaterial); Destroy(source); HunterKit.FireMaterial.name = "SynthHellfireParticles"; HunterKit.FireMaterial.SetTexture("_MainTex", Texture()); HunterKit.FireMaterial.SetColor("_Color", new Color(1f, 0.7f, 0.3f)); } renderer.sharedMaterial = HunterKit.FireMaterial; system.Play();
        }
        /// <summary>
        /// Builds a 32×32 soft dot with alpha = (1 − d/15.5)², centred at 15.5 so it is symmetric
        /// across the pixel grid. A pixel 7.75 from the centre gets alpha 0.25, and the corners get
        /// 0.
        /// </summary>
        static Texture2D Texture() { Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false); Color[] pixels = new Color[32 * 32]; for (int y = 0; y < 32; ++y) for (int x = 0; x < 32; ++x) { float distance = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)); float alpha = Mathf.Pow(Mathf.Clamp01(1f - distance / 15.5f), 2f); pixels[y * 32 + x] = new Color(1f, 1f, 1f, alpha); } texture.SetPixels(pixels); texture.Apply(); return texture; }
    }
    [HarmonyPatch(typeof(SkillIcon), "LateUpdate")]
    public static class HunterActiveIcon {
        /// <summary>
        /// Runs after each SkillIcon.LateUpdate, so its changes override that frame's values. Only
        /// the SYNTH_HUNT icon is affected, and only while its body is burning.
        /// </summary>
        static void Postfix(SkillIcon __instance) { GenericSkill skill = __instance.targetSkill; if (!skill || !skill.skillDef || skill.skillDef.skillName != "SYNTH_HUNT" || !HunterKit.Burning(skill.characterBody)) return; if (__instance.iconImage) __instance.iconImage.color = new Color(1f, 0.3f, 0.1f); if (__instance.cooldownText) __instance.cooldownText.gameObject.SetActive(false); }
    }
}
