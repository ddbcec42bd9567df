// Stand-in for the helper library R2API (language module): adds tokens into the game's RoR2.Language.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static partial class LanguageAPI
    {

        // A token for every language: English carries it, and the game falls back to English.
        public static void Add(string key, string value)
        {
            Language.english.SetStringByToken(key, value);
            if (Language.currentLanguage != null && Language.currentLanguage != Language.english) Language.currentLanguage.SetStringByToken(key, value);
        }
    }
}
