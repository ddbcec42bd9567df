// Stand-in for the helper library R2API (language module): adds tokens into the game's RoR2.Language.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static partial class LanguageAPI
    {
        static readonly Dictionary<string, Dictionary<string, string>> byLanguage = new Dictionary<string, Dictionary<string, string>>();
        static bool listening;

        // A token for every language: English carries it, and the game falls back to English.
        public static void Add(string key, string value)
        {
            Language.english.SetStringByToken(key, value);
            if (Language.currentLanguage != null && Language.currentLanguage != Language.english) Language.currentLanguage.SetStringByToken(key, value);
        }

        // A token for one language (e.g. "en"), applied again whenever that language becomes current.
        public static void Add(string key, string value, string language)
        {
            if (!byLanguage.TryGetValue(language, out var tokens)) byLanguage[language] = tokens = new Dictionary<string, string>();
            tokens[key] = value;
            if (!listening) { listening = true; Language.onCurrentLanguageChanged += Apply; }
            if (language == Language.english.name) Language.english.SetStringByToken(key, value);
            Apply();
        }

        static void Apply()
        {
            var current = Language.currentLanguage;
            if (current != null && byLanguage.TryGetValue(current.name, out var tokens))
                foreach (var pair in tokens) current.SetStringByToken(pair.Key, pair.Value);
        }
    }
}
