// Stand-in for the game's combat helpers and events (RoR2 assembly): Util, LayerIndex,
// GlobalEventManager, BlastAttack, BulletAttack, EffectManager, ShakeEmitter, TeleportHelper and
// the projectile types (RoR2.Projectile). Sounds are no-ops; effects are plain objects.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex enemyBody = new LayerIndex { intVal = 13 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
    }

    public static class Util
    {
        /// <summary>Sounds are not played by the stand-in; the names are kept for whoever wants to read them.</summary>
        public static readonly List<string> SoundsPlayed = new List<string>();
        /// <summary>
        /// Plays nothing and always returns 0. The game posts the named event to its sound engine
        /// and returns the playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) { SoundsPlayed.Add(soundString); return 0; }
        /// <summary>
        /// The master argument is ignored here, so luck never adds or removes rolls. The game uses
        /// the master's luck to roll extra times.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) => percentChance > 0 && UnityEngine.Random.value * 100f < percentChance;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        /// <summary>
        /// Any live object counts as having authority here. The game checks network authority: the
        /// server, or the client that owns the object.
        /// </summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;
        public static GameObject FindNetworkObject(NetworkInstanceId id) => NetworkServer.FindLocalObject(id);
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;
        /// <summary>Stand-in: hits that were rejected (blocked), as the game's damage numbers would show them.</summary>
        public static event Action<HealthComponent, DamageInfo> onRejectedHit;
        void Awake() { instance = this; }
        /// <summary>
        /// Both hit hooks have empty bodies in this stub, so no on-hit item effects or procs ever
        /// happen. In the game, these methods apply them.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
        internal void RejectedHit(HealthComponent victim, DamageInfo info) => onRejectedHit?.Invoke(victim, info);
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
            // This stub also destroys the victim's body one second after the event. The game's
            // death event does not remove the body itself.
            if (report.victimBody) UnityEngine.Object.Destroy(report.victimBody.gameObject, 1f);
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1;
        public bool crit;
        public FalloffModel falloffModel;
        public LoSType losType;
        public AttackerFiltering attackerFiltering;
        public DamageTypeCombo damageType;
        /// <summary>
        /// Every hit takes the full baseDamage here, because falloffModel, losType, baseForce and
        /// bonusForce are ignored. In the game, falloff lowers damage with distance, line of sight
        /// can block hits, and force pushes victims.
        /// </summary>
        public Result Fire()
        {
            var seen = new HashSet<HealthComponent>();
            foreach (Collider c in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = c.GetComponent<HurtBox>();
                if (!box || !box.healthComponent || !box.healthComponent.alive || !seen.Add(box.healthComponent)) continue;
                if (box.teamIndex == teamIndex && box.healthComponent.gameObject != attacker) continue;
                if (box.healthComponent.gameObject == attacker && attackerFiltering != AttackerFiltering.AlwaysHitSelf) continue;
                var info = new DamageInfo { attacker = attacker, inflictor = inflictor, position = c.ClosestPoint(position), damage = baseDamage, crit = crit, procCoefficient = procCoefficient, damageType = damageType };
                box.healthComponent.TakeDamage(info);
            }
            return new Result { hitCount = seen.Count };
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }
        public struct BulletHit
        {
            public Ray ray;
            public Vector3 point, surfaceNormal;
            public Collider collider;
            public HurtBox hitHurtBox, hurtBox;
            public GameObject entityObject;
            public HurtBox.DamageModifier damageModifier;
            public float distance;
        }
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float damage, procCoefficient = 1, maxDistance = 200, radius;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel;
        public LayerMask stopperMask;
        public HitCallback hitCallback = DefaultHitCallback;
        /// <summary>
        /// This stub deals the full damage at any distance and applies no force, whatever
        /// falloffModel is set. The game lowers bullet damage with distance for DefaultBullet and
        /// Buckshot.
        /// </summary>
        public static bool DefaultHitCallback(BulletAttack attack, ref BulletHit hit)
        {
            HurtBox box = hit.hitHurtBox;
            if (!box || !box.healthComponent) return false;
            box.healthComponent.TakeDamage(new DamageInfo { attacker = attack.owner, inflictor = attack.weapon, position = hit.point, damage = attack.damage, crit = attack.isCrit, procCoefficient = attack.procCoefficient, procChainMask = attack.procChainMask, damageType = attack.damageType, damageColorIndex = attack.damageColorIndex });
            return true;
        }
    }

    public class EffectData { public Vector3 origin; public float scale = 1; public Quaternion rotation = Quaternion.identity; }

    public static class EffectManager
    {
        /// <summary>
        /// transmit is ignored here, and every effect is removed after one second. In the game,
        /// transmit sends the effect to clients, and the effect's own components decide how long it
        /// lasts.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab) return;
            GameObject fx = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            fx.transform.localScale = Vector3.one * effectData.scale;
            UnityEngine.Object.Destroy(fx, 1f);
        }
    }

    public struct Wave { public float amplitude, frequency, cycleOffset; }
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave; public float duration, radius;
        /// <summary>
        /// Only a plain object is made here, and it shakes no camera;
        /// scaleShakeRadiusWithLocalScale is ignored. The game's emitter shakes cameras within the
        /// radius.
        /// </summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter"); go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>(); s.wave = wave; s.duration = duration; s.radius = radius;
            UnityEngine.Object.Destroy(go, duration);
            return s;
        }
    }

    public static class TeleportHelper
    {
        /// <summary>
        /// forceOutOfVehicle is ignored in this stub. The game can take the body out of a vehicle
        /// seat before moving it.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle = false)
        {
            if (!body) return;
            body.transform.position = targetFootPosition;
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        }
    }
}

