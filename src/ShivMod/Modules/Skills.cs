/*
 * Skill slots are built in three stages that must run in order. ClearGenericSkills strips the
 * slots inherited from the cloned body. CreateGenericSkillWithSkillFamily adds a slot with an
 * empty SkillFamily and, for the four main slots, assigns it to the SkillLocator. The Add*Skills
 * methods then grow that family's variants one SkillDef at a time. CreateSkillDef copies a
 * SkillDefInfo field by field into a new SkillDef; SkillDefInfo's defaults and its constructor
 * decide the behaviour when the caller sets nothing. Families and SkillDefs are queued with
 * Content as they are created.
 */
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ShivMod.Modules
{
    /// <summary>
    /// Skill slots (GenericSkill + SkillFamily) on a body and the SkillDefs that fill them.
    /// </summary>
    public static class Skills
    {
        /// <summary>
        /// Removes every GenericSkill of the cloned body, so only the slots created afterwards remain.
        /// </summary>
        public static void ClearGenericSkills(GameObject targetPrefab)
        {
            // GetComponentsInChildren also reaches slots on child objects, although by Unity's
            // default it skips inactive children.
            foreach (GenericSkill skill in targetPrefab.GetComponentsInChildren<GenericSkill>())
            {
                UnityEngine.Object.DestroyImmediate(skill);
            }

            SkillLocator skillLocator = targetPrefab.GetComponent<SkillLocator>();
            if (skillLocator != null)
            {
                // Nulled so the locator does not keep pointing at the components destroyed above.
                skillLocator.primary = null;
                skillLocator.secondary = null;
                skillLocator.utility = null;
                skillLocator.special = null;
            }
        }

        /// <summary>
        /// A new slot with an empty family, assigned to the SkillLocator's matching slot.
        /// </summary>
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, SkillSlot skillSlot)
        {
            SkillLocator skillLocator = targetPrefab.GetComponent<SkillLocator>();
            // Only the four main slots are handled; any other value creates nothing and returns
            // null.
            switch (skillSlot)
            {
                case SkillSlot.Primary:
                    // The assignment expression both stores the new slot in the locator and
                    // returns it. On a prefab named "ShivBody" the family here is named
                    // "ShivBodyPrimaryFamily".
                    return skillLocator.primary = CreateGenericSkillWithSkillFamily(targetPrefab, "Primary");
                case SkillSlot.Secondary:
                    return skillLocator.secondary = CreateGenericSkillWithSkillFamily(targetPrefab, "Secondary");
                case SkillSlot.Utility:
                    return skillLocator.utility = CreateGenericSkillWithSkillFamily(targetPrefab, "Utility");
                case SkillSlot.Special:
                    return skillLocator.special = CreateGenericSkillWithSkillFamily(targetPrefab, "Special");
                default:
                    return null;
            }
        }

        /// <summary>
        /// A new slot named familyName with an empty family, not tied to a SkillLocator slot.
        /// </summary>
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, string familyName)
        {
            GenericSkill skill = targetPrefab.AddComponent<GenericSkill>();
            // The slot's skillName is the family name passed in, e.g. "Primary".
            skill.skillName = familyName;

            SkillFamily newFamily = ScriptableObject.CreateInstance<SkillFamily>();
            newFamily.name = targetPrefab.name + familyName + "Family";
            // Starts empty so AddSkillToFamily can grow it; a family that is never filled reaches
            // the game with no variants.
            newFamily.variants = new SkillFamily.Variant[0];

            // Set through the serialized field; the Add*Skills methods read it back through the
            // skillFamily property.
            skill._skillFamily = newFamily;

            Content.AddSkillFamily(newFamily);
            return skill;
        }

        public static void AddSkillToFamily(SkillFamily skillFamily, SkillDef skillDef)
        {
            // Array.Resize allocates an array one longer, copies the old entries and swaps it in
            // through the ref. The new skill lands last, so the first skill added stays at index
            // 0. There is no duplicate check.
            Array.Resize(ref skillFamily.variants, skillFamily.variants.Length + 1);
            skillFamily.variants[skillFamily.variants.Length - 1] = new SkillFamily.Variant
            {
                skillDef = skillDef
            };
        }

        public static void AddSkillsToFamily(SkillFamily skillFamily, params SkillDef[] skillDefs)
        {
            foreach (SkillDef skillDef in skillDefs)
            {
                AddSkillToFamily(skillFamily, skillDef);
            }
        }

        public static void AddPrimarySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            // Throws if the Primary slot was not created first, since primary would be null; the
            // three methods below have the same requirement for their slots.
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().primary.skillFamily, skillDefs);
        }

        public static void AddSecondarySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().secondary.skillFamily, skillDefs);
        }

        public static void AddUtilitySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().utility.skillFamily, skillDefs);
        }

        public static void AddSpecialSkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().special.skillFamily, skillDefs);
        }

        public static SkillDef CreateSkillDef(SkillDefInfo skillDefInfo)
        {
            return CreateSkillDef<SkillDef>(skillDefInfo);
        }

        /// <summary>
        /// A SkillDef (or subclass) filled from the info and registered with the content.
        /// </summary>
        public static T CreateSkillDef<T>(SkillDefInfo skillDefInfo) where T : SkillDef
        {
            // CreateInstance<T> lets a SkillDef subclass be built, but only the base fields are
            // filled here; the caller sets the subclass's own fields on the returned object.
            T skillDef = ScriptableObject.CreateInstance<T>();

            skillDef.skillName = skillDefInfo.skillName;
            // The object name is also set to the skill name.
            skillDef.name = skillDefInfo.skillName;
            skillDef.skillNameToken = skillDefInfo.skillNameToken;
            skillDef.skillDescriptionToken = skillDefInfo.skillDescriptionToken;
            // The info's array is assigned, not copied, so later changes to it show up in the
            // SkillDef as well.
            skillDef.keywordTokens = skillDefInfo.keywordTokens;
            skillDef.icon = skillDefInfo.skillIcon;

            skillDef.activationState = skillDefInfo.activationState;
            skillDef.activationStateMachineName = skillDefInfo.activationStateMachineName;
            skillDef.interruptPriority = skillDefInfo.interruptPriority;

            skillDef.baseRechargeInterval = skillDefInfo.baseRechargeInterval;
            skillDef.baseMaxStock = skillDefInfo.baseMaxStock;
            skillDef.rechargeStock = skillDefInfo.rechargeStock;
            skillDef.requiredStock = skillDefInfo.requiredStock;
            skillDef.stockToConsume = skillDefInfo.stockToConsume;

            skillDef.resetCooldownTimerOnUse = skillDefInfo.resetCooldownTimerOnUse;
            skillDef.fullRestockOnAssign = skillDefInfo.fullRestockOnAssign;
            skillDef.dontAllowPastMaxStocks = skillDefInfo.dontAllowPastMaxStocks;
            skillDef.beginSkillCooldownOnSkillEnd = skillDefInfo.beginSkillCooldownOnSkillEnd;
            skillDef.mustKeyPress = skillDefInfo.mustKeyPress;

            skillDef.isCombatSkill = skillDefInfo.isCombatSkill;
            skillDef.canceledFromSprinting = skillDefInfo.canceledFromSprinting;
            skillDef.cancelSprintingOnActivation = skillDefInfo.cancelSprintingOnActivation;
            skillDef.forceSprintDuringState = skillDefInfo.forceSprintDuringState;

            // Queued before it is returned; calling twice with the same info queues two defs.
            Content.AddSkillDef(skillDef);
            return skillDef;
        }
    }

    /// <summary>
    /// The settings of one SkillDef, field for field.
    /// </summary>
    public class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        /// <summary>
        /// An empty array rather than null, so a skill with no keywords still has a valid list.
        /// </summary>
        public string[] keywordTokens = new string[0];
        public Sprite skillIcon;

        public SerializableEntityStateType activationState;
        /// <summary>
        /// The name has to match the customName of a state machine on the body, such as one added
        /// through Prefabs.AddEntityStateMachine.
        /// </summary>
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public float baseRechargeInterval;
        /// <summary>
        /// By default a skill holds one charge, regains one per recharge, and each use requires and
        /// spends one.
        /// </summary>
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        public bool resetCooldownTimerOnUse = false;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks = false;
        public bool beginSkillCooldownOnSkillEnd = false;
        public bool mustKeyPress = false;

        public bool isCombatSkill = true;
        public bool canceledFromSprinting = false;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState = false;

        /// <summary>
        /// Leaves every field at the defaults above, for the caller to override one by one.
        /// </summary>
        public SkillDefInfo() { }

        /// <summary>
        /// A primary-style skill: no cooldown and no stock spent, usable as often as its state allows.
        /// An agile skill can be used while sprinting and carries the Agile keyword.
        /// </summary>
        public SkillDefInfo(string skillName,
                            string skillNameToken,
                            string skillDescriptionToken,
                            Sprite skillIcon,
                            SerializableEntityStateType activationState,
                            string activationStateMachineName = "Weapon",
                            bool agile = false)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;

            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            this.interruptPriority = InterruptPriority.Any;

            // With requiredStock and stockToConsume at 0, a use never spends a charge.
            // baseMaxStock stays 1, so the stock stays at 1 and the skill never waits on a
            // cooldown.
            this.baseRechargeInterval = 0f;
            this.requiredStock = 0;
            this.stockToConsume = 0;

            // A non-agile skill cancels sprinting. A non-agile skill keeps the empty keyword
            // array, while an agile one replaces it with the single Agile token.
            this.cancelSprintingOnActivation = !agile;
            if (agile)
            {
                this.keywordTokens = new string[] { "KEYWORD_AGILE" };
            }
        }
    }
}
