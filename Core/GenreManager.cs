using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Core
{
    /// <summary>
    /// Maps each store's own genre keys ("Drum and Bass", "Drum &amp; bass", "Psy-Trance") onto one
    /// common genre name ("Drum &amp; Bass", "Psy Trance"), and back again to the store keys.
    /// </summary>
    public static class GenreManager
    {
        private static readonly Dictionary<string, string> Synonyms = new Dictionary<string, string>
            {
                {"drum n bass", "drum & bass"},
                {"drum n' bass", "drum & bass"},
                {"dnb", "drum & bass"},
                {"d & b", "drum & bass"},
                {"chillout", "chill out"},
                {"psytrance", "psy trance"},
                {"hiphop", "hip hop"},
                {"nu disco / indie dance", "indie dance / nu disco"},
            };

        private static readonly Dictionary<string, string> UpperCaseWords = new Dictionary<string, string>
            {
                {"edm", "EDM"},
                {"idm", "IDM"},
                {"dj", "DJ"},
                {"uk", "UK"},
                {"r&b", "R&B"},
                {"rnb", "RnB"},
            };

        // Common genre name -> the store keys seen for it
        private static readonly Dictionary<string, List<string>> StoreKeysByGenre = new Dictionary<string, List<string>>();

        /// <summary>
        /// The common genre name of a store's genre key. The key is remembered so that
        /// GetDenormalisedGenreList can return it for that name.
        /// </summary>
        public static string GetNormalisedGenreKey(string datasourceGenreKey)
        {
            string normalised = Normalise(datasourceGenreKey);
            lock (StoreKeysByGenre)
            {
                List<string> storeKeys;
                if (!StoreKeysByGenre.TryGetValue(normalised, out storeKeys))
                {
                    storeKeys = new List<string>();
                    StoreKeysByGenre.Add(normalised, storeKeys);
                }
                if (datasourceGenreKey != null && !storeKeys.Contains(datasourceGenreKey))
                {
                    storeKeys.Add(datasourceGenreKey);
                }
            }
            return normalised;
        }

        /// <summary>
        /// Every store genre key seen for the given common names, plus the names themselves.
        /// </summary>
        public static List<string> GetDenormalisedGenreList(List<string> normalisedGenreKeys)
        {
            var result = new List<string>();
            lock (StoreKeysByGenre)
            {
                foreach (string genre in normalisedGenreKeys)
                {
                    if (!result.Contains(genre))
                    {
                        result.Add(genre);
                    }
                    List<string> storeKeys;
                    if (StoreKeysByGenre.TryGetValue(Normalise(genre), out storeKeys))
                    {
                        result.AddRange(storeKeys.Where(k => !result.Contains(k)));
                    }
                }
            }
            return result;
        }

        private static string Normalise(string genreKey)
        {
            if (string.IsNullOrEmpty(genreKey))
            {
                return "";
            }
            string key = genreKey.Trim().ToLowerInvariant();
            // store ids carried in a key, e.g. "house/5" or "house (5)"
            key = Regex.Replace(key, @"\s*(?:/|\(|#)\s*\d+\s*\)?$", "");
            key = key.Replace('-', ' ').Replace('_', ' ');
            key = Regex.Replace(key, @"\s+and\s+", " & ");
            key = Regex.Replace(key, @"\s+&\s+", " & ");
            key = Regex.Replace(key, @"\s*/\s*", " / ");
            key = Regex.Replace(key, @"\s+", " ").Trim();

            string synonym;
            if (Synonyms.TryGetValue(key, out synonym))
            {
                key = synonym;
            }

            return string.Join(" ", key.Split(' ').Select(CapitaliseWord));
        }

        private static string CapitaliseWord(string word)
        {
            string upper;
            if (UpperCaseWords.TryGetValue(word.TrimEnd(','), out upper))
            {
                return upper + (word.EndsWith(",") ? "," : "");
            }
            if (word.Length == 0 || !char.IsLetter(word[0]))
            {
                return word;
            }
            return char.ToUpper(word[0], CultureInfo.InvariantCulture) + word.Substring(1);
        }
    }
}
