using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using ShivMod.Modules.Characters;
using UnityEngine;

namespace ShivMod.Modules
{
    /// <summary>
    /// Builds the character's prefabs: the body cloned from a stock body with the bundle's model in
    /// place of the stock one, its CharacterModel, hurt box, hit boxes, state machines and the
    /// character-select display.
    /// </summary>
    public static class Prefabs
    {
        public static GameObject LoadCharacterModel(AssetBundle assetBundle, string modelName)
        {
            GameObject model = assetBundle != null ? assetBundle.LoadAsset<GameObject>(modelName) : null;
            if (model == null)
            {
                Log.Error("[Shiv] Model " + modelName + " is missing from the asset bundle.");
            }
            return model;
        }

        /// <summary>
        /// Clones the stock body named by bodyInfo, swaps in an instance of modelPrefab, applies the
        /// stats and registers the body. Null when the stock body can't be loaded.
        /// </summary>
        public static GameObject CreateBodyPrefab(GameObject modelPrefab, BodyInfo bodyInfo)
        {
            GameObject stockBody = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + bodyInfo.bodyNameToClone + "Body");
            if (stockBody == null)
            {
                Log.Error("[Shiv] Stock body " + bodyInfo.bodyNameToClone + "Body not found; " + bodyInfo.bodyName + " was not created.");
                return null;
            }

            GameObject newBodyPrefab = PrefabAPI.InstantiateClone(stockBody, bodyInfo.bodyName);
            CharacterBody body = newBodyPrefab.GetComponent<CharacterBody>();

            if (modelPrefab != null)
            {
                AddModelToBody(newBodyPrefab, modelPrefab, bodyInfo);
            }

            body.baseNameToken = bodyInfo.bodyNameToken;
            body.subtitleNameToken = bodyInfo.subtitleNameToken;
            body.portraitIcon = bodyInfo.characterPortrait;
            body.bodyColor = bodyInfo.bodyColor;
            body.defaultCrosshairPrefab = bodyInfo.crosshair;
            body.hideCrosshair = false;
            body.preferredPodPrefab = bodyInfo.podPrefab;

            body.baseMaxHealth = bodyInfo.maxHealth;
            body.baseRegen = bodyInfo.healthRegen;
            body.baseArmor = bodyInfo.armor;
            body.baseMaxShield = bodyInfo.shield;
            body.baseDamage = bodyInfo.damage;
            body.baseAttackSpeed = bodyInfo.attackSpeed;
            body.baseCrit = bodyInfo.crit;
            body.baseMoveSpeed = bodyInfo.moveSpeed;
            body.baseAcceleration = bodyInfo.acceleration;
            body.baseJumpPower = bodyInfo.jumpPower;
            body.baseJumpCount = bodyInfo.jumpCount;

            // Per-level growth in the survivors' usual proportions.
            body.levelMaxHealth = Mathf.Round(bodyInfo.maxHealth * 0.3f);
            body.levelMaxShield = Mathf.Round(bodyInfo.shield * 0.3f);
            body.levelRegen = bodyInfo.healthRegen * 0.2f;
            body.levelDamage = bodyInfo.damage * 0.2f;
            body.levelArmor = 0f;
            body.levelAttackSpeed = 0f;
            body.levelCrit = 0f;
            body.levelMoveSpeed = 0f;
            body.levelJumpPower = 0f;

            Content.AddCharacterBodyPrefab(newBodyPrefab);
            return newBodyPrefab;
        }

