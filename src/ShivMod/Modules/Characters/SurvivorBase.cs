/*
 * Adds a second setup stage on top of the character base: once the base initialization has run, it
 * builds the character-select display from the asset bundle and then passes the body prefab, that
 * display, the body colour and the sort position to Content.CreateSurvivor.
 */
using RoR2;
using UnityEngine;

namespace ShivMod.Modules.Characters
{
    /// <summary>
    /// A playable character: on top of the body, a character-select display and a survivor def
    /// registered with the content.
    /// </summary>
    public abstract class SurvivorBase<T> : CharacterBase<T> where T : SurvivorBase<T>
    {
        public abstract string displayPrefabName { get; }

        public abstract string survivorTokenPrefix { get; }

        public abstract UnlockableDef characterUnlockableDef { get; }

        public abstract GameObject displayPrefab { get; protected set; }

        public override void InitializeCharacter()
        {
            base.InitializeCharacter();

            // The display must be built first because InitializeSurvivor passes displayPrefab to
            // the survivor def; swapping these two calls would hand the def whatever displayPrefab
            // held before.
            InitializeDisplayPrefab();
            InitializeSurvivor();
        }

        protected virtual void InitializeDisplayPrefab()
        {
            displayPrefab = Prefabs.CreateDisplayPrefab(assetBundle, displayPrefabName, customRendererInfos);
        }

        protected virtual void InitializeSurvivor()
        {
            BodyInfo info = bodyInfo;
            Content.CreateSurvivor(bodyPrefab, displayPrefab, info.bodyColor, survivorTokenPrefix, characterUnlockableDef, info.sortPosition);
        }
    }
}