namespace RoR2.ContentManagement
{
    [Serializable] public class AssetOrDirectReference<T> where T : UnityEngine.Object
    {
        public T directRef;
        public AssetReferenceT<T> address;
        public T WaitForCompletion() => directRef ? directRef : address != null && address.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<T>(address).WaitForCompletion() : null;
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager self;
        public static ProjectileManager instance { get { if (!self) { var go = new GameObject("ProjectileManager"); Engine.Persist(go); self = go.AddComponent<ProjectileManager>(); } return self; } }
        /// <summary>
        /// info.target is ignored here, and the projectile is only instantiated locally. The game
        /// hands the target to the projectile's targeting component and spawns the projectile over
        /// the network from the server.
        /// </summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            GameObject go = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = go.GetComponent<ProjectileController>();
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage; damage.crit = info.crit; damage.force = info.force;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            if (controller)
            {
                controller.owner = info.owner;
                TeamComponent team = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
                if (controller.teamFilter) controller.teamFilter.teamIndex = team ? team.teamIndex : TeamIndex.Neutral;
                controller.Initialize();
            }
        }
    }

    public class ProjectileGhostController : MonoBehaviour { public Transform authorityTransform; }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        [SerializeField] private AssetOrDirectReference<GameObject> ghostAssetOrDirectReference = new AssetOrDirectReference<GameObject>();
        public float procCoefficient = 1;
        public ProcChainMask procChainMask;
        public GameObject owner;
        public ProjectileGhostController ghost { get; private set; }
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        public event Action<ProjectileController> onInitialized;
        internal void Initialize()
        {
            GameObject prefab = ghostAssetOrDirectReference?.WaitForCompletion() ?? (ghostPrefab ? ghostPrefab : null);
            if (prefab)
            {
                GameObject g = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
                ghost = g.GetComponent<ProjectileGhostController>();
                if (ghost) ghost.authorityTransform = transform;
            }
            onInitialized?.Invoke(this);
        }
        void Update()
        {
            if (ghost) { ghost.transform.position = transform.position; ghost.transform.rotation = transform.rotation; }
        }
        void OnDestroy() { if (ghost) UnityEngine.Object.Destroy(ghost.gameObject); }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 10, lifetime = 5;
        public bool oscillate;
        float age;
        /// <summary>
        /// oscillate is ignored here, so the projectile always flies straight. The game's version
        /// swings it from side to side when the flag is set.
        /// </summary>
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= lifetime) { UnityEngine.Object.Destroy(gameObject); return; }
            Rigidbody body = GetComponent<Rigidbody>();
            Vector3 v = transform.forward * desiredForwardSpeed;
            if (body) body.velocity = v;
            ProjectileHits.Move(this, v * Time.fixedDeltaTime);
        }
    }

    /// <summary>Moves a projectile and reports what its collider crosses to its impact components.</summary>
    internal static class ProjectileHits
    {
        internal static void Move(Component projectile, Vector3 step)
        {
            Transform t = projectile.transform;
            Collider own = projectile.GetComponent<Collider>();
            float radius = own is SphereCollider s ? s.radius * t.lossyScale.x : 0.1f;
            float length = step.magnitude;
            if (length > 1e-6f)
            {
                ProjectileController controller = projectile.GetComponent<ProjectileController>();
                var hits = Physics.SphereCastAll(t.position, radius, step / length, length, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                    .Where(h => h.collider && !(controller && controller.owner && h.collider.transform.IsChildOf(controller.owner.transform)))
                    .OrderBy(h => h.distance);
                foreach (RaycastHit hit in hits)
                {
                    HurtBox box = hit.collider.GetComponent<HurtBox>();
                    if (box && controller && controller.teamFilter && box.teamIndex == controller.teamFilter.teamIndex) continue;
                    if (!box && ((1 << hit.collider.gameObject.layer) & LayerIndex.world.mask) == 0) continue;
                    t.position += step / length * hit.distance;
                    foreach (IProjectileImpactBehavior b in projectile.GetComponents<IProjectileImpactBehavior>())
                        b.OnProjectileImpact(new ProjectileImpactInfo { collider = hit.collider, estimatedPointOfImpact = hit.point, estimatedImpactNormal = hit.normal });
                    return;
                }
            }
            t.position += step;
        }
    }

    public struct ProjectileImpactInfo { public Collider collider; public Vector3 estimatedPointOfImpact, estimatedImpactNormal; }
    public interface IProjectileImpactBehavior { void OnProjectileImpact(ProjectileImpactInfo impactInfo); }

    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool destroyOnWorld = true, destroyWhenNotAlive = true;
        public GameObject impactEffect;
        bool done;
        public void OnProjectileImpact(ProjectileImpactInfo impact)
        {
            if (done) return;
            HurtBox box = impact.collider.GetComponent<HurtBox>();
            if (!box) { if (destroyOnWorld) { done = true; UnityEngine.Object.Destroy(gameObject); } return; }
            HealthComponent health = box.healthComponent;
            if (!health) return;
            if (!health.alive) { if (destroyWhenNotAlive) { done = true; UnityEngine.Object.Destroy(gameObject); } return; }
            done = true;
            ProjectileController controller = GetComponent<ProjectileController>(); ProjectileDamage damage = GetComponent<ProjectileDamage>();
            health.TakeDamage(new DamageInfo { attacker = controller ? controller.owner : null, inflictor = gameObject, position = impact.estimatedPointOfImpact, damage = damage ? damage.damage : 0, crit = damage && damage.crit, procCoefficient = controller ? controller.procCoefficient : 1, damageType = damage ? damage.damageType : default });
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = impact.estimatedPointOfImpact }, true);
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject impactEffect, expiredEffect;
        public float blastRadius = 1, blastDamageCoefficient = 1, blastProcCoefficient = 1;
        bool done;
        /// <summary>
        /// This stub detonates only on the first impact and never reads expiredEffect. The game's
        /// explosion also has a fuse and a lifetime after which it detonates, using expiredEffect
        /// in that case.
        /// </summary>
        public void OnProjectileImpact(ProjectileImpactInfo impact)
        {
            if (done) return; done = true;
            ProjectileController controller = GetComponent<ProjectileController>(); ProjectileDamage damage = GetComponent<ProjectileDamage>();
            new BlastAttack
            {
                attacker = controller ? controller.owner : null, inflictor = gameObject, position = transform.position, radius = blastRadius,
                baseDamage = (damage ? damage.damage : 0) * blastDamageCoefficient, crit = damage && damage.crit, procCoefficient = blastProcCoefficient,
                teamIndex = controller && controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.Neutral, damageType = damage ? damage.damageType : default,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