        // Replaces the stock model base with a new one holding the model, and points the body's
        // locator, direction, camera pivot and aim origin at it.
        private static void AddModelToBody(GameObject bodyPrefab, GameObject modelPrefab, BodyInfo bodyInfo)
        {
            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            if (modelLocator == null)
            {
                modelLocator = bodyPrefab.AddComponent<ModelLocator>();
            }

            Transform oldModelBase = bodyPrefab.transform.Find("ModelBase");
            if (oldModelBase == null && modelLocator.modelTransform != null && modelLocator.modelTransform != bodyPrefab.transform)
            {
                oldModelBase = modelLocator.modelTransform;
            }
            if (oldModelBase != null)
            {
                UnityEngine.Object.DestroyImmediate(oldModelBase.gameObject);
            }

            Transform modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(bodyPrefab.transform, false);
            modelBase.localPosition = bodyInfo.modelBasePosition;
            modelBase.localRotation = Quaternion.identity;

            // Instantiated under the prefab, so the copy stays part of it and does not wake up on its own.
            GameObject model = UnityEngine.Object.Instantiate(modelPrefab, modelBase);
            model.name = modelPrefab.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase;

            Transform cameraPivot = FindOrCreateChild(bodyPrefab.transform, "CameraPivot", bodyInfo.cameraPivotPosition);
            Transform aimOrigin = FindOrCreateChild(bodyPrefab.transform, "AimOrigin", bodyInfo.aimOriginPosition);
            bodyPrefab.GetComponent<CharacterBody>().aimOriginTransform = aimOrigin;

            CameraTargetParams cameraTargetParams = bodyPrefab.GetComponent<CameraTargetParams>();
            if (cameraTargetParams != null)
            {
                cameraTargetParams.cameraPivotTransform = cameraPivot;
            }

            CharacterDirection direction = bodyPrefab.GetComponent<CharacterDirection>();
            if (direction != null)
            {
                direction.targetTransform = modelBase;
                direction.modelAnimator = model.GetComponentInChildren<Animator>();
            }
        }

        private static Transform FindOrCreateChild(Transform parent, string childName, Vector3 localPosition)
        {
            Transform child = parent.Find(childName);
            if (child == null)
            {
                child = new GameObject(childName).transform;
                child.SetParent(parent, false);
            }
            child.localPosition = localPosition;
            child.localRotation = Quaternion.identity;
            return child;
        }

        /// <summary>
        /// The CharacterModel of the body's model: bound to the body, with its renderer set (the
        /// model's own when it has one, else the custom infos) and the main hurt box.
        /// </summary>
        public static CharacterModel SetupCharacterModel(GameObject bodyPrefab, CustomRendererInfo[] customInfos)
        {
            ModelLocator modelLocator = bodyPrefab != null ? bodyPrefab.GetComponent<ModelLocator>() : null;
            if (modelLocator == null || modelLocator.modelTransform == null)
            {
                Log.Error("[Shiv] The body has no model; no CharacterModel was set up.");
                return null;
            }

            GameObject model = modelLocator.modelTransform.gameObject;
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel == null)
            {
                characterModel = model.AddComponent<CharacterModel>();
            }
            characterModel.body = bodyPrefab.GetComponent<CharacterBody>();
            characterModel.autoPopulateLightInfos = true;

