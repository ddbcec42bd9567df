using RoR2;
using ShivMod.Modules.Achievements;

namespace ShivMod.Survivors.Shiv.Achievements
{
    /// <summary>
    /// The fourth argument, 10, is the lunar coin reward.
    /// </summary>
    [RegisterAchievement(identifier, unlockableIdentifier, null, 10, null)]
    public class ShivMasteryAchievement : BaseMasteryAchievement
    {
        public const string identifier = "SHIV_SHIV_masteryAchievement";
        public const string unlockableIdentifier = "SHIV_SHIV_masteryUnlockable";

        public override string RequiredCharacterBody => ShivSurvivor.instance.bodyName;

        //difficulty coefficient 3 is monsoon. 3.5 is typhoon for grandmastery skins
        public override float RequiredDifficultyCoefficient => 3;
    }
}
