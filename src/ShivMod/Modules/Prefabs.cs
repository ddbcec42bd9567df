/*
 * CreateBodyPrefab loads a stock body through LegacyResourcesAPI and clones it with PrefabAPI.
 * Through AddModelToBody it swaps that body's ModelBase for one holding an instance of the
 * bundle's model, then copies the BodyInfo values onto the CharacterBody and queues the body with
 * Content. SetupCharacterModel has to run after CreateBodyPrefab, because it finds the model
 * through the ModelLocator's modelTransform, which is set there. The state-machine helpers keep
 * three lists in step: NetworkStateMachine.stateMachines and the idle lists of
 * CharacterDeathBehavior and SetStateOnHurt. ClearEntityStateMachines empties them and the Add
 * methods append to them, so clearing has to come before adding or it wipes the additions.
 */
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
        /// <summary>
        /// Returns whatever LoadAsset gives, so a name that is not in the bundle yields null.
        /// </summary>
        public static GameObject LoadCharacterModel(AssetBundle assetBundle, string modelName)
        {
            return assetBundle.LoadAsset<GameObject>(modelName);
        }

        /// <summary>
        /// Clones the stock body named by bodyInfo, swaps in an instance of modelPrefab, applies the
        /// stats and registers the body.
        /// </summary>
        public static GameObject CreateBodyPrefab(GameObject modelPrefab, BodyInfo bodyInfo)
        {
            // The path is the clone name plus "Body": bodyNameToClone "Commando" loads
            // "Prefabs/CharacterBodies/CommandoBody".
            GameObject stockBody = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + bodyInfo.bodyNameToClone + "Body");
            // Every edit below is made on the clone named bodyInfo.bodyName, not on the loaded
            // stock prefab.
            GameObject newBodyPrefab = PrefabAPI.InstantiateClone(stockBody, bodyInfo.bodyName);
            CharacterBody body = newBodyPrefab.GetComponent<CharacterBody>();

            // The CharacterBody reference taken above stays valid across the swap, because
            // AddModelToBody destroys only the ModelBase child and leaves the components on the
            // root alone.
            AddModelToBody(newBodyPrefab, modelPrefab, bodyInfo);

            body.baseNameToken = bodyInfo.bodyNameToken;
            body.subtitleNameToken = bodyInfo.subtitleNameToken;
            body.portraitIcon = bodyInfo.characterPortrait;
            body.bodyColor = bodyInfo.bodyColor;
            body.defaultCrosshairPrefab = bodyInfo.crosshair;
            // Forced to false so that a hidden crosshair inherited from the stock body does not
            // carry over.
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

            Content.AddCharacterBodyPrefab(newBodyPrefab);
            return newBodyPrefab;
        }

        // Replaces the stock model base with a new one holding the model, and points the body's
        // locator, direction, camera pivot and aim origin at it.
        private static void AddModelToBody(GameObject bodyPrefab, GameObject modelPrefab, BodyInfo bodyInfo)
        {
            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            // Destroying the stock ModelBase also destroys the stock model beneath it. If the
            // clone has no child named ModelBase, Find returns null and reading .gameObject
            // throws.
            UnityEngine.Object.DestroyImmediate(bodyPrefab.transform.Find("ModelBase").gameObject);

            Transform modelBase = new GameObject("ModelBase").transform;
            // Passing false to SetParent makes the localPosition assigned next relative to the
            // body root.
            modelBase.SetParent(bodyPrefab.transform, false);
            modelBase.localPosition = bodyInfo.modelBasePosition;
            modelBase.localRotation = Quaternion.identity;

            // Instantiated under the prefab, so the copy stays part of it and does not wake up on its own.
            GameObject model = UnityEngine.Object.Instantiate(modelPrefab, modelBase);
            // Instantiate appends "(Clone)" to the name, so the asset's name is restored here.
            model.name = modelPrefab.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // SetupCharacterModel later reads modelTransform from here to find the model.
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase;

            // CameraPivot and AimOrigin are children inherited from the stock body. If either is
            // missing, Find returns null and the next line throws.
            Transform cameraPivot = bodyPrefab.transform.Find("CameraPivot");
            cameraPivot.localPosition = bodyInfo.cameraPivotPosition;
            Transform aimOrigin = bodyPrefab.transform.Find("AimOrigin");
            aimOrigin.localPosition = bodyInfo.aimOriginPosition;
            bodyPrefab.GetComponent<CharacterBody>().aimOriginTransform = aimOrigin;
            bodyPrefab.GetComponent<CameraTargetParams>().cameraPivotTransform = cameraPivot;

            CharacterDirection direction = bodyPrefab.GetComponent<CharacterDirection>();
            // The direction component is re-pointed at the new base. Its animator is the first
            // Animator found anywhere under the model, and is null if the model has none.
            direction.targetTransform = modelBase;
            direction.modelAnimator = model.GetComponentInChildren<Animator>();
        }

        /// <summary>
        /// The CharacterModel of the body's model: bound to the body, with its renderer set made of
        /// the custom infos and the main hurt box.
        /// </summary>
        public static CharacterModel SetupCharacterModel(GameObject bodyPrefab, CustomRendererInfo[] customInfos)
        {
            // Throws if the ModelLocator has no modelTransform, which is why CreateBodyPrefab has
            // to run first.
            GameObject model = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = bodyPrefab.GetComponent<CharacterBody>();
            characterModel.autoPopulateLightInfos = true;

            // The model has to carry a ChildLocator that names every renderer child in
            // customInfos, as well as a MainHurtbox child.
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
            // The false argument tells PrefabAPI not to register this copy for networking.
            GameObject display = PrefabAPI.InstantiateClone(assetBundle.LoadAsset<GameObject>(displayPrefabName), displayPrefabName, false);
            CharacterModel characterModel = display.AddComponent<CharacterModel>();
            // Unlike the body model, the display gets no body reference and no hurt box. The same
            // customInfos have to name children in the display's own ChildLocator.
            SetupRendererInfos(characterModel, display.GetComponent<ChildLocator>(), customInfos);
            return display;
        }

        // The renderer set, from the named children.
        private static void SetupRendererInfos(CharacterModel characterModel, ChildLocator childLocator, CustomRendererInfo[] customInfos)
        {
            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            // Renderer infos follow the order of customInfos, and an empty array gives an empty
            // renderer set. A name the locator cannot find leaves FindChild with nothing to
            // return, and GetComponent then throws.
            foreach (CustomRendererInfo info in customInfos)
            {
                Renderer renderer = childLocator.FindChild(info.childName).GetComponent<Renderer>();
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
        }

        // One bullseye hurt box on the model's MainHurtbox child (a capsule around the model is made
        // when it has no collider), grouped in the model's HurtBoxGroup.
        private static void SetupHurtBoxGroup(GameObject bodyPrefab, GameObject model)
        {
            Transform hurtBoxTransform = model.GetComponent<ChildLocator>().FindChild("MainHurtbox");
            // The fallback capsule stands along Y (direction 1). It has height 1.8 and its center
            // sits 0.9 up, so it spans local y from 0 to 1.8 above the MainHurtbox child's origin,
            // 0.8 wide.
            if (hurtBoxTransform.GetComponent<Collider>() == null)
            {
                CapsuleCollider capsule = hurtBoxTransform.gameObject.AddComponent<CapsuleCollider>();
                capsule.center = new Vector3(0f, 0.9f, 0f);
                capsule.radius = 0.4f;
                capsule.height = 1.8f;
                capsule.direction = 1;
            }
            // The layer is set whether or not a collider came with the model, so a collider
            // supplied with the model also moves to the entityPrecise layer.
            hurtBoxTransform.gameObject.layer = LayerIndex.entityPrecise.intVal;

            HurtBoxGroup hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
            // An existing group and hurt box are reused, so running this again on the same model
            // does not stack components.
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

            // The group's array is replaced rather than extended, so any other hurt boxes the
            // model had drop out of the group. MainHurtbox ends up as index 0 and the only
            // bullseye.
            hurtBoxGroup.hurtBoxes = new HurtBox[] { mainHurtBox };
            hurtBoxGroup.mainHurtBox = mainHurtBox;
            hurtBoxGroup.bullseyeCount = 1;
        }

        /// <summary>
        /// A HitBoxGroup on the model made of its named children (looked up in its ChildLocator).
        /// </summary>
        public static void SetupHitBoxGroup(GameObject modelPrefab, string hitBoxGroupName, params string[] hitboxChildNames)
        {
            // Each listed child gets a HitBox, reusing one that is already there, and is moved to
            // the projectile layer. Every call adds a fresh HitBoxGroup component, so two calls
            // with the same group name give two groups.
            ChildLocator childLocator = modelPrefab.GetComponent<ChildLocator>();
            List<HitBox> hitBoxes = new List<HitBox>();
            foreach (string childName in hitboxChildNames)
            {
                Transform child = childLocator.FindChild(childName);
                HitBox hitBox = child.GetComponent<HitBox>();
                if (hitBox == null)
                {
                    hitBox = child.gameObject.AddComponent<HitBox>();
                }
                child.gameObject.layer = LayerIndex.projectile.intVal;
                hitBoxes.Add(hitBox);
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
            // GetComponents looks only at the root, so machines on child objects are left in
            // place.
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
            {
                UnityEngine.Object.DestroyImmediate(machine);
            }

            NetworkStateMachine networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine != null)
            {
                // Emptied rather than nulled, so no component keeps pointing at a destroyed
                // machine; Append still accepts null.
                networkStateMachine.stateMachines = new EntityStateMachine[0];
            }

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior != null)
            {
                // The death machine stays null until AddMainEntityStateMachine assigns one.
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
        /// The body's main machine: runs mainStateType, starts in initialStateType and takes the
        /// death and hurt states.
        /// </summary>
        public static void AddMainEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            // A machine with the same customName is reused, so a repeated call updates its states
            // instead of adding a second machine.
            EntityStateMachine machine = GetOrAddEntityStateMachine(bodyPrefab, machineName);
            machine.mainStateType = new SerializableEntityStateType(mainStateType);
            machine.initialStateType = new SerializableEntityStateType(initialStateType);

            AddToNetworkStateMachine(bodyPrefab, machine);

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior != null)
            {
                // The main machine becomes the death and hurt target. Calling this again with
                // another name moves both targets to the newer machine.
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
        public static void AddEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType, bool addToHurt, bool addToDeath)
        {
            EntityStateMachine machine = GetOrAddEntityStateMachine(bodyPrefab, machineName);
            // A null type falls back to Idle, so passing null for both types gives a machine that
            // only idles.
            machine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(Idle));
            machine.initialStateType = new SerializableEntityStateType(initialStateType ?? typeof(Idle));

            AddToNetworkStateMachine(bodyPrefab, machine);

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            // The flags can only add: false leaves a machine that was appended earlier in the idle
            // list.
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
            // Matching is on customName, and only the first match is used.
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

        /// <summary>
        /// A null list counts as empty. A machine already in the list returns the same array
        /// unchanged; otherwise a new array is built. For example, [A, B] plus B returns [A, B] as
        /// is, while [A] plus C returns a new [A, C].
        /// </summary>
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
