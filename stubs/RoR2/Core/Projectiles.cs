// Stand-in for the host game's projectiles (RoR2.Projectile): plain projectiles moving each fixed step and hitting what they touch so ShivMod runs here.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public bool useSpeedOverride;
        public float _speedOverride;
        public float speedOverride { get => _speedOverride; set { useSpeedOverride = true; _speedOverride = value; } }
        public bool useFuseOverride;
        public float _fuseOverride;
        public float fuseOverride { get => _fuseOverride; set { useFuseOverride = true; _fuseOverride = value; } }
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;
    }

    public partial struct ProjectileImpactInfo { public Collider collider; public Vector3 estimatedPointOfImpact; public Vector3 estimatedImpactNormal; }
    public partial interface IProjectileImpactBehavior { void OnProjectileImpact(ProjectileImpactInfo impactInfo); }

    public partial class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance;
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        // Makes the projectile on the server with its owner, team, damage and speed.
        public GameObject FireProjectile(FireProjectileInfo info)
        {
            if (info.projectilePrefab == null) return null;
            var go = Instantiate(info.projectilePrefab, info.position, info.rotation);
            go.name = info.projectilePrefab.name;
            go.SetActive(true);
            var controller = go.GetComponent<ProjectileController>();
            if (controller != null)
            {
                controller.owner = info.owner;
                controller.procChainMask = info.procChainMask;
            }
            var teamFilter = go.GetComponent<TeamFilter>();
            if (teamFilter != null) teamFilter.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage != null)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
                damage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            var simple = go.GetComponent<ProjectileSimple>();
            if (simple != null && info.useSpeedOverride) simple.desiredForwardSpeed = info.speedOverride;
            var explosion = go.GetComponent<ProjectileImpactExplosion>();
            if (explosion != null && info.useFuseOverride) explosion.lifetime = info.fuseOverride;
            var targetComponent = go.GetComponent<ProjectileTargetComponent>();
            if (targetComponent != null && info.target != null) targetComponent.target = info.target.transform;
            // Unlike the game, where a client's FireProjectile call goes to the server as a
            // request, this stub builds and spawns the projectile right where it is called. It
            // does this whatever the caller's network role.
            NetworkServer.Spawn(go);
            return go;
        }

        public static void StubClear() { instance = null; }
    }

    // The projectile's owner and visuals; sweeps its path each fixed step and tells its impact behaviours what it touched.
    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject ghostPrefab;
        public ProjectileGhostController ghost;
        public Transform ghostTransformAnchor;
        public bool allowPrediction = true;
        public bool isPrediction;
        public ushort predictionId;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public string startSound;
        public int catalogIndex = -1;
        public TeamFilter teamFilter { get; private set; }
        public bool hasAuthority => Util.HasEffectiveAuthority(gameObject);
        Vector3 lastPosition;
        bool impacted;

        void Awake()
        {
            teamFilter = GetComponent<TeamFilter>();
            lastPosition = transform.position;
        }

        void Start()
        {
            lastPosition = transform.position;
            if (ghostPrefab != null && ghost == null)
            {
                var g = Instantiate(ghostPrefab, transform.position, transform.rotation);
                g.SetActive(true);
                ghost = g.GetComponent<ProjectileGhostController>() ?? g.AddComponent<ProjectileGhostController>();
                ghost.authorityTransform = ghostTransformAnchor != null ? ghostTransformAnchor : transform;
            }
            if (!string.IsNullOrEmpty(startSound)) Util.PlaySound(startSound, gameObject);
        }

        void FixedUpdate()
        {
            Vector3 now = transform.position, delta = now - lastPosition;
            // Impacts here come from a ray cast along the path moved since the last fixed step,
            // not from Unity's collision callbacks as in the game. The owner's hurt boxes and its
            // team's hurt boxes are skipped. Only the first other hit reaches the impact
            // behaviours, and after it `impacted` stays set, so the projectile never impacts
            // again, even when it survives the hit.
            if (!impacted && delta.sqrMagnitude > 1e-8f && GetComponent<IProjectileImpactBehavior>() != null)
            {
                foreach (var hit in Physics.RaycastAll(lastPosition, delta, delta.magnitude, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    var hurtBox = AttackUtil.HurtBoxOf(hit.collider);
                    if (hurtBox != null && hurtBox.healthComponent != null && (hurtBox.healthComponent.gameObject == owner || hurtBox.teamIndex == (teamFilter != null ? teamFilter.teamIndex : TeamIndex.None))) continue;
                    impacted = true;
                    var info = new ProjectileImpactInfo { collider = hit.collider, estimatedPointOfImpact = hit.point, estimatedImpactNormal = hit.normal };
                    foreach (var b in GetComponents<IProjectileImpactBehavior>()) b.OnProjectileImpact(info);
                    break;
                }
            }
            lastPosition = now;
        }

        public void DisconnectFromGhost()
        {
            if (ghost != null) { ghost.authorityTransform = null; Destroy(ghost.gameObject); }
            ghost = null;
        }

        void OnDestroy() { if (ghost != null) Destroy(ghost.gameObject); }
    }

    // The visual copy that follows its projectile.
    public partial class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        public Transform predictionTransform;
        public bool inheritScaleFromProjectile;
        void Update()
        {
            var t = authorityTransform != null ? authorityTransform : predictionTransform;
            if (t == null) return;
            transform.position = t.position;
            transform.rotation = t.rotation;
            if (inheritScaleFromProjectile) transform.localScale = t.localScale;
        }
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    // Flies straight along its forward at desiredForwardSpeed; gone after lifetime.
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool enableVelocityOverLifetime;
        public AnimationCurve velocityOverLifetime;
        public GameObject lifetimeExpiredEffect;
        public float stopwatch;
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            stopwatch += dt;
            float speed = desiredForwardSpeed * (enableVelocityOverLifetime && velocityOverLifetime != null ? velocityOverLifetime.Evaluate(stopwatch) : 1f);
            transform.position += transform.forward * speed * dt;
            var body = GetComponent<Rigidbody>();
            if (body != null) body.velocity = transform.forward * speed;
            if (stopwatch > lifetime)
            {
                if (lifetimeExpiredEffect != null) EffectManager.SimpleEffect(lifetimeExpiredEffect, transform.position, transform.rotation, true);
                Destroy(gameObject);
            }
        }
    }

    public partial class TeamFilter : NetworkBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
    public partial class ProjectileTargetComponent : MonoBehaviour { public Transform target; }
    public partial class ProjectileDirectionalTargetFinder : MonoBehaviour { }
    public partial class ProjectileSteerTowardTarget : MonoBehaviour { }
    public partial class ProjectileNetworkTransform : NetworkBehaviour { }

    // On impact: damage to the struck body (if any), then gone.
    public partial class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        public bool destroyOnWorld = true;
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            var hurtBox = AttackUtil.HurtBoxOf(impactInfo.collider);
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            if (hurtBox != null && hurtBox.healthComponent != null && damage != null && controller != null)
                AttackUtil.Deal(new DamageInfo
                {
                    attacker = controller.owner, inflictor = gameObject, damage = damage.damage, crit = damage.crit, force = transform.forward * damage.force,
                    position = impactInfo.estimatedPointOfImpact, procChainMask = controller.procChainMask, procCoefficient = controller.procCoefficient,
                    damageColorIndex = damage.damageColorIndex, damageType = damage.damageType, inflictedHurtbox = hurtBox
                }, hurtBox.healthComponent);
            if (impactEffect != null) EffectManager.SimpleImpactEffect(impactEffect, impactInfo.estimatedPointOfImpact, impactInfo.estimatedImpactNormal, true);
            if (hurtBox != null || destroyOnWorld) Destroy(gameObject);
        }
    }

    // On impact (or when its fuse runs out): a blast of its damage, then gone.
    public partial class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public float blastRadius = 5f;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject impactEffect;
        public float lifetime = 10f;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld = true;
        float stopwatch;
        bool exploded;
        void FixedUpdate() { stopwatch += Time.fixedDeltaTime; if (stopwatch >= lifetime) Detonate(); }
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            var hurtBox = AttackUtil.HurtBoxOf(impactInfo.collider);
            if (hurtBox != null ? destroyOnEnemy : destroyOnWorld) Detonate();
        }
        public void Detonate()
        {
            if (exploded) return;
            exploded = true;
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            if (damage != null && controller != null)
                new BlastAttack
                {
                    attacker = controller.owner, inflictor = gameObject, teamIndex = TeamComponent.GetObjectTeam(controller.owner), position = transform.position,
                    radius = blastRadius, baseDamage = damage.damage * blastDamageCoefficient, baseForce = damage.force, crit = damage.crit,
                    procCoefficient = controller.procCoefficient * blastProcCoefficient, falloffModel = falloffModel, damageColorIndex = damage.damageColorIndex,
                    damageType = damage.damageType, procChainMask = controller.procChainMask
                }.Fire();
            if (impactEffect != null) EffectManager.SimpleEffect(impactEffect, transform.position, transform.rotation, true);
            Destroy(gameObject);
        }
    }

    // Hits each enemy it overlaps, again after resetInterval.
    public partial class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f;
        public float procCoefficient = 1f;
        public float overlapProcCoefficient = 1f;
        public float resetInterval = -1f;
        public float radius = 1f;
        readonly Dictionary<HealthComponent, float> hitAt = new Dictionary<HealthComponent, float>();
        void FixedUpdate()
        {
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            if (!NetworkServer.active || controller == null || damage == null) return;
            var team = TeamComponent.GetObjectTeam(controller.owner);
            foreach (var c in Physics.OverlapSphere(transform.position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = AttackUtil.HurtBoxOf(c);
                var health = hurtBox != null ? hurtBox.healthComponent : null;
                if (health == null || health.gameObject == controller.owner || !FriendlyFireManager.ShouldSplashHitProceed(health, team)) continue;
                if (hitAt.TryGetValue(health, out float t) && (resetInterval < 0f || Time.fixedTime - t < resetInterval)) continue;
                hitAt[health] = Time.fixedTime;
                AttackUtil.Deal(new DamageInfo
                {
                    attacker = controller.owner, inflictor = gameObject, damage = damage.damage * damageCoefficient, crit = damage.crit, force = transform.forward * damage.force,
                    position = hurtBox.transform.position, procCoefficient = procCoefficient * overlapProcCoefficient, damageColorIndex = damage.damageColorIndex, damageType = damage.damageType
                }, health);
            }
        }
    }

    public static partial class ProjectileCatalog
    {
        public static GameObject[] projectilePrefabs = new GameObject[0];
        public static void Init(GameObject[] prefabs)
        {
            projectilePrefabs = prefabs;
            for (int i = 0; i < prefabs.Length; i++)
            {
                var c = prefabs[i].GetComponent<ProjectileController>();
                if (c != null) c.catalogIndex = i;
            }
        }
    }
}
