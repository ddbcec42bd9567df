using R2API;
using RoR2;
using RoR2.CharacterAI;
using ShivMod.Modules;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// The master that drives Shiv as a monster: the stock Commando monster master's AI, with skill
    /// drivers for Shiv's four standard skills in place of Commando's.
    /// </summary>
    public static class ShivAI
    {
        public static void Init(GameObject bodyPrefab, string masterName)
        {
            GameObject stockMaster = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster");
            GameObject master = PrefabAPI.InstantiateClone(stockMaster, masterName, true);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;

            foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>())
            {
                UnityEngine.Object.DestroyImmediate(driver);
            }

            // Drivers are tried in order; the first whose conditions hold is used.
            // Killing Blow: lunge at an enemy in reach.
            AddDriver(master, "Killing Blow", SkillSlot.Special, 0f, 15f, AISkillDriver.MovementType.ChaseMoveTarget, false);
            // Slice and Dice: dash into an enemy at mid range.
            AddDriver(master, "Slice and Dice", SkillSlot.Utility, 8f, 25f, AISkillDriver.MovementType.ChaseMoveTarget, false);
            // Serrated Knives: throw while circling.
            AddDriver(master, "Serrated Knives", SkillSlot.Secondary, 0f, 35f, AISkillDriver.MovementType.StrafeMovetarget, false);
            // Busted Flush: shotgun at close range.
            AddDriver(master, "Busted Flush", SkillSlot.Primary, 0f, 18f, AISkillDriver.MovementType.StrafeMovetarget, false);
            // Otherwise close in.
            AddDriver(master, "Chase", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget, true);

            Content.AddMasterPrefab(master);
        }

        private static AISkillDriver AddDriver(GameObject master, string customName, SkillSlot skillSlot, float minDistance, float maxDistance, AISkillDriver.MovementType movementType, bool shouldSprint)
        {
            bool usesSkill = skillSlot != SkillSlot.None;

            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = customName;
            driver.skillSlot = skillSlot;
            driver.requireSkillReady = usesSkill;
            driver.minDistance = minDistance;
            driver.maxDistance = maxDistance;
            driver.minUserHealthFraction = float.NegativeInfinity;
            driver.maxUserHealthFraction = float.PositiveInfinity;
            driver.minTargetHealthFraction = float.NegativeInfinity;
            driver.maxTargetHealthFraction = float.PositiveInfinity;
            driver.selectionRequiresTargetLoS = usesSkill;
            driver.activationRequiresTargetLoS = usesSkill;
            driver.activationRequiresAimConfirmation = usesSkill;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.movementType = movementType;
            driver.moveInputScale = 1f;
            driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            driver.shouldSprint = shouldSprint;
            driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            driver.maxTimesSelected = -1;
            driver.driverUpdateTimerOverride = -1f;
            return driver;
        }
    }
}
