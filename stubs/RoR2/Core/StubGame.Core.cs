// Stand-in for the host game's boot and stock assets (RoR2): plain stock bodies, masters, effects, buffs and assets so ShivMod runs here.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;

namespace RoR2
{
    public static partial class StubGame
    {
        public static BuffDef hiddenInvincibility, slow50, bleeding;
        // Slowing buffs and the move speed reduction each adds.
        public static readonly Dictionary<BuffDef, float> slowBuffs = new Dictionary<BuffDef, float>();
        static bool resetHooked;

        // Registers the stock assets and the game's singletons (call after every StubEngine.Reset).
        public static void Boot()
        {
            if (!resetHooked) { StubEngine.OnReset += ClearCore; resetHooked = true; }
            Physics.gravity = new Vector3(0f, -30f, 0f);
            RegisterStockAssets();
            // The engine's built-in particle shaders are loaded in the game (its materials use them).
            Shader.Find("Legacy Shaders/Particles/Additive");
            Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            hiddenInvincibility = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/HiddenInvincibility");
            slow50 = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/Slow50");
            bleeding = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/Bleeding");
            slowBuffs.Clear();
            slowBuffs[slow50] = 0.5f;
            if (GlobalEventManager.instance == null) Singleton("GlobalEventManager").AddComponent<GlobalEventManager>();
            if (ProjectileManager.instance == null) Singleton("ProjectileManager").AddComponent<ProjectileManager>();
        }

        // The game's content load: its own pack first, then every provider the mods added; the catalogs are filled after.
        public static void LoadContent()
        {
            if (GlobalEventManager.instance == null || !StubEngine.Assets.ContainsKey("Prefabs/CharacterBodies/CommandoBody")) Boot();
            ContentManager.LoadContent(new SimpleContentPackProvider(BaseContent()));
        }

        static GameObject Singleton(string name)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        static void ClearCore()
        {
            CharacterBody.StubClear();
            CharacterMaster.StubClear();
            TeamComponent.StubClear();
            GlobalEventManager.StubClear();
            ProjectileManager.StubClear();
            ContentManager.StubClear();
            BodyCatalog.Init(new GameObject[0]);
            MasterCatalog.Init(new GameObject[0]);
            BuffCatalog.Init(new BuffDef[0]);
            SkillCatalog.Init(new SkillDef[0], new SkillFamily[0]);
            SurvivorCatalog.Init(new SurvivorDef[0]);
            UnlockableCatalog.Init(new UnlockableDef[0]);
            ProjectileCatalog.Init(new GameObject[0]);
            EntityStateCatalog.Init(new Type[0]);
            hiddenInvincibility = slow50 = bleeding = null;
            slowBuffs.Clear();
        }

        static readonly string[] stockBodies = { "CommandoBody", "LemurianBody" };
        static readonly string[] stockMasters = { "CommandoMonsterMaster", "LemurianMaster" };
        static readonly string[] stockBuffs = { "HiddenInvincibility", "Slow50", "Bleeding" };
        static readonly string[] stockEffects = { "Prefabs/Effects/FeatherEffect", "Prefabs/Effects/ImpactEffects/ImpactBlood", "Prefabs/Effects/Tracers/TracerGoldGat", "Prefabs/Effects/OmniEffect/OmniImpactVFXSlashMerc" };

        static void Register(string key, Func<UnityEngine.Object> factory) { StubEngine.Assets[key] = factory; }
        static void Alias(string key, string target) { StubEngine.Assets[key] = () => StubEngine.LoadAsset(target); }

        static void RegisterStockAssets()
        {
            Register("Prefabs/CharacterBodies/CommandoBody", () => MakeBody("CommandoBody", "mdlCommandoDualies", 110f, 33f, 12f, 2.4f, 1f, 0.2f, 7f, "FirePistol", typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), 0f));
            Register("Prefabs/CharacterBodies/LemurianBody", () => MakeBody("LemurianBody", "mdlLemurian", 80f, 24f, 11f, 2.2f, 0f, 0f, 6f, "LemurianBite", typeof(EntityStates.LemurianMonster.Bite), 1f));
            Alias("RoR2/Base/Commando/CommandoBody.prefab", "Prefabs/CharacterBodies/CommandoBody");
            Alias("RoR2/Base/Lemurian/LemurianBody.prefab", "Prefabs/CharacterBodies/LemurianBody");
            Register("Prefabs/CharacterMasters/CommandoMonsterMaster", () => MakeMaster("CommandoMonsterMaster", "Prefabs/CharacterBodies/CommandoBody", 30f, AISkillDriver.MovementType.StrafeMovetarget));
            Register("Prefabs/CharacterMasters/LemurianMaster", () => MakeMaster("LemurianMaster", "Prefabs/CharacterBodies/LemurianBody", 3f, AISkillDriver.MovementType.ChaseMoveTarget));
            Alias("RoR2/Base/Commando/CommandoMonsterMaster.prefab", "Prefabs/CharacterMasters/CommandoMonsterMaster");
            Alias("RoR2/Base/Lemurian/LemurianMaster.prefab", "Prefabs/CharacterMasters/LemurianMaster");