            SetupRendererInfos(characterModel, model.GetComponent<ChildLocator>(), customInfos);
            SetupHurtBoxGroup(bodyPrefab, model);
            return characterModel;
        }

        /// <summary>
        /// The character-select model: a copy of the bundle's display prefab with a renderer set of
        /// its own renderers.
        /// </summary>
        public static GameObject CreateDisplayPrefab(AssetBundle assetBundle, string displayPrefabName, CustomRendererInfo[] customInfos)
        {
            GameObject displayAsset = assetBundle != null ? assetBundle.LoadAsset<GameObject>(displayPrefabName) : null;
            if (displayAsset == null)
            {
                Log.Error("[Shiv] Display prefab " + displayPrefabName + " is missing from the asset bundle.");
                return null;
            }

            GameObject display = PrefabAPI.InstantiateClone(displayAsset, displayPrefabName, false);
            CharacterModel characterModel = display.GetComponentInChildren<CharacterModel>(true);
            if (characterModel == null)
            {
                characterModel = display.AddComponent<CharacterModel>();
            }

            ChildLocator childLocator = characterModel.GetComponent<ChildLocator>();
            if (childLocator == null)
            {
                childLocator = display.GetComponentInChildren<ChildLocator>(true);
            }
            SetupRendererInfos(characterModel, childLocator, customInfos);
            return display;
        }

        // Keeps a renderer set the model already carries (filling in missing default materials);
        // otherwise builds one from the named children.
        private static void SetupRendererInfos(CharacterModel characterModel, ChildLocator childLocator, CustomRendererInfo[] customInfos)
        {
            CharacterModel.RendererInfo[] existing = characterModel.baseRendererInfos;
            if (existing != null && existing.Length > 0)
            {
                for (int i = 0; i < existing.Length; i++)
                {
                    if (existing[i].defaultMaterial == null && existing[i].renderer != null)
                    {
                        existing[i].defaultMaterial = existing[i].renderer.sharedMaterial;
                    }
                }
                characterModel.baseRendererInfos = existing;
                return;
            }

            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            if (customInfos != null)
            {
                foreach (CustomRendererInfo info in customInfos)
                {
                    Transform child = childLocator != null ? childLocator.FindChild(info.childName) : null;
                    Renderer renderer = child != null ? child.GetComponent<Renderer>() : null;
                    if (renderer == null)
                    {
                        Log.Error("[Shiv] No renderer at child " + info.childName + " of " + characterModel.name + "; it is left out of the renderer set.");
                        continue;
                    }

                    rendererInfos.Add(new CharacterModel.RendererInfo
                    {
                        renderer = renderer,
                        defaultMaterial = info.material != null ? info.material : renderer.sharedMaterial,
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = info.ignoreOverlays
                    });
                }
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
        }

        // One bullseye hurt box on the model's MainHurtbox child (a capsule around the model is made
        // when the model has none), grouped in the model's HurtBoxGroup.
        private static void SetupHurtBoxGroup(GameObject bodyPrefab, GameObject model)
        {
            ChildLocator childLocator = model.GetComponent<ChildLocator>();
            Transform hurtBoxTransform = childLocator != null ? childLocator.FindChild("MainHurtbox") : null;
            if (hurtBoxTransform == null)
            {
                Log.Warning("[Shiv] The model has no MainHurtbox child; a capsule hurt box is made for it.");
                hurtBoxTransform = new GameObject("MainHurtbox").transform;
                hurtBoxTransform.SetParent(model.transform, false);
            }
            if (hurtBoxTransform.GetComponent<Collider>() == null)
            {
                CapsuleCollider capsule = hurtBoxTransform.gameObject.AddComponent<CapsuleCollider>();
                capsule.center = new Vector3(0f, 0.9f, 0f);
                capsule.radius = 0.4f;
                capsule.height = 1.8f;
                capsule.direction = 1;
            }
            hurtBoxTransform.gameObject.layer = LayerIndex.entityPrecise.intVal;

            HurtBoxGroup hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
            if (hurtBoxGroup == null)
            {
                hurtBoxGroup = model.AddComponent<HurtBoxGroup>();
            }

            HurtBox mainHurtBox = hurtBoxTransform.GetComponent<HurtBox>();
            if (mainHurtBox == null)
            {
                mainHurtBox = hurtBoxTransform.gameObject.AddComponent<HurtBox>();
            }
            mainHurtBox.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            mainHurtBox.isBullseye = true;
            mainHurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            mainHurtBox.hurtBoxGroup = hurtBoxGroup;
            mainHurtBox.indexInGroup = 0;

            hurtBoxGroup.hurtBoxes = new HurtBox[] { mainHurtBox };
            hurtBoxGroup.mainHurtBox = mainHurtBox;
            hurtBoxGroup.bullseyeCount = 1;
        }

        /// <summary>
        /// A HitBoxGroup on the model made of its named children (looked up in its ChildLocator).
        /// </summary>
        public static void SetupHitBoxGroup(GameObject modelPrefab, string hitBoxGroupName, params string[] hitboxChildNames)
        {
            ChildLocator childLocator = modelPrefab != null ? modelPrefab.GetComponent<ChildLocator>() : null;
            List<HitBox> hitBoxes = new List<HitBox>();
            foreach (string childName in hitboxChildNames)
            {
                Transform child = childLocator != null ? childLocator.FindChild(childName) : null;
                if (child == null)
                {
                    Log.Error("[Shiv] Hit box " + childName + " not found for group " + hitBoxGroupName + ".");
                    continue;
                }
                HitBox hitBox = child.GetComponent<HitBox>();
                if (hitBox == null)
                {
                    hitBox = child.gameObject.AddComponent<HitBox>();
                }
                child.gameObject.layer = LayerIndex.projectile.intVal;
                hitBoxes.Add(hitBox);
            }

            if (hitBoxes.Count == 0)
            {
                Log.Error("[Shiv] No hit boxes found; group " + hitBoxGroupName + " was not set up.");
                return;
            }

            HitBoxGroup hitBoxGroup = modelPrefab.AddComponent<HitBoxGroup>();
            hitBoxGroup.hitBoxes = hitBoxes.ToArray();
            hitBoxGroup.groupName = hitBoxGroupName;
        }

        /// <summary>
        /// Removes the cloned body's state machines and every reference to them.
        /// </summary>
        public static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
            {
                UnityEngine.Object.DestroyImmediate(machine);
            }

            NetworkStateMachine networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine != null)
            {
                networkStateMachine.stateMachines = new EntityStateMachine[0];
            }

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior != null)
            {
                deathBehavior.deathStateMachine = null;
                deathBehavior.idleStateMachine = new EntityStateMachine[0];
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt != null)
            {
                setStateOnHurt.targetStateMachine = null;
                setStateOnHurt.idleStateMachine = new EntityStateMachine[0];
            }
        }

        /// <summary>
        /// The body's main machine: runs mainStateType (GenericCharacterMain by default), starts in
        /// initialStateType (the teleporter spawn by default) and takes the death and hurt states.
        /// </summary>
        public static void AddMainEntityStateMachine(GameObject bodyPrefab, string machineName = "Body", Type mainStateType = null, Type initialStateType = null)
        {
            EntityStateMachine machine = GetOrAddEntityStateMachine(bodyPrefab, machineName);
            machine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(GenericCharacterMain));
            machine.initialStateType = new SerializableEntityStateType(initialStateType ?? typeof(SpawnTeleporterState));

            AddToNetworkStateMachine(bodyPrefab, machine);

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior != null)
            {
                deathBehavior.deathStateMachine = machine;
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt != null)
            {
                setStateOnHurt.targetStateMachine = machine;
            }
        }

        /// <summary>
        /// A further machine (Idle by default). addToHurt/addToDeath set it idle when the body is
        /// stunned or dies.
        /// </summary>
        public static void AddEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType = null, Type initialStateType = null, bool addToHurt = true, bool addToDeath = true)
        {
            EntityStateMachine machine = GetOrAddEntityStateMachine(bodyPrefab, machineName);
            machine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(Idle));
            machine.initialStateType = new SerializableEntityStateType(initialStateType ?? typeof(Idle));

            AddToNetworkStateMachine(bodyPrefab, machine);

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (addToDeath && deathBehavior != null)
            {
                deathBehavior.idleStateMachine = Append(deathBehavior.idleStateMachine, machine);
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (addToHurt && setStateOnHurt != null)
            {
                setStateOnHurt.idleStateMachine = Append(setStateOnHurt.idleStateMachine, machine);
            }
        }

        private static EntityStateMachine GetOrAddEntityStateMachine(GameObject bodyPrefab, string machineName)
        {
            EntityStateMachine machine = bodyPrefab.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == machineName);
            if (machine == null)
            {
                machine = bodyPrefab.AddComponent<EntityStateMachine>();
                machine.customName = machineName;
            }
            return machine;
        }

        private static void AddToNetworkStateMachine(GameObject bodyPrefab, EntityStateMachine machine)
        {
            NetworkStateMachine networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine != null)
            {
                networkStateMachine.stateMachines = Append(networkStateMachine.stateMachines, machine);
            }
        }

        private static EntityStateMachine[] Append(EntityStateMachine[] machines, EntityStateMachine machine)
        {
            if (machines == null)
            {
                return new EntityStateMachine[] { machine };
            }
            return machines.Contains(machine) ? machines : machines.Append(machine).ToArray();
        }
    }
}
