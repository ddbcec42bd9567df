using RoR2;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Loads the Bloodletting sound bank and posts the cast sound straight to Wwise. The skill
    /// state calls it on every machine, so each one plays it for itself.
    /// </summary>
    public static class ShivBloodlettingAudio
    {
        private static readonly ShivSingleSound cast = new ShivSingleSound("[Shiv Bloodletting Audio]",
            "ShivBloodlettingAudio", "shiv_a3_bloodletting_cast", "Play_Shiv_Bloodletting_Cast");

        public static void Init() { cast.Init(); }

        public static void OnCast(CharacterBody body)
        {
            if (body != null) cast.Play(body.gameObject);
        }
    }
}