            foreach (var name in stockBuffs)
            {
                string buffName = name;
                Register("BuffDefs/" + buffName, () => MakeBuff(buffName));
                Alias("RoR2/Base/Common/bd" + buffName + ".asset", "BuffDefs/" + buffName);
            }
            foreach (var path in stockEffects) { string p = path; Register(p, () => MakeEffect(p.Substring(p.LastIndexOf('/') + 1))); }
            Register("Prefabs/Crosshair/StandardCrosshair", () => Prefab("StandardCrosshair"));
            Register("Prefabs/Crosshair/SimpleDotCrosshair", () => Prefab("SimpleDotCrosshair"));
            Register("Prefabs/NetworkedObjects/SurvivorPod", () => { var pod = Prefab("SurvivorPod"); pod.AddComponent<NetworkIdentity>(); return pod; });
            Register("RoR2/Base/Commando/FMJRamping.prefab", MakeFmj);
            Alias("Prefabs/Projectiles/FMJ", "RoR2/Base/Commando/FMJRamping.prefab");

            Register("Shaders/Deferred/HGStandard", () => new Shader("Hopoo Games/Deferred/Standard", "_Color", "_MainTex", "_NormalTex", "_NormalStrength", "_EmTex", "_EmColor", "_EmPower",
                "_Smoothness", "_SpecularStrength", "_SpecularExponent", "_FresnelRamp", "_FresnelPower", "_FresnelMask", "_FresnelBoost", "_DitherOn", "_FEON", "_Cull") { name = "Hopoo Games/Deferred/Standard" });
            Alias("RoR2/Base/Shaders/HGStandard.shader", "Shaders/Deferred/HGStandard");
            Register("Shaders/FX/HGCloudRemap", () => new Shader("Hopoo Games/FX/Cloud Remap", "_TintColor", "_MainTex", "_RemapTex", "_Boost", "_AlphaBoost", "_Cull") { name = "Hopoo Games/FX/Cloud Remap" });
            Register("Materials/matMercEnergized", () => new Material(LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap")) { name = "matMercEnergized" });
            Register("Materials/matFullCrit", () => new Material(LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap")) { name = "matFullCrit" });
            Register("Textures/MiscIcons/texMysteryIcon", () => new Texture2D(64, 64) { name = "texMysteryIcon" });
            Register("RoR2/Base/Common/physmatRagdoll.physicMaterial", () => new PhysicMaterial { name = "physmatRagdoll" });
            Register("RoR2/Base/Common/ccpStandard.asset", () => { var p = ScriptableObject.CreateInstance<CharacterCameraParams>(); p.name = "ccpStandard"; return p; });
        }

        // The game's own content: stock bodies, masters, their skills and states, buffs, effects, the FMJ projectile.
        static ContentPack BaseContent()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            foreach (var b in stockBodies)
            {
                var body = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + b);
                pack.bodyPrefabs.Add(body);
                foreach (var skill in body.GetComponents<GenericSkill>())
                {
                    pack.skillFamilies.Add(skill.skillFamily);
                    foreach (var v in skill.skillFamily.variants) pack.skillDefs.Add(v.skillDef);
                }
            }
            foreach (var m in stockMasters) pack.masterPrefabs.Add(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + m));
            foreach (var b in stockBuffs) pack.buffDefs.Add(LegacyResourcesAPI.Load<BuffDef>("BuffDefs/" + b));
            foreach (var e in stockEffects) pack.effectDefs.Add(new EffectDef(LegacyResourcesAPI.Load<GameObject>(e)));
            pack.projectilePrefabs.Add(LegacyResourcesAPI.Load<GameObject>("RoR2/Base/Commando/FMJRamping.prefab"));
            pack.entityStateTypes.Add(new[] { typeof(GenericCharacterMain), typeof(GenericCharacterDeath), typeof(SpawnTeleporterState), typeof(Idle), typeof(Uninitialized),
                typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), typeof(EntityStates.LemurianMonster.Bite) });
            var commando = ScriptableObject.CreateInstance<SurvivorDef>();
            commando.name = commando.cachedName = "Commando";
            commando.bodyPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            commando.displayNameToken = "COMMANDO_BODY_NAME";
            pack.survivorDefs.Add(commando);
            return pack;
        }

