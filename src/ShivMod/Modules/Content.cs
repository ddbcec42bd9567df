/*
 * Each Add method appends its argument to the matching list on ContentPacks. Each Create method
 * builds a game definition with ScriptableObject.CreateInstance (or the EffectDef constructor),
 * fills it from the arguments and sends it through the matching Add method before returning it, so
 * the caller receives a definition that is already queued. Only entity-state types are checked for
 * duplicates; every other list accepts repeats, so calling a Create method twice queues two
 * definitions.
 */
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ShivMod.Modules
{
    /// <summary>
    /// Creates the mod's content objects and queues them in the lists ContentPacks hands to the game.
    /// </summary>
    public static class Content
    {
        public static void AddCharacterBodyPrefab(GameObject bodyPrefab)
        {
            ContentPacks.bodyPrefabs.Add(bodyPrefab);
        }

        public static void AddMasterPrefab(GameObject masterPrefab)
        {
            ContentPacks.masterPrefabs.Add(masterPrefab);
        }

        public static void AddSurvivorDef(SurvivorDef survivorDef)
        {
            ContentPacks.survivorDefs.Add(survivorDef);
        }

        /// <summary>
        /// The name and all four text tokens come from the arguments: a body named "ShivBody" with
        /// prefix "SHIV_" gives cachedName "Shiv" and the tokens "SHIV_NAME", "SHIV_DESCRIPTION",
        /// "SHIV_OUTRO_FLAVOR" and "SHIV_OUTRO_FAILURE", so the language file must define all four
        /// under that prefix.
        /// </summary>
        public static SurvivorDef CreateSurvivor(GameObject bodyPrefab, GameObject displayPrefab, Color charColor, string tokenPrefix, UnlockableDef unlockableDef, float sortPosition)
        {
            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = charColor;
            // Replace removes every "Body" in the name, not only a trailing one, so
            // "BodyguardBody" would become "guard".
            survivorDef.cachedName = bodyPrefab.name.Replace("Body", "");
            survivorDef.displayNameToken = tokenPrefix + "NAME";
            survivorDef.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = sortPosition;
            survivorDef.unlockableDef = unlockableDef;

            AddSurvivorDef(survivorDef);
            return survivorDef;
        }

        public static void AddUnlockableDef(UnlockableDef unlockableDef)
        {
            ContentPacks.unlockableDefs.Add(unlockableDef);
        }

        // The spelling is the one the callers use.
        public static UnlockableDef CreateAndAddUnlockableDef(string identifier, string nameToken, Sprite achievementIcon)
        {
            // The identifier becomes cachedName; passing the same identifier twice queues two
            // separate defs that share one name.
            UnlockableDef unlockableDef = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockableDef.cachedName = identifier;
            unlockableDef.nameToken = nameToken;
            unlockableDef.achievementIcon = achievementIcon;

            AddUnlockableDef(unlockableDef);
            return unlockableDef;
        }

        public static void AddSkillDef(SkillDef skillDef)
        {
            ContentPacks.skillDefs.Add(skillDef);
        }

        public static void AddSkillFamily(SkillFamily skillFamily)
        {
            ContentPacks.skillFamilies.Add(skillFamily);
        }

        public static void AddEntityState(Type entityState)
        {
            // A state type listed twice would be registered twice by the catalog.
            if (!ContentPacks.entityStates.Contains(entityState))
            {
                ContentPacks.entityStates.Add(entityState);
            }
        }

        public static void AddBuffDef(BuffDef buffDef)
        {
            ContentPacks.buffDefs.Add(buffDef);
        }

        public static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            // Set explicitly so the buff is not tied to any elite.
            buffDef.eliteDef = null;
            buffDef.iconSprite = buffIcon;

            AddBuffDef(buffDef);
            return buffDef;
        }

        public static void AddEffectDef(EffectDef effectDef)
        {
            ContentPacks.effectDefs.Add(effectDef);
        }

        public static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // EffectDef is constructed with new around the given prefab rather than through
            // CreateInstance.
            EffectDef effectDef = new EffectDef(effectPrefab);

            AddEffectDef(effectDef);
            return effectDef;
        }

        public static void AddNetworkSoundEventDef(NetworkSoundEventDef networkSoundEventDef)
        {
            ContentPacks.networkSoundEventDefs.Add(networkSoundEventDef);
        }
    }
}
