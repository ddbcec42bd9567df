using RoR2;
using UnityEngine;

namespace ShivMod.Modules
{
    /// <summary>
    /// Skin definitions for the character model.
    /// </summary>
    public static class Skins
    {
        /// <summary>
        /// A skin over the model at root with a copy of the given renderer set. The skin name is also
        /// its display token. With an unlockable the skin is locked until that unlockable is earned.
        /// </summary>
        public static SkinDef CreateSkinDef(string skinName, Sprite skinIcon, CharacterModel.RendererInfo[] defaultRendererInfos, GameObject root, UnlockableDef unlockableDef = null)
        {
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = skinName;
            skinDef.nameToken = skinName;
            skinDef.icon = skinIcon;
            skinDef.rootObject = root;
            skinDef.unlockableDef = unlockableDef;
            skinDef.baseSkins = new SkinDef[0];

            // A copy, so later changes to the model's own renderer set leave the skin as built.
            skinDef.rendererInfos = new CharacterModel.RendererInfo[defaultRendererInfos.Length];
            defaultRendererInfos.CopyTo(skinDef.rendererInfos, 0);

            skinDef.gameObjectActivations = new SkinDef.GameObjectActivation[0];
            skinDef.meshReplacements = new SkinDef.MeshReplacement[0];
            return skinDef;
        }
    }
}
