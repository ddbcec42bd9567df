/*
 * Hands the survivor's bodies, skills, buffs, effects and other definitions to the game through
 * the RoR2 content manager. Static lists collect the definitions, which are filled elsewhere.
 * Initialize subscribes to provider collection, and the manager then calls LoadStaticContentAsync,
 * GenerateContentPackAsync and FinalizeAsync. The lists are copied into the pack during the load
 * step, so they must be filled before it runs.
 */
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ShivMod.Modules
{
    internal class ContentPacks : IContentPackProvider
    {
        public string identifier
        {
            get
            {
                return ShivPlugin.MODUID;
            }
        }

        /// <summary>
        /// Filled once in LoadStaticContentAsync and copied into the manager's output afterward.
        /// </summary>
        internal ContentPack contentPack = new ContentPack();

        /// <summary>
        /// These static lists are shared by every instance; entries added after
        /// LoadStaticContentAsync has run are not in the pack.
        /// </summary>
        public static List<GameObject> bodyPrefabs = new List<GameObject>();
        public static List<GameObject> masterPrefabs = new List<GameObject>();
        public static List<GameObject> projectilePrefabs = new List<GameObject>();
        public static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        public static List<RoR2.Skills.SkillFamily> skillFamilies = new List<RoR2.Skills.SkillFamily>();
        public static List<RoR2.Skills.SkillDef> skillDefs = new List<RoR2.Skills.SkillDef>();
        public static List<Type> entityStates = new List<Type>();
        public static List<BuffDef> buffDefs = new List<BuffDef>();
        public static List<EffectDef> effectDefs = new List<EffectDef>();
        public static List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

        public void Initialize()
        {
            // Must run before the content manager collects providers, or this pack is never
            // registered.
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // The pack identifier is the plugin's MODUID.
            this.contentPack.identifier = this.identifier;
            this.contentPack.bodyPrefabs.Add(bodyPrefabs.ToArray());
            this.contentPack.masterPrefabs.Add(masterPrefabs.ToArray());
            this.contentPack.projectilePrefabs.Add(projectilePrefabs.ToArray());
            this.contentPack.survivorDefs.Add(survivorDefs.ToArray());
            this.contentPack.unlockableDefs.Add(unlockableDefs.ToArray());
            this.contentPack.skillDefs.Add(skillDefs.ToArray());
            this.contentPack.skillFamilies.Add(skillFamilies.ToArray());
            this.contentPack.entityStateTypes.Add(entityStates.ToArray());
            this.contentPack.buffDefs.Add(buffDefs.ToArray());
            this.contentPack.effectDefs.Add(effectDefs.ToArray());
            this.contentPack.networkSoundEventDefs.Add(networkSoundEventDefs.ToArray());
            // Each step finishes at once, reports full progress and ends without yielding a frame.
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies the prepared pack into the output object the content manager supplies.
            ContentPack.Copy(this.contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
