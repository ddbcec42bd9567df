// Stand-in for the host game's attacks (RoR2: BlastAttack, BulletAttack, BullseyeSearch): plain hit detection through physics so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf }

    public static partial class AttackUtil
    {
        // Deals a hit on the server with the global hit events, as the game's attacks do.
        public static void Deal(DamageInfo info, HealthComponent victim)
        {
            // Off the server this stub drops the hit and deals no damage, while the game's attacks
            // send a client's hits on to the server as damage reports.
            if (!NetworkServer.active || victim == null) return;
            victim.TakeDamage(info);
            if (GlobalEventManager.instance != null)
            {
                if (!info.rejected) GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
            }
        }

        public static HurtBox HurtBoxOf(Collider collider)
        {
            if (collider == null) return null;
            var h = collider.GetComponent<HurtBox>();
            return h != null ? h : collider.GetComponentInParent<HurtBox>();
        }
    }

    // Everything in a sphere, once per body, with falloff.
    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public partial struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition; public Vector3 hitNormal; public float distanceSqr; }
        public partial struct Result { public int hitCount; public HitPoint[] hitPoints; }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public bool canRejectForce = true;

        public Result Fire()
        {
            var best = new Dictionary<HealthComponent, HitPoint>();
            foreach (var collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = AttackUtil.HurtBoxOf(collider);
                var health = hurtBox != null ? hurtBox.healthComponent : null;
                if (health == null || !health.alive) continue;
                bool self = attacker != null && health.gameObject == attacker;
                if (self && (attackerFiltering == AttackerFiltering.NeverHitSelf || attackerFiltering == AttackerFiltering.Default)) continue;
                if (!self && attackerFiltering != AttackerFiltering.AlwaysHit && !FriendlyFireManager.ShouldSplashHitProceed(health, teamIndex)) continue;
                Vector3 point = collider.ClosestPoint(position);
                float d2 = (point - position).sqrMagnitude;
                if (!best.TryGetValue(health, out var prev) || d2 < prev.distanceSqr)
                    best[health] = new HitPoint { hurtBox = hurtBox, hitPosition = point, hitNormal = (point - position).normalized, distanceSqr = d2 };
            }
            var hits = best.Values.OrderBy(h => h.distanceSqr).ToArray();
            foreach (var hit in hits)
            {
                float falloff = Falloff(Mathf.Sqrt(hit.distanceSqr));
                Vector3 away = (hit.hurtBox.transform.position - position).normalized;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit, position = hit.hitPosition,
                    force = away * baseForce * falloff + bonusForce * falloff, procChainMask = procChainMask, procCoefficient = procCoefficient,
                    damageType = damageType | DamageType.AOE, damageColorIndex = damageColorIndex, canRejectForce = canRejectForce, inflictedHurtbox = hit.hurtBox
                };
                AttackUtil.Deal(info, hit.hurtBox.healthComponent);
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }

        float Falloff(float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.Linear: return 1f - Mathf.Clamp01(distance / Mathf.Max(radius, 0.0001f));
                case FalloffModel.SweetSpot: return distance > radius * 0.5f ? 0.25f : 1f;
                default: return 1f;
            }
        }
    }

    // Hitscan shots: each bullet a ray (or thick ray) from origin, stopping at what the stopper mask says.
    public partial class BulletAttack
    {
        public enum FalloffModel { DefaultBullet, Buckshot }

        public partial struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
            public HurtBox.DamageModifier damageModifier;
            public bool isSniperHit;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float maxDistance = 200f;
        public float radius;
        public uint bulletCount = 1;
        public float minSpread, maxSpread;
        public float spreadPitchScale = 1f, spreadYawScale = 1f;
        public float damage = 1f;
        public float procCoefficient = 1f;
        public float force;
        public bool isCrit;
        public bool sniper;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask hitMask = LayerIndex.CommonMasks.bullet;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public bool smartCollision;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public bool HitEffectNormal = true;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public HitCallback hitCallback = defaultHitCallback;
        public FilterCallback filterCallback = defaultFilterCallback;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;
        public static readonly FilterCallback defaultFilterCallback = DefaultFilterCallbackImplementation;

        public void Fire()
        {
            for (int i = 0; i < bulletCount; i++) FireSingle(Spread(i));
        }

        Vector3 Spread(int index)
        {
            Vector3 aim = aimVector.normalized;
            float angle = index == 0 && bulletCount > 1 ? minSpread : UnityEngine.Random.Range(minSpread, maxSpread);
            float roll = UnityEngine.Random.Range(0f, 360f);
            Vector3 side = Vector3.Cross(aim, Vector3.up);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.right;
            Vector3 bent = Quaternion.AngleAxis(angle, side.normalized) * aim;
            Vector3 dir = Quaternion.AngleAxis(roll, aim) * bent;
            Vector3 local = Quaternion.Inverse(Quaternion.LookRotation(aim)) * dir;
            local.x *= spreadYawScale;
            local.y *= spreadPitchScale;
            return (Quaternion.LookRotation(aim) * local).normalized;
        }

        void FireSingle(Vector3 direction)
        {
            Vector3 end = origin + direction * maxDistance;
            var hits = radius > 0f
                ? Physics.SphereCastAll(origin, radius, direction, maxDistance, hitMask, queryTriggerInteraction)
                : Physics.RaycastAll(origin, direction, maxDistance, hitMask, queryTriggerInteraction);
            var struck = new HashSet<GameObject>();
            foreach (var raw in hits.OrderBy(h => h.distance))
            {
                var hurtBox = AttackUtil.HurtBoxOf(raw.collider);
                var hit = new BulletHit
                {
                    direction = direction, distance = raw.distance, collider = raw.collider, hitHurtBox = hurtBox,
                    point = raw.distance <= 0f && raw.point == Vector3.zero ? raw.collider.ClosestPoint(origin) : raw.point,
                    surfaceNormal = raw.normal,
                    entityObject = hurtBox != null && hurtBox.healthComponent != null ? hurtBox.healthComponent.gameObject : raw.collider.gameObject,
                    damageModifier = hurtBox != null ? hurtBox.damageModifier : HurtBox.DamageModifier.Normal
                };
                hit.isSniperHit = hit.damageModifier == HurtBox.DamageModifier.SniperTarget;
                if (filterCallback != null && !filterCallback(this, ref hit)) continue;
                if (hurtBox != null && !struck.Add(hit.entityObject)) continue;
                if (!(hitCallback ?? defaultHitCallback)(this, ref hit)) { end = hit.point; break; }
            }
            if (tracerEffectPrefab != null)
                EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = MuzzlePosition() }, true);
        }

        Vector3 MuzzlePosition()
        {
            var locator = owner != null ? owner.GetComponent<ModelLocator>() : null;
            var children = locator != null && locator.modelTransform != null ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            var muzzle = children != null && !string.IsNullOrEmpty(muzzleName) ? children.FindChild(muzzleName) : null;
            return muzzle != null ? muzzle.position : origin;
        }

        public float CalcFalloffFactor(float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet: return 0.5f + 0.5f * Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance));
                case FalloffModel.Buckshot: return 0.25f + 0.75f * Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance));
                default: return 1f;
            }
        }

        static bool DefaultFilterCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo) =>
            hitInfo.entityObject == null || hitInfo.entityObject != bulletAttack.owner;

        // The hit's effect and damage; true lets the bullet go on (the collider is not a stopper).
        static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            bool passThrough = hitInfo.collider != null && ((1 << hitInfo.collider.gameObject.layer) & bulletAttack.stopperMask) == 0;
            if (bulletAttack.hitEffectPrefab != null)
                EffectManager.SimpleImpactEffect(bulletAttack.hitEffectPrefab, hitInfo.point, bulletAttack.HitEffectNormal ? hitInfo.surfaceNormal : -hitInfo.direction, true);
            var health = hitInfo.hitHurtBox != null ? hitInfo.hitHurtBox.healthComponent : null;
            var attackerTeam = TeamComponent.GetObjectTeam(bulletAttack.owner);
            if (health != null && FriendlyFireManager.ShouldDirectHitProceed(health, attackerTeam))
            {
                float falloff = bulletAttack.CalcFalloffFactor(hitInfo.distance);
                var info = new DamageInfo
                {
                    damage = bulletAttack.damage * falloff * (bulletAttack.sniper && hitInfo.isSniperHit ? 1.5f : 1f),
                    crit = bulletAttack.isCrit, attacker = bulletAttack.owner, inflictor = bulletAttack.weapon, position = hitInfo.point,
                    force = hitInfo.direction * bulletAttack.force * falloff, procChainMask = bulletAttack.procChainMask,
                    procCoefficient = bulletAttack.procCoefficient, damageType = bulletAttack.damageType, damageColorIndex = bulletAttack.damageColorIndex,
                    inflictedHurtbox = hitInfo.hitHurtBox
                };
                bulletAttack.modifyOutgoingDamageCallback?.Invoke(bulletAttack, ref hitInfo, info);
                AttackUtil.Deal(info, health);
            }
            return passThrough;
        }
    }

    // Finds targets (their main hurt boxes) by team, distance, angle and line of sight.
    public partial class BullseyeSearch
    {
        public enum SortMode { Distance, Angle, DistanceAndAngle }
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float minAngleFilter;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;
        List<(HurtBox hurtBox, float distance, float angle)> candidates = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || body.healthComponent == null || !body.healthComponent.alive) continue;
                var group = body.hurtBoxGroup;
                var hurtBoxes = group != null && group.hurtBoxes.Length > 0 ? group.hurtBoxes : new[] { body.mainHurtBox };
                foreach (var hurtBox in hurtBoxes)
                {
                    if (hurtBox == null || !hurtBox.gameObject.activeInHierarchy || (group != null && !hurtBox.isBullseye)) continue;
                    if (!teamMaskFilter.HasTeam(hurtBox.teamIndex)) continue;
                    Vector3 to = hurtBox.center - searchOrigin;
                    float distance = to.magnitude;
                    if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
                    float angle = searchDirection != Vector3.zero && distance > 0f ? Vector3.Angle(searchDirection, to) : 0f;
                    if (angle < minAngleFilter || angle > maxAngleFilter) continue;
                    if (filterByLoS && Physics.Linecast(searchOrigin, hurtBox.center, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    candidates.Add((hurtBox, distance, angle));
                }
            }
            if (filterByDistinctEntity)
                candidates = candidates.GroupBy(c => c.hurtBox.healthComponent).Select(g => g.OrderBy(c => c.distance).First()).ToList();
            switch (sortMode)
            {
                case SortMode.Distance: candidates.Sort((a, b) => a.distance.CompareTo(b.distance)); break;
                case SortMode.Angle: candidates.Sort((a, b) => a.angle.CompareTo(b.angle)); break;
                case SortMode.DistanceAndAngle: candidates.Sort((a, b) => (a.distance * a.angle).CompareTo(b.distance * b.angle)); break;
            }
        }

        public void FilterOutGameObject(GameObject gameObject) =>
            candidates.RemoveAll(c => c.hurtBox.healthComponent != null && c.hurtBox.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToList();
    }
}
