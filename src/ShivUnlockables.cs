/*
 * Creates the mastery skin's unlockable from ShivMasteryAchievement, with its name token and an
 * icon loaded from Shiv's asset bundle. CharacterBase<ShivSurvivor>.instance and its bundle must
 * already be set.
 */
using R2API;
using RoR2;
using ShivMod.Modules;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivUnlockables
    {
        public static UnlockableDef characterUnlockableDef = null;
        public static UnlockableDef masterySkinUnlockableDef = null;

        public static void Init()
        {
            ShivUnlockables.masterySkinUnlockableDef = Modules.Content.CreateAndAddUnlockableDef(Achievements.ShivMasteryAchievement.unlockableIdentifier, ShivMod.Modules.Tokens.GetAchievementNameToken(Achievements.ShivMasteryAchievement.identifier), Modules.Characters.CharacterBase<ShivSurvivor>.instance.assetBundle.LoadAsset<Sprite>("texMasteryAchievement"));
        }
    }
}
