/*
 * Defines a playable survivor on SurvivorBase. The property overrides supply its body, model and
 * display asset names, its base stats and its token prefix, and InitializeCharacter runs the whole
 * setup in a fixed order. That order matters: unlocks come before the base build and model tweaks
 * after it, state machines and the extra skill locator come before the skills that name them, and
 * the armor hook comes last. Icons and the portrait load from the asset bundle with a stock
 * fallback. Two helpers close the file: one hashes a voice event name into a 32-bit ID, and one is
 * a per-object timestamp gate that keeps voice lines from overlapping.
 */
using System;
using RoR2;
using UnityEngine;
using ShivMod.Modules;
using ShivMod.Modules.Characters;
using ShivMod.Survivors.Shiv.SkillStates;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.TopBar;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets;
using RoR2.Skills;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Engi.EngiWeapon;
using LegacyResourcesAPI = RoR2.LegacyResourcesAPI;
using R2API;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// The generic argument is this class itself. The overrides below are what the base class reads
    /// when it builds the body, master and display prefabs.
    /// </summary>
    public class ShivSurvivor : SurvivorBase<ShivSurvivor>
    {
        /// <summary>
        /// Prefix for this survivor's language tokens. The BodyInfo and skill defs below write
        /// their tokens out as literals that start with it, so changing this constant alone leaves
        /// those literals on the old prefix.
        /// </summary>
        public const string SHIV_PREFIX = "SHIV_SHIV_";
        public override string assetBundleName => "shivassets";
        public override string bodyName => "DeadlockShivBody";
        public override string masterName => "DeadlockShivMonsterMaster";
        public override string modelPrefabName => "mdlShiv_Source2_TEST";
        public override string displayPrefabName => "ShivDisplay";
        public override string survivorTokenPrefix => SHIV_PREFIX;
        /// <summary>
        /// Expression-bodied, so every read builds a fresh BodyInfo and calls ShivPortrait again,
        /// which means assetBundle must be loaded before the first read. Stats: 110 max health, 1.5
        /// regen, no armor and a single jump.
        /// </summary>
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = "SHIV_SHIV_NAME",
            subtitleNameToken = "SHIV_SHIV_SUBTITLE",
            characterPortrait = ShivPortrait(),
            bodyColor = Color.white,
            sortPosition = 100f,
            crosshair = Modules.Asset.LoadCrosshair("Standard"),
            podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),
            maxHealth = 110f,
            healthRegen = 1.5f,
            armor = 0f,
            jumpCount = 1
        };
        //character unlock logic is handled in Shiv/Content/Unlocks
        public override CustomRendererInfo[] customRendererInfos => new CustomRendererInfo[] {
            new CustomRendererInfo { childName = "Model" }
        };
        /// <summary>
        /// Read from ShivUnlockables, whose Init runs just ahead of base.InitializeCharacter in
        /// InitializeCharacter.
        /// </summary>
        public override UnlockableDef characterUnlockableDef => ShivUnlockables.characterUnlockableDef;
        /// <summary>
        /// No item display rules are supplied for this model.
        /// </summary>
        public override ItemDisplaysBase itemDisplays => null;

        /// <summary>
        /// Source of every icon, texture and skin sprite loaded below; it is also handed to the
        /// asset Init calls in InitializeCharacter.
        /// </summary>
        public override AssetBundle assetBundle { get; protected set; }

        // Icons match their ability; a missing sprite falls back to the stock one so the UI never goes blank.
        Sprite ShivIcon(string name, string fallback)
        {
            // LoadAsset gives null for a name the bundle lacks, so the fallback name is tried
            // next; if that is missing too, the result is null.
            Sprite s = assetBundle.LoadAsset<Sprite>(name);
            return s != null ? s : assetBundle.LoadAsset<Sprite>(fallback);
        }

        // The character-select portrait. A missing bundle entry falls back to the stock
        // Henry icon so the select screen never loses the slot over an art slip.
        Texture ShivPortrait()
        {
            // Same fallback pattern as ShivIcon, but typed as Texture for the BodyInfo portrait;
            // if both names are missing, the result is null.
            Texture tex = assetBundle.LoadAsset<Texture>("texShivPortrait");
            return tex != null ? tex : assetBundle.LoadAsset<Texture>("texHenryIcon");
        }

        /// <summary>
        /// These references are set through the protected setters. The methods below dereference
        /// bodyPrefab and prefabCharacterModel directly with no null checks, so both must be set
        /// once base.InitializeCharacter returns.
        /// </summary>
        public override GameObject bodyPrefab { get; protected set; }
        public override CharacterBody prefabCharacterBody { get; protected set; }
        public override GameObject characterModelObject { get; protected set; }
        public override CharacterModel prefabCharacterModel { get; protected set; }
        public override GameObject displayPrefab { get; protected set; }

        /// <summary>
        /// Adds nothing of its own; all the work happens in the base call and in
        /// InitializeCharacter.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
        }

        // The lobby/select screen clones this prefab, so the voice scripts must live on it
        // to follow the Shiv into "Ready!" and the skin preview.
        protected override void InitializeDisplayPrefab()
        {
            base.InitializeDisplayPrefab();

            // The GetComponent check stops repeated runs from stacking a second ShivLobbyVoice on
            // the same prefab. A null displayPrefab just skips the step.
            if (displayPrefab != null && displayPrefab.GetComponent<ShivLobbyVoice>() == null)
            {
                displayPrefab.AddComponent<ShivLobbyVoice>();
            }
        }

        /// <summary>
        /// Order is load-bearing. ShivUnlockables.Init comes before the base build that reads
        /// characterUnlockableDef. The material, rename and glasses passes run after the base call,
        /// on the model and display prefab. The asset Inits all receive the same assetBundle.
        /// </summary>
        public override void InitializeCharacter()
        {
            // Debug logging is bound first, so the setup lines below can already print.
            ShivDebug.Init();
            ShivUnlockables.Init();
            base.InitializeCharacter();

            // Tunes both the in-game model and the display prefab and sums the returned counts for
            // the log. The display pass gets no CharacterModel, and a missing in-game model passes
            // null instead of throwing.
            int tuned = ShivMaterialTuning.Apply(prefabCharacterModel != null ? prefabCharacterModel.gameObject : null, prefabCharacterModel)
                      + ShivMaterialTuning.Apply(displayPrefab, null);
            ShivDebug.Log("[Shiv Materials] Tuned " + tuned + " Deadlock material entries.");

            // Same two-target pattern: the counts from the model and the display prefab are added,
            // so the log reports the total across both.
            int leftoverRenames = ShivTemplateLeftovers.Rename(prefabCharacterModel != null ? prefabCharacterModel.gameObject : null)
                                + ShivTemplateLeftovers.Rename(displayPrefab);
            Log.Info("[Shiv] Renamed " + leftoverRenames + " Henry template leftover mesh(es).");

            int glassesHidden = ShivModelLook.HideGlasses(prefabCharacterModel != null ? prefabCharacterModel.gameObject : null)
                              + ShivModelLook.HideGlasses(displayPrefab);
            // Only the body prefab is passed here, so the display prefab is not scaled by this
            // call.
            ShivModelLook.ScaleInGame(bodyPrefab);
            Log.Info("[Shiv] Hid " + glassesHidden + " glasses mesh(es); in-game model scale " + ShivModelLook.InGameScale + ".");

            ShivHudSettings.Init();
            ShivStates.Init();
            ShivTokens.Init();
            ShivAssets.Init(assetBundle);
            ShivEchoingSlashAssets.Init(assetBundle);
            ShivSliceAndDiceAssets.Init(assetBundle);
            ShivGunFxAssets.Init();
            ShivBloodlettingAssets.Init(assetBundle);
            ShivKnifeVoice.Init();
            ShivDashVoice.Init();
            ShivGlobalSound.Init();
            ShivNetwork.Init();
            ShivDashJumpSfx.Init();
            ShivBossKillTracker.Init();
            ShivTopBarHud.Init();
            ShivKillingBlowVoice.Init();
            ShivStreakVoice.Init();
            ShivBustedFlushAudio.Init();
            ShivBloodlettingAudio.Init();
            ShivKnifeSfx.Init();
            ShivDashSfx.Init();
            ShivKillingBlowSfx.Init();
            ShivRageSfx.Init();
            ShivLowHealthSfx.Init();
            ShivKillingBlowHeartbeat.Init();
            ShivMeleeSfx.Init();
            ShivReloadSfx.Init();
            ShivSelectVoice.Init();
            ShivKillingBlowAssets.Init(assetBundle);
            ShivProjectiles.Init(assetBundle);
            ShivBuffs.Init(assetBundle);
            // State machines are built before skills because every skill def names one of them.
            // The extra skill locator must exist before AddExtraSkills looks it up; otherwise that
            // method logs an error and adds no extra slots.
            InitializeEntityStateMachines();
            InitializeExtraSkillLocator();
            InitializeSkills();
            InitializeSkins();
            InitializeCharacterMaster();
            AdditionalBodySetup();

            // Each subscription adds its own +300 armor, so InitializeCharacter must run only once
            // or buffed bodies get the bonus more than once.
            AddHooks();
        }

        void InitializeExtraSkillLocator()
        {
            // Guarded so only one locator ends up on the prefab, even if it already carries one.
            if (bodyPrefab.GetComponent<ExtraSkillSlots.ExtraSkillLocator>() == null)
            {
                bodyPrefab.AddComponent<ExtraSkillSlots.ExtraSkillLocator>();
            }
        }

        /// <summary>
        /// These AddComponent calls have no existence check, so this must run once per prefab.
        /// Components with a static Init or InitConfig get that call before their AddComponent, as
        /// with ShivRageController, ShivKillingBlowAim, ShivDeadlockMovement, ShivWeaponClip and
        /// ShivBloodlettingController.
        /// </summary>
        void AdditionalBodySetup()
        {
            AddHitboxes();
            bodyPrefab.AddComponent<ShivWeaponComponent>();
            bodyPrefab.AddComponent<ShivCameraController>();
            bodyPrefab.AddComponent<ShivExecuteIndicator>();
            ShivRageController.Init();
            bodyPrefab.AddComponent<ShivRageController>();
            bodyPrefab.AddComponent<ShivFullRageVisual>();
            bodyPrefab.AddComponent<ShivRelicPin>();
            bodyPrefab.AddComponent<ShivModelVisibility>();
            bodyPrefab.AddComponent<ShivSliceAndDiceAnim>();
            ShivKillingBlowAim.Init();
            BustedFlushAltFire.InitConfig();
            ShivMeleeTimeline.InitConfig();
            ShivMeleeFx.InitConfig();
            ShivGunFx.InitConfig();
            ShivSliceAndDiceDashRuntime.InitConfig();
            ShivKnifeFx.InitConfig();
            ShivSliceAndDiceGhostRuntime.InitConfig();
            ShivSliceAndDiceTrailGhost.InitConfig();
            ShivPerf.Init();
            ShivHiddenKing.Init();
            ShivRageFx.InitConfig();
            ShivInGameOptions.Init();
            bodyPrefab.AddComponent<ShivKillingBlowAim>();
            bodyPrefab.AddComponent<ShivKillingBlowRecastHud>();
            ShivDeadlockMovement.Init();
            bodyPrefab.AddComponent<ShivDeadlockMovement>();
            ShivWeaponClip.InitConfig();
            bodyPrefab.AddComponent<ShivWeaponClip>();
            bodyPrefab.AddComponent<ShivCrouchAnimator>();
            // Build the ragdoll on the model the body's ModelLocator points at.
            var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            // Short-circuit order matters: Setup is only tried when the locator and its
            // modelTransform both exist, and the log line fires only when Setup returns true.
            if (modelLocator != null
                && modelLocator.modelTransform != null
                && ShivRagdoll.Setup(modelLocator.modelTransform.gameObject))
            {
                ShivDebug.Log("[Shiv Ragdoll] Ragdoll built on the model.");
            }
            ShivRageHealthBar.Init();
            ShivBloodlettingController.Init();
            bodyPrefab.AddComponent<ShivBloodlettingController>();
            ShivBloodlettingHealthBar.Init();
        }

        public void AddHitboxes()
        {
            // Registers the model's SwordHitbox child as one hitbox group named SwordGroup on
            // characterModelObject.
            Modules.Prefabs.SetupHitBoxGroup(characterModelObject, "SwordGroup", new string[] { "SwordHitbox" });
        }

        public override void InitializeEntityStateMachines()
        {
            //clear existing state machines from your cloned body (probably commando)
            Modules.Prefabs.ClearEntityStateMachines(bodyPrefab);

            //the main "Body" state machine has some special properties
            Modules.Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));
            // These names must match the activationStateMachineName strings below. Weapon runs
            // Busted Flush and Melee, Weapon2 runs Serrated Knives and the alt fire, Extra2 runs
            // Bloodletting alone, and Body runs Slice and Dice and Killing Blow.
            Modules.Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon", null, null, true, true);
            Modules.Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2", null, null, true, true);
            Modules.Prefabs.AddEntityStateMachine(bodyPrefab, "Extra2", null, null, true, true);
        }
        public override void InitializeSkills()
        {
            // Clearing first removes any generic skills already on the prefab, leaving only the
            // families created below. Those are added primary through special in slot order, with
            // the extra families last.
            Modules.Skills.ClearGenericSkills(bodyPrefab);

            AddPassiveSkill();
            AddPrimarySkills();
            AddSecondarySkills();
            AddUtilitySkills();
            AddSpecialSkills();

            AddExtraSkills();
        }

        void AddPassiveSkill()
        {
            var locator = bodyPrefab.GetComponent<SkillLocator>();

            // Without a SkillLocator, the passive is skipped silently rather than throwing.
            if (locator == null)
            {
                return;
            }

            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "SHIV_SHIV_PASSIVE_NAME",
                skillDescriptionToken = "SHIV_SHIV_PASSIVE_DESCRIPTION",
                // Re-skinned as the Rage meter for Shiv (uses the rage icon asset; replaces the stock passive art).
                icon = ShivIcon("texShivRageIcon", "texPassiveIcon")
            };
        }

        void AddPrimarySkills()
        {
            // Each Add...Skills method first creates the slot's GenericSkill and family, then
            // fills it with a def.
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);

            // Built as a ShivClipSkillDef rather than a plain SkillDef, so clip fields such as
            // ammoCost exist on it; it runs BustedFlush on the Weapon machine.
            var deadlockFlush = Modules.Skills.CreateSkillDef<ShivClipSkillDef>(new SkillDefInfo(
                "ShivBustedFlush",
                "SHIV_SHIV_PRIMARY_BUSTED_FLUSH_NAME",
                "SHIV_SHIV_PRIMARY_BUSTED_FLUSH_DESCRIPTION",
                ShivIcon("texShivBustedFlushIcon", "texPrimaryIcon"),
                new SerializableEntityStateType(typeof(BustedFlush)),
                "Weapon",
                true));
            // Single-swing melee is the stable behavior.
            deadlockFlush.stepCount = 1;
            // One step and no grace window, so there is never a later step to advance to.
            deadlockFlush.stepGraceDuration = 0.0f;

            Modules.Skills.AddPrimarySkills(bodyPrefab, deadlockFlush);
        }

        void AddSecondarySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);
            SkillDef secondarySkillDef;

            SkillDefInfo serratedKnivesInfo = new SkillDefInfo();
            serratedKnivesInfo.skillName = "ShivSerratedKnives";
            serratedKnivesInfo.skillNameToken = "SHIV_SHIV_SECONDARY_SERRATED_KNIVES_NAME";
            serratedKnivesInfo.skillDescriptionToken = "SHIV_SHIV_SECONDARY_SERRATED_KNIVES_DESCRIPTION";
            serratedKnivesInfo.keywordTokens = new string[] { "KEYWORD_AGILE" };
            serratedKnivesInfo.skillIcon = ShivIcon("texShivSerratedKnivesIcon", "texSecondaryIcon");
            serratedKnivesInfo.activationState = new SerializableEntityStateType(typeof(SerratedKnives));
            // Weapon2, not Weapon: Serrated Knives held the Weapon machine (isBusy) for the whole
            // channel, so every primary press during it stole that machine's state back to
            // BustedFlush and cancelled the knives. Primary stays on Weapon.
            serratedKnivesInfo.activationStateMachineName = "Weapon2";
            serratedKnivesInfo.interruptPriority = InterruptPriority.Skill;
            serratedKnivesInfo.baseRechargeInterval = 2f; //recharge for 1 charge
            // Two charges that refill one per 2 s. Fire both at t=0 and the first returns at 2 s,
            // the second at 4 s. With resetCooldownTimerOnUse false, firing while a charge remains
            // does not restart a recharge already running.
            serratedKnivesInfo.baseMaxStock = 2;
            serratedKnivesInfo.rechargeStock = 1;
            serratedKnivesInfo.requiredStock = 1;
            serratedKnivesInfo.stockToConsume = 1;
            serratedKnivesInfo.resetCooldownTimerOnUse = false;
            // fullRestockOnAssign fills both charges as soon as the skill is assigned.
            serratedKnivesInfo.fullRestockOnAssign = true;
            serratedKnivesInfo.dontAllowPastMaxStocks = false;
            // With mustKeyPress false, a held key keeps firing whenever a charge is available and
            // the Weapon2 machine is free.
            serratedKnivesInfo.mustKeyPress = false;
            serratedKnivesInfo.beginSkillCooldownOnSkillEnd = false;
            serratedKnivesInfo.isCombatSkill = true;
            serratedKnivesInfo.canceledFromSprinting = false;
            serratedKnivesInfo.cancelSprintingOnActivation = false;
            serratedKnivesInfo.forceSprintDuringState = false;

            secondarySkillDef = Modules.Skills.CreateSkillDef(serratedKnivesInfo);

            Modules.Skills.AddSecondarySkills(bodyPrefab, secondarySkillDef);
        }

        void AddUtilitySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);

            // Runs on the Body machine, so while it is active it stands in for
            // GenericCharacterMain. It has one charge, a 4 s recharge, and isCombatSkill false.
            SkillDef sliceAndDiceDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ShivSliceAndDice",
                skillNameToken = "SHIV_SHIV_UTILITY_SLICE_AND_DICE_NAME",
                skillDescriptionToken = "SHIV_SHIV_UTILITY_SLICE_AND_DICE_DESCRIPTION",
                skillIcon = ShivIcon("texShivSliceAndDiceIcon", "texUtilityIcon"),
                activationState = new SerializableEntityStateType(typeof(SliceAndDice)),
                activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseRechargeInterval = 4f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });

            Modules.Skills.AddUtilitySkills(bodyPrefab, sliceAndDiceDef);
        }

        void AddSpecialSkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);

            // Shares the Body machine and PrioritySkill level with Slice and Dice, so only one of
            // the two runs at a time. With mustKeyPress true, a held key fires it once, not again
            // after each 10 s recharge.
            SkillDef killingBlowDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ShivKillingBlow",
                skillNameToken = "SHIV_SHIV_SPECIAL_KILLING_BLOW_NAME",
                skillDescriptionToken = "SHIV_SHIV_SPECIAL_KILLING_BLOW_DESCRIPTION",
                skillIcon = ShivIcon("texShivKillingBlowIcon", "texSpecialIcon"),
                activationState = new SerializableEntityStateType(typeof(KillingBlow)),
                activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseRechargeInterval = 10f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });

            Modules.Skills.AddSpecialSkills(bodyPrefab, killingBlowDef);
        }

        void AddExtraSkills()
        {
            var extraSkillLocator = bodyPrefab.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();

            // The return comes before the first family is made, so without the locator no extra
            // families are created at all; InitializeExtraSkillLocator normally prevents this
            // case.
            if (extraSkillLocator == null)
            {
                Debug.LogError("[Shiv] ExtraSkillLocator was not found.");
                return;
            }

            // Extra slot one: Busted Flush alternate fire.
            var firstFamily = Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "ExtraFirst");
            // Clip-aware def on Weapon2, the same machine as Serrated Knives and at the same Skill
            // priority, so the alt fire and the knives take turns on that machine.
            var bustedFlushAltFire = Modules.Skills.CreateSkillDef<ShivClipSkillDef>(new SkillDefInfo
            {
                skillName = "ShivBustedFlushAltFire",
                skillNameToken = "SHIV_SHIV_EXTRA_BUSTED_FLUSH_ALT_NAME",
                skillDescriptionToken = "SHIV_SHIV_EXTRA_BUSTED_FLUSH_ALT_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE" },
                skillIcon = ShivIcon("texShivBustedFlushAltIcon", "texPrimaryIcon"),
                activationState = new SerializableEntityStateType(typeof(BustedFlushAltFire)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = 1.26f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });
            // The alt fire is ready only with its full cost (ShivWeaponClip.altFireCost rounds) in
            // the clip, on top of its 1.26 s cooldown.
            bustedFlushAltFire.ammoCost = ShivWeaponClip.altFireCost;
            bustedFlushAltFire.stepCount = 1;
            // The family gets its single def and is then wired into the locator's first extra
            // slot; the two later slots follow the same steps.
            Modules.Skills.AddSkillsToFamily(firstFamily.skillFamily, bustedFlushAltFire);
            extraSkillLocator.extraFirst = firstFamily;

            // Extra slot two: Bloodletting.
            var secondFamily = Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "ExtraSecond");
            // Runs alone on Extra2, so it never waits on the weapon machines.
            // InterruptPriority.Any is the lowest level. It has a 25 s recharge and needs a fresh
            // press per use.
            var bloodlettingSkill = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ShivBloodletting",
                skillNameToken = "SHIV_SHIV_EXTRA_BLOODLETTING_NAME",
                skillDescriptionToken = "SHIV_SHIV_EXTRA_BLOODLETTING_DESCRIPTION",
                skillIcon = ShivIcon("texShivBloodlettingIcon", "texUtilityIcon"),
                activationState = new SerializableEntityStateType(typeof(Bloodletting)),
                activationStateMachineName = "Extra2",
                interruptPriority = InterruptPriority.Any,
                baseRechargeInterval = 25f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });
            Modules.Skills.AddSkillsToFamily(secondFamily.skillFamily, bloodlettingSkill);
            extraSkillLocator.extraSecond = secondFamily;

            // Extra slot three: Melee.
            var thirdFamily = Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "ExtraThird");
            // Shares the Weapon machine with Busted Flush, but at PrioritySkill. With a zero
            // recharge interval, the only limits are the key press and how long ShivMeleeEntry
            // holds the machine.
            var meleeSkill = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ShivMelee",
                skillNameToken = "SHIV_SHIV_EXTRA_MELEE_NAME",
                skillDescriptionToken = "SHIV_SHIV_EXTRA_MELEE_DESCRIPTION",
                skillIcon = ShivIcon("texShivMeleeIcon", "texPrimaryIcon"),
                activationState = new SerializableEntityStateType(typeof(ShivMeleeEntry)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseRechargeInterval = 0f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });
            Modules.Skills.AddSkillsToFamily(thirdFamily.skillFamily, meleeSkill);
            extraSkillLocator.extraThird = thirdFamily;
        }

        public override void InitializeSkins()
        {
            // The controller goes on the model object, the same object passed to every
            // CreateSkinDef call below.
            var skinController = prefabCharacterModel.gameObject.AddComponent<ModelSkinController>();
            var childLocator = prefabCharacterModel.GetComponent<ChildLocator>();

            // Attach-point proxies the Slice-and-Dice teleport FX follow.
            ShivTeleportFx.AddProxy(prefabCharacterModel);

            // Captured before the mastery merge and refreshed after it, so when mastery parts
            // exist both skins receive the merged array.
            var rendererInfos = prefabCharacterModel.baseRendererInfos;

            // Mastery form: when the mastery parts are found, their renderers are appended
            // to the model's base renderer set.
            GameObject[] masteryParts, regularPartsOff;
            CharacterModel.RendererInfo[] masteryRenderers;
            // Build reports whether mastery parts were found and returns the mastery parts, their
            // renderers and the regular parts to toggle through its out arrays.
            bool combined = ShivMasterySkin.Build(prefabCharacterModel, out masteryParts,
                                                  out masteryRenderers, out regularPartsOff);
            if (combined)
            {
                // Example: 3 base renderers plus 2 mastery renderers give 5 entries. Both skins
                // share that set, and the object activations decide which meshes show.
                var all = new System.Collections.Generic.List<CharacterModel.RendererInfo>(rendererInfos);
                all.AddRange(masteryRenderers);
                prefabCharacterModel.baseRendererInfos = all.ToArray();
                rendererInfos = prefabCharacterModel.baseRendererInfos;
            }

            var skins = new System.Collections.Generic.List<SkinDef>();

            // Created before its activations are known; they are set on this same object below
            // when mastery parts exist, and otherwise it keeps none.
            var defaultSkin = Modules.Skins.CreateSkinDef("DEFAULT_SKIN",
                assetBundle.LoadAsset<Sprite>("texMainSkin"),
                rendererInfos,
                prefabCharacterModel.gameObject);

            skins.Add(defaultSkin);

            if (combined)
            {
                // The default skin activates the regular parts and hides the mastery parts;
                // the gilded skin inverts all of it.
                var defaultActivations = new System.Collections.Generic.List<SkinDef.GameObjectActivation>();
                var gildedActivations = new System.Collections.Generic.List<SkinDef.GameObjectActivation>();
                foreach (GameObject regularPart in regularPartsOff)
                {
                    defaultActivations.Add(new SkinDef.GameObjectActivation { gameObject = regularPart, shouldActivate = true });
                    gildedActivations.Add(new SkinDef.GameObjectActivation { gameObject = regularPart, shouldActivate = false });
                }
                foreach (GameObject masteryPart in masteryParts)
                {
                    defaultActivations.Add(new SkinDef.GameObjectActivation { gameObject = masteryPart, shouldActivate = false });
                    gildedActivations.Add(new SkinDef.GameObjectActivation { gameObject = masteryPart, shouldActivate = true });
                }
                defaultSkin.gameObjectActivations = defaultActivations.ToArray();
                // Mastery skin: same renderer set, gated by the mastery unlockable unless always unlocked.
                Sprite gilded = ShivHudSprites.Load("shiv_skin_gilded.png");
                var masterySkin = Modules.Skins.CreateSkinDef("SHIV_SHIV_MASTERY_SKIN_NAME",
                    gilded != null ? gilded : assetBundle.LoadAsset<Sprite>("texMainSkin"),
                    rendererInfos,
                    prefabCharacterModel.gameObject,
                    ShivMasterySkin.AlwaysUnlocked ? null : ShivUnlockables.masterySkinUnlockableDef);
                masterySkin.gameObjectActivations = gildedActivations.ToArray();
                // skinDefParams are built only after gameObjectActivations are set on both skins,
                // and only on this mastery path, so the default skin gets none when no mastery
                // parts were found.
                defaultSkin.skinDefParams = RoR2.SkinDefParams.FromSkinDef(defaultSkin);
                masterySkin.skinDefParams = RoR2.SkinDefParams.FromSkinDef(masterySkin);
                // Read before Add, so it equals the new skin's position: with only the default
                // skin in the list, Count is 1 and the gilded skin lands at index 1.
                gildedSkinIndex = skins.Count;
                skins.Add(masterySkin);

                // The select screen loads its own CharacterModel instance from the display
                // prefab, so the display clone must carry the same renderer set; otherwise
                // an unlocked gilded Shiv shows a default preview.
                var displayModel = displayPrefab != null
                                 ? displayPrefab.GetComponentInChildren<CharacterModel>(true)
                                 : null;
                // Only the renderer list is copied to the display model. The discards drop its
                // part arrays, so no object activations are set on the display prefab here. If no
                // CharacterModel is found, even an inactive one, the step is skipped.
                if (displayModel != null
                    && ShivMasterySkin.Build(displayModel, out _, out var displayMasteryRenderers, out _))
                {
                    var displayRenderers = new System.Collections.Generic.List<CharacterModel.RendererInfo>(displayModel.baseRendererInfos);
                    displayRenderers.AddRange(displayMasteryRenderers);
                    displayModel.baseRendererInfos = displayRenderers.ToArray();
                }
            }

            // Array order defines skin indices: the default skin is at 0, and the gilded skin is
            // at gildedSkinIndex when it exists.
            skinController.skins = skins.ToArray();
        }

        public override void InitializeCharacterMaster()
        {
            // Master setup is handed to ShivAI, using the same masterName the overrides above
            // expose.
            ShivAI.Init(bodyPrefab, masterName);
        }

        void AddHooks()
        {
            R2API.RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
        }

        /// <summary>
        /// R2API raises this for every body's stat recalculation, so the buff check limits the
        /// bonus to bodies carrying armorBuff.
        /// </summary>
        private void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, R2API.RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (sender.HasBuff(ShivBuffs.armorBuff))
            {
                // A flat +300 armor. Under RoR2's 100/(100+armor) damage curve, a body at 0 base
                // armor takes 100/400, or 25%, of incoming damage while buffed.
                args.armorAdd += 300;
            }
        }

        // Index of the mastery (gilded) skin, appended only when its mastery meshes were found.
        public static int gildedSkinIndex = -1;
    }

    /// <summary>
    /// Stable numeric identity for one named voice event.
    /// The value is the FNV-1 32-bit hash Audiokinetic uses to derive event IDs from their
    /// lower-cased names, handed straight to the sound engine.
    /// </summary>
    internal static class ShivVoiceEventId
    {
        /// <summary>Hash the event name with Audiokinetic's 32-bit FNV-1 event-ID scheme.</summary>
        internal static uint FromName(string name)
        {
            // Null or empty names throw before any hashing takes place.
            if (string.IsNullOrEmpty(name)) throw new System.ArgumentException("A voice event needs a name.", nameof(name));

            // unchecked makes the multiplications wrap modulo 2^32, which the hash relies on; in a
            // checked context they would overflow and throw.
            unchecked
            {
                // The standard 32-bit FNV offset basis and prime.
                const uint offsetBasis = 2166136261u;
                const uint fnvPrime = 16777619u;
                uint hash = offsetBasis;
                // The name is lower-cased with the invariant culture first, so names that differ
                // only in case give the same ID. UTF-8 bytes match ASCII for plain names.
                foreach (byte ascii in System.Text.Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
                {
                    // Multiplication binds tighter than XOR, so each round multiplies first and
                    // XORs the byte after, which is the FNV-1 order; swapping the two steps would
                    // give FNV-1a and different IDs.
                    hash = hash * fnvPrime ^ ascii;
                }
                return hash;
            }
        }
    }

    /// <summary>
    /// Centralized anti-overlap gate for Shiv voice. One small component per actor.
    /// The gate is a timestamp: TryReserve succeeds only once Time.time has reached the
    /// reserved end, then reserves the given duration.
    /// </summary>
    public sealed class ShivVoiceGate : MonoBehaviour
    {
        /// <summary>
        /// Game time (Time.time) at which the channel frees up. It starts at 0, so an actor's first
        /// request always succeeds.
        /// </summary>
        private float nextAvailable;

        /// <summary>
        /// Reserve [nextAvailable] for [duration] if the channel is free; false when
        /// another line owns it.
        /// </summary>
        public static bool TryReserve(GameObject actor, float duration)
        {
            // The gate is created lazily on the first request for an actor; the actor itself must
            // not be null.
            var gate = actor.GetComponent<ShivVoiceGate>();
            if (gate == null) gate = actor.AddComponent<ShivVoiceGate>();
            // Strict less-than: reserving 2 s at t=10 sets the end to 12, so a request at t=11
            // fails and one at exactly t=12 succeeds. A failed request leaves the existing
            // reservation untouched.
            if (Time.time < gate.nextAvailable) return false;
            // A zero duration sets the end to the current time, so another request in the same
            // frame, with the same Time.time, still succeeds.
            gate.nextAvailable = Time.time + duration;
            return true;
        }

        private void OnDisable()
        {
            // Resetting on disable lets a re-enabled actor speak at once instead of waiting out an
            // old reservation. TryReserve never checks enabled, so it keeps using this field while
            // the component is disabled.
            nextAvailable = 0f;
        }
    }
}
