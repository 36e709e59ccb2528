using System;
using System.Collections.Generic;
using System.Globalization;

namespace StarbornBreeding.Core
{
    // The birth rolls: which chance applies, how much room is left and how many stars luck adds.
    public static class Luck
    {
        /// <summary>
        /// "Wolf:20, Lox:50, Hen:0" into a table. An entry without a name or a whole number is
        /// left out and handed back in ignored as written.
        /// </summary>
        public static Dictionary<string, int> ParseTable(string text, List<string> ignored)
        {
            var table = new Dictionary<string, int>();
            foreach (var (entry, name, number) in Entries(text))
            {
                if (name.Length > 0 && int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    table[name] = n;
                else
                    ignored?.Add(entry);
            }
            return table;
        }

        // Comma-separated pieces, trimmed, empty ones skipped, each split at its first ':'.
        // Shared with StarSize.ParseTable.
        internal static IEnumerable<(string entry, string name, string number)> Entries(string text)
        {
            foreach (string piece in (text ?? "").Split(','))
            {
                string entry = piece.Trim();
                if (entry.Length == 0) continue;
                int colon = entry.IndexOf(':');
                yield return colon < 0
                    ? (entry, "", "")
                    : (entry, entry.Substring(0, colon).Trim(), entry.Substring(colon + 1).Trim());
            }
        }

        // The game gives the newborn the parent's level, at least minOffspringLevel.
        public static int VanillaLevel(int parentLevel, int minOffspringLevel)
        {
            return Math.Max(parentLevel, minOffspringLevel);
        }

        // The parent's entry first, then the newborn's, else the fallback.
        public static int OneInFor(Dictionary<string, int> table, string parent, string child, int fallback)
        {
            if (table != null)
            {
                if (parent != null && table.TryGetValue(parent, out int p)) return p;
                if (child != null && table.TryGetValue(child, out int c)) return c;
            }
            return fallback;
        }

        // Level 1 has no star, so MaxStars allows level MaxStars + 1.
        public static int Room(int baseLevel, int maxStars)
        {
            return Math.Max(0, maxStars + 1 - baseLevel);
        }

        /// <summary>
        /// Each roll succeeds 1 in oneIn (random gives 0 to 1, both ends possible, so 1 in 1
        /// always succeeds). With canRepeat every success rolls again; never more than room.
        /// </summary>
        public static int ExtraStars(int oneIn, bool canRepeat, int room, Func<float> random)
        {
            int extra = 0;
            while (oneIn > 0 && extra < room && random() * oneIn <= 1f)
            {
                extra++;
                if (!canRepeat) break;
            }
            return extra;
        }
    }
}
