using System;
using System.Collections.Generic;
using System.Globalization;

namespace StarbornBreeding.Core
{
    // Size factors of starred creatures; baseScale is the model's own prefab scale.
    public static class StarSize
    {
        // The most of the gap to a plain adult that a young one's stars may close.
        private const float MaxCatchUp = 0.9f;

        /// <summary>"Hen:2, Boar:1.5" into a table, numbers in invariant culture.</summary>
        public static Dictionary<string, float> ParseTable(string text, List<string> ignored)
        {
            var table = new Dictionary<string, float>();
            foreach (var (entry, name, number) in Luck.Entries(text))
            {
                if (name.Length > 0 && float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
                    table[name] = n;
                else
                    ignored?.Add(entry);
            }
            return table;
        }

        // The prefab's entry, else its kind's (Bjorn_cub uses Bjorn), else the fallback.
        public static float GrowthFor(Dictionary<string, float> table, string prefab, float fallback)
        {
            if (table == null || string.IsNullOrEmpty(prefab)) return fallback;
            if (table.TryGetValue(prefab, out float g)) return g;
            int cut = prefab.IndexOf('_');
            return cut > 0 && table.TryGetValue(prefab.Substring(0, cut), out g) ? g : fallback;
        }

        /// <summary>
        /// A young one is youngToAdult of an adult; each star closes catchUp of the gap to a plain
        /// adult. Wolf_cub (0.5) with 2 stars at 0.25 is 0.75 of a wolf: its model 1.5 x base.
        /// </summary>
        public static float Young(float baseScale, float youngToAdult, int stars, float catchUp)
        {
            if (stars <= 0 || youngToAdult <= 0f) return baseScale;
            float closed = Math.Min(stars * catchUp, MaxCatchUp);
            return baseScale * (youngToAdult + (1f - youngToAdult) * closed) / youngToAdult;
        }

        /// <summary>
        /// setup is the level table's scale for this star. Relative: a factor on the model's own
        /// scale; else the game's fixed size.
        /// </summary>
        public static float Adult(float setup, float baseScale, int stars, float growth, float minStep, bool relative)
        {
            return relative
                ? baseScale * Grown(Relative(setup, baseScale), stars, growth, minStep)
                : Grown(setup, stars, growth, minStep);
        }

        /// <summary>
        /// The game's table sizes a model of scale 1, so its entry is the factor itself, whatever
        /// the model's own scale (hen: 1.1 on a 2.0 model gives 2.2).
        /// </summary>
        public static float Relative(float setupScale, float baseScale)
        {
            return setupScale;
        }

        // Past the table: the last step goes on, at least minStep per further star.
        public static float Beyond(float last, float previous, int past, float minStep)
        {
            return last + Math.Max(past, 0) * Math.Max(last - previous, minStep);
        }

        // MinStarStep floors the step above 1 per star, then StarGrowth multiplies it.
        public static float Grown(float relative, int stars, float growth, float minStep)
        {
            float step = relative - 1f;
            if (minStep > 0f) step = Math.Max(step, minStep * stars);
            return 1f + step * growth;
        }
    }
}