        // A prefab template: marked as an asset before anything is added, so nothing on it wakes up.
        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            StubEngine.MarkAsset(go);
            return go;
        }

        static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            go.layer = parent.layer;
            return go;
        }

        // A stock body with the standard components: stats, motor, input, skills (one primary), Body/Weapon machines, model with hurt box, ragdoll and child names.
        static GameObject MakeBody(string name, string modelName, float health, float levelHealth, float damage, float levelDamage, float regen, float levelRegen,
            float moveSpeed, string primaryName, Type primaryState, float primaryCooldown)
        {
            var go = Prefab(name);
            bool monster = name != "CommandoBody";
            go.layer = (monster ? LayerIndex.enemyBody : LayerIndex.playerBody).intVal;
            go.AddComponent<NetworkIdentity>().localPlayerAuthority = true;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            var rigidbody = go.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;
            go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>().Capsule = capsule;

            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            body.subtitleNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_SUBTITLE";
            body.baseMaxHealth = health; body.levelMaxHealth = levelHealth;
            body.baseDamage = damage; body.levelDamage = levelDamage;
            body.baseRegen = regen; body.levelRegen = levelRegen;
            body.baseMoveSpeed = moveSpeed;
            body.baseJumpPower = 15f;
            body.baseAcceleration = 80f;
            body.portraitIcon = LegacyResourcesAPI.Load<Texture>("Textures/MiscIcons/texMysteryIcon");
            body._defaultCrosshairPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/StandardCrosshair");
            body.preferredPodPrefab = monster ? null : LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod");
            var health_ = go.AddComponent<HealthComponent>();
            health_.body = body;
            go.AddComponent<TeamComponent>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            var direction = go.AddComponent<CharacterDirection>();
            go.AddComponent<Interactor>();
            go.AddComponent<InteractionDriver>();
            go.AddComponent<SfxLocator>();
            go.AddComponent<EquipmentSlot>();
            go.AddComponent<CharacterEmoteDefinitions>();
            go.AddComponent<CharacterNetworkTransform>();
            if (monster) go.AddComponent<DeathRewards>().expReward = 5;

            var modelBase = Child(go, "ModelBase", new Vector3(0f, -0.91f, 0f));
            var cameraPivot = Child(go, "CameraPivot", new Vector3(0f, 0.8f, 0f));
            var aimOrigin = Child(go, "AimOrigin", new Vector3(0f, 0.6f, 0f));
            body.aimOriginTransform = aimOrigin.transform;
            direction.targetTransform = modelBase.transform;

            var model = Child(modelBase, modelName, Vector3.zero);
            var animator = model.AddComponent<Animator>();
            animator.layerNames = new List<string> { "Base Layer", "Body", "Gesture, Override", "FullBody, Override" };
            direction.modelAnimator = animator;
            var hurtBoxObject = Child(model, "MainHurtbox", new Vector3(0f, 0.91f, 0f));
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCollider = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCollider.radius = 0.5f;
            hurtCollider.height = 1.82f;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health_;
            hurtBox.isBullseye = true;
            hurtBox.indexInGroup = 0;
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            hurtBox.hurtBoxGroup = group;

            var pairs = new List<ChildLocator.NameTransformPair> { new ChildLocator.NameTransformPair { name = "MainHurtbox", transform = hurtBoxObject.transform } };
            var bones = new List<Transform>();
            var ragdollMaterial = LegacyResourcesAPI.Load<PhysicMaterial>("RoR2/Base/Common/physmatRagdoll.physicMaterial");
            foreach (var (childName, y) in new[] { ("Pelvis", 0.9f), ("Chest", 1.3f), ("Head", 1.65f) })
            {
                var bone = Child(model, childName, new Vector3(0f, y, 0f));
                bone.layer = LayerIndex.ragdoll.intVal;
                var boneCollider = bone.AddComponent<CapsuleCollider>();
                boneCollider.radius = 0.15f;
                boneCollider.height = 0.4f;
                boneCollider.sharedMaterial = ragdollMaterial;
                boneCollider.enabled = false;
                bone.AddComponent<Rigidbody>().isKinematic = true;
                bones.Add(bone.transform);
                pairs.Add(new ChildLocator.NameTransformPair { name = childName, transform = bone.transform });
            }
            foreach (var muzzle in new[] { "Muzzle", "MuzzleLeft", "MuzzleRight", "MuzzleMouth" })
                pairs.Add(new ChildLocator.NameTransformPair { name = muzzle, transform = Child(model, muzzle, new Vector3(0f, 1.3f, 0.5f)).transform });
            model.AddComponent<ChildLocator>().transformPairs = pairs.ToArray();
            var ragdoll = model.AddComponent<RagdollController>();
            ragdoll.bones = bones.ToArray();
            ragdoll.animator = animator;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            var aim = model.AddComponent<AimAnimator>();
            aim.directionComponent = direction;
            model.AddComponent<FootstepHandler>();

            var locator = go.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase.transform;
            body.coreTransform = hurtBoxObject.transform;

            var cameraParams = go.AddComponent<CameraTargetParams>();
            cameraParams.cameraPivotTransform = cameraPivot.transform;
            cameraParams.cameraParams = LegacyResourcesAPI.Load<CharacterCameraParams>("RoR2/Base/Common/ccpStandard.asset");

            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(SpawnTeleporterState));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = go.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.idleStateMachine = new[] { weaponMachine };
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weaponMachine };

            var skills = go.AddComponent<SkillLocator>();
            var primaryDef = ScriptableObject.CreateInstance<SkillDef>();
            primaryDef.name = primaryDef.skillName = primaryName;
            primaryDef.skillNameToken = primaryName.ToUpperInvariant() + "_NAME";
            primaryDef.activationState = new SerializableEntityStateType(primaryState);
            primaryDef.activationStateMachineName = "Weapon";
            primaryDef.baseRechargeInterval = primaryCooldown;
            primaryDef.interruptPriority = InterruptPriority.Any;
            skills.primary = Slot(go, name, "Primary", primaryDef);
            skills.secondary = Slot(go, name, "Secondary", null);
            skills.utility = Slot(go, name, "Utility", null);
            skills.special = Slot(go, name, "Special", null);
            return go;
        }

        static GenericSkill Slot(GameObject go, string bodyName, string slotName, SkillDef def)
        {
            var skill = go.AddComponent<GenericSkill>();
            skill.skillName = slotName;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + slotName + "Family";
            family.variants = def != null ? new[] { new SkillFamily.Variant { skillDef = def } } : new SkillFamily.Variant[0];
            skill._skillFamily = family;
            return skill;
        }

        // A monster master: the body, an AI, a skill driver for the primary within range and one that closes in.
        static GameObject MakeMaster(string name, string bodyPath, float primaryRange, AISkillDriver.MovementType primaryMovement)
        {
            var go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = LegacyResourcesAPI.Load<GameObject>(bodyPath);
            master.teamIndex = TeamIndex.Monster;
            go.AddComponent<Inventory>();
            go.AddComponent<MinionOwnership>();
            go.AddComponent<BaseAI>();
            var shoot = go.AddComponent<AISkillDriver>();
            shoot.customName = "Primary";
            shoot.skillSlot = SkillSlot.Primary;
            shoot.requireSkillReady = true;
            shoot.maxDistance = primaryRange;
            shoot.movementType = primaryMovement;
            shoot.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            var chase = go.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chase.aimType = AISkillDriver.AimType.AtMoveTarget;
            chase.shouldSprint = true;
            return go;
        }

        static BuffDef MakeBuff(string name)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "bd" + name;
            buff.iconSprite = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            buff.iconSprite.name = "tex" + name;
            buff.isDebuff = name != "HiddenInvincibility";
            buff.isHidden = name == "HiddenInvincibility";
            buff.canStack = name == "Bleeding";
            buff.isDOT = name == "Bleeding";
            buff.buffColor = name == "Bleeding" ? new Color(0.8f, 0.1f, 0.1f) : Color.white;
            return buff;
        }

        static GameObject MakeEffect(string name)
        {
            var go = Prefab(name);
            go.AddComponent<EffectComponent>();
            go.AddComponent<VFXAttributes>();
            go.AddComponent<DestroyOnTimer>().duration = 2f;
            return go;
        }

        // The FMJ projectile as the game ships it: straight flight, overlap damage, its ghost.
        static GameObject MakeFmj()
        {
            var ghost = Prefab("FMJRampingGhost");
            ghost.AddComponent<ProjectileGhostController>();
            var go = Prefab("FMJRamping");
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            var collider = go.AddComponent<SphereCollider>();
            collider.radius = 0.5f;
            collider.isTrigger = true;
            var rigidbody = go.AddComponent<Rigidbody>();
            rigidbody.useGravity = false;
            go.AddComponent<TeamFilter>();
            var controller = go.AddComponent<ProjectileController>();
            controller.ghostPrefab = ghost;
            controller.startSound = "Play_commando_M2";
            var simple = go.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = 120f;
            simple.lifetime = 1.5f;
            go.AddComponent<ProjectileDamage>();
            go.AddComponent<ProjectileOverlapAttack>().resetInterval = -1f;
            go.AddComponent<ProjectileNetworkTransform>();
            return go;
        }
    }
}
