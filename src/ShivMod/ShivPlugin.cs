/*
 * Acts as the BepInEx entry point. The attributes declare the required R2API modules and
 * ExtraSkillSlots, plus Risk of Options as an optional dependency. They also require every
 * networked player to run the same mod version. Awake stores the singleton, sets up logging and
 * language, builds the survivor and then registers the content pack provider.
 */
using BepInEx;
using R2API.Utils;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

using ShivMod.Survivors.Shiv;

namespace ShivMod
{
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.sound")]
    [BepInDependency("com.bepis.r2api.networking")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.KingEnderBrine.ExtraSkillSlots")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
	public class ShivPlugin : BaseUnityPlugin
	{
        public const string MODUID = "com.shiv.character";
        public const string MODNAME = "Shiv";
        public const string MODVERSION = "0.1.13";
        public const string DEVELOPER_PREFIX = "SHIV";

        /// <summary>
        /// Assigned in Awake and null before it runs.
        /// </summary>
        public static ShivPlugin instance;

        private void Awake()
        {
            instance = this;

            Log.Init(Logger);

            Modules.Language.Init();

            new ShivSurvivor().Initialize();
            // Only subscribes to provider collection, so the lists are read later, when the
            // content manager loads content.
            new Modules.ContentPacks().Initialize();
        }
    }
}
