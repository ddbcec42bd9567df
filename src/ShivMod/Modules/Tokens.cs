namespace ShivMod.Modules
{
    /// <summary>
    /// Token names the game derives from an achievement identifier.
    /// </summary>
    public static class Tokens
    {
        public static string GetAchievementNameToken(string identifier)
        {
            return "ACHIEVEMENT_" + identifier.ToUpperInvariant() + "_NAME";
        }

        public static string GetAchievementDescriptionToken(string identifier)
        {
            return "ACHIEVEMENT_" + identifier.ToUpperInvariant() + "_DESCRIPTION";
        }
    }
}
