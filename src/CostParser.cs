/*
 * Turns text such as "Wood:10, Stone:5" into name and count pairs, kept in input order with both
 * parts trimmed; null or blank text gives an empty list.
 */
using System.Collections.Generic;

namespace Fylgja
{
    internal static class CostParser
    {
        /// <summary>Parses Name:N pairs, comma separated, into prefab and count pairs.</summary>
        internal static List<KeyValuePair<string, int>> Parse(string text)
        {
            var result = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            foreach (string part in text.Split(','))
            {
                string[] pair = part.Split(':');
                // Pieces without exactly one colon, with a non-number, or with a count of zero or
                // less are dropped silently.
                if (pair.Length == 2 && int.TryParse(pair[1].Trim(), out int amount) && amount > 0)
                {
                    result.Add(new KeyValuePair<string, int>(pair[0].Trim(), amount));
                }
            }

            return result;
        }
    }
}
