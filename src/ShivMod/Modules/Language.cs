using R2API;

namespace ShivMod.Modules
{
    /// <summary>
    /// Display strings, registered with the game through R2API's language tokens.
    /// </summary>
    public static class Language
    {
        public static void Init()
        {
            // Skins.CreateSkinDef uses the skin name as its token, and the default skin is named
            // DEFAULT_SKIN.
            Add("DEFAULT_SKIN", "Default");
        }

        public static void Add(string token, string text)
        {
            LanguageAPI.Add(token, text);
        }
    }
}
