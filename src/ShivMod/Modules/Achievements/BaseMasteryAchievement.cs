using RoR2;
using RoR2.Achievements;

namespace ShivMod.Modules.Achievements
{
    /// <summary>
    /// Granted when a run is won as RequiredCharacterBody on a difficulty whose scaling is at least
    /// RequiredDifficultyCoefficient (3 is Monsoon).
    /// </summary>
    public abstract class BaseMasteryAchievement : BaseAchievement
    {
        public abstract string RequiredCharacterBody { get; }

        public abstract float RequiredDifficultyCoefficient { get; }

        // The base tracks whether the local user's body is this one (meetsBodyRequirement).
        public override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex(RequiredCharacterBody);
        }

        public override void OnInstall()
        {
            base.OnInstall();
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        public override void OnUninstall()
        {
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnUninstall();
        }

        private void OnClientGameOverGlobal(Run run, RunReport runReport)
        {
            if (runReport == null || runReport.gameEnding == null || !runReport.gameEnding.isWin)
            {
                return;
            }
            if (!meetsBodyRequirement)
            {
                return;
            }

            DifficultyDef difficultyDef = run != null ? DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty) : null;
            if (difficultyDef != null && difficultyDef.scalingValue >= RequiredDifficultyCoefficient)
            {
                Grant();
            }
        }
    }
}
