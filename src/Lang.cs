/*
 * Supplies English and German texts for the mod's messages and formats them. Register hands the
 * token table to Jotunn's localization at startup. T and L look tokens up through the game's
 * Localization and return the raw token while it is not yet available.
 */
using Jotunn.Configs;
using Jotunn.Managers;

namespace StarbornBreeding
{
    public static class Lang
    {
        /// <summary>
        /// Each entry is a token, its English text and its German text. Placeholders are filled by
        /// position from the arguments passed to T.
        /// </summary>
        private static readonly (string token, string english, string german)[] Texts =
        {
            ("sb_msg_title", "The Norns smile on your herd", "Die Nornen sind deiner Herde hold"),
            ("sb_msg_title_twice", "The Norns smile twice on your herd", "Die Nornen sind deiner Herde doppelt hold"),
            ("sb_msg_born_1", "{0} – born with one star", "{0} – mit einem Stern geboren"),
            ("sb_msg_born_2", "{0} – born with two stars", "{0} – mit zwei Sternen geboren"),
            ("sb_msg_born_n", "{0} – born with {1} stars", "{0} – mit {1} Sternen geboren"),
            ("sb_msg_laid_1", "{0} – laid with one star", "{0} – mit einem Stern gelegt"),
            ("sb_msg_laid_2", "{0} – laid with two stars", "{0} – mit zwei Sternen gelegt"),
            ("sb_msg_laid_n", "{0} – laid with {1} stars", "{0} – mit {1} Sternen gelegt"),
            ("sb_blessed_1", "Norn-blessed: one star more at birth", "Nornensegen: ein Stern mehr bei der Geburt"),
            ("sb_blessed_2", "Norn-blessed: two stars more at birth", "Nornensegen: zwei Sterne mehr bei der Geburt"),
            ("sb_blessed_n", "Norn-blessed: {0} stars more at birth", "Nornensegen: {0} Sterne mehr bei der Geburt"),
        };

        public static void Register()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            var english = new System.Collections.Generic.Dictionary<string, string>();
            var german = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var t in Texts)
            {
                english[t.token] = t.english;
                german[t.token] = t.german;
            }
            loc.AddTranslation("English", english);
            loc.AddTranslation("German", german);
        }

        // "$token" through the localization; placeholders are filled in code so that
        // player-supplied names cannot inject format errors.
        public static string T(string token, params object[] args)
        {
            // T adds the dollar prefix itself, so callers pass bare tokens such as sb_blessed_n.
            string text = Localization.instance == null ? token : Localization.instance.Localize("$" + token);
            if (args == null || args.Length == 0)
                return text;
            try
            {
                // Example: T with sb_blessed_n and 3 gives Norn-blessed: 3 stars more at birth in
                // English. A text with a bad placeholder is returned unformatted.
                return string.Format(text, args);
            }
            catch (System.FormatException)
            {
                return text;
            }
        }

        public static string L(string token)
        {
            // Unlike T, the token is used as given with no dollar sign added, so callers pass the
            // full token.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }
    }
}
