/*
 * Normalises and tests text for the rest of the application: loose comparisons, track identity
 * keys, mix-suffix removal, file and cover names, version strings, URL queries, and tolerant date
 * and price parsing. Many helpers return "", DateTime.MinValue or -1 for empty or unreadable
 * input, while ConvertVersionString and LoadFileIntoString throw instead. LooseForm,
 * CollapseWhitespace and GetTrackID are the building blocks for the comparison and naming helpers.
 * The compiled regex fields are shared by the mix-removal methods, and RandomString locks the
 * shared Random while it draws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// String, URL, date and price text helpers shared by the datasources, the lists and the window.
    /// </summary>
    public static partial class StringHelper
    {
        /// <summary>
        /// Random is not thread-safe, so RandomString locks on this instance while it draws.
        /// </summary>
        private static readonly Random RandomSource = new Random();

        /// <summary>
        /// A fixed set of Windows-invalid characters joined with the platform's own list; Distinct
        /// drops the overlap.
        /// </summary>
        private static readonly char[] FileNameInvalidChars =
            "<>:\"/\\|?*".ToCharArray().Concat(Path.GetInvalidFileNameChars()).Distinct().ToArray();

        private static readonly string[] PreviewMediaExtensions =
            { "mp3", "m4a", "aac", "mp4", "wav", "ogg", "oga", "wma", "aif", "aiff", "flac" };

        /// <summary>
        /// Matches one bracketed group with no nested brackets that contains a listed word as a
        /// whole word, along with the whitespace before it, e.g. "Song [Radio Edit]" becomes
        /// "Song".
        /// </summary>
        private static readonly Regex MixInBracketsRegex = new Regex(
            @"\s*[\(\[][^\(\)\[\]]*\b(mix|remix|edit|dub|version|rework|remaster|remastered|instrumental|vip|bootleg|refix)\b[^\(\)\[\]]*[\)\]]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches a trailing " - ... Mix/Remix/Edit" whose tail holds no other dash, e.g. "Song -
        /// Club Mix" becomes "Song".
        /// </summary>
        private static readonly Regex MixAfterDashRegex = new Regex(
            @"\s+-\s+[^-]*\b(mix|remix|edit)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches only at the end: "(Original Mix)", "[original mix]" or "- Original Mix", in any
        /// case.
        /// </summary>
        private static readonly Regex OriginalMixSuffixRegex = new Regex(
            @"\s*(?:[\(\[]\s*original\s+mix\s*[\)\]]|-\s*original\s+mix)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #region Text

        public static string URLEncode(string value)
        {
            // HttpUtility.UrlEncode writes a space as '+', not as %20.
            return string.IsNullOrEmpty(value) ? "" : HttpUtility.UrlEncode(value);
        }

        public static string DecodeHTMLEntities(string value)
        {
            if (value == null)
            {
                return null;
            }
            // Non-breaking spaces, including those decoded from "&nbsp;", become ordinary spaces.
            return HttpUtility.HtmlDecode(value).Replace('\u00A0', ' ');
        }

        public static string TruncateString(string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
            {
                return value;
            }
            return value.Substring(0, maxLength);
        }

        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var result = new StringBuilder(length);
            lock (RandomSource)
            {
                for (int i = 0; i < length; i++)
                {
                    // Next(62) gives an index from 0 to 61, so each character is one of the 62
                    // letters and digits.
                    result.Append(chars[RandomSource.Next(chars.Length)]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Upper-cases the first letter of every word and leaves the rest of each word as it is.
        /// </summary>
        public static string Capitalise(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            char[] chars = value.ToCharArray();
            bool startOfWord = true;
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsLetterOrDigit(chars[i]))
                {
                    if (startOfWord)
                    {
                        chars[i] = char.ToUpper(chars[i], CultureInfo.InvariantCulture);
                    }
                    startOfWord = false;
                }
                else
                {
                    // An apostrophe does not start a new word, so "it's" becomes "It's" rather
                    // than "It'S"; any other non-letter, non-digit does.
                    startOfWord = chars[i] != '\'';
                }
            }
            return new string(chars);
        }

        public static string StringListToString(List<string> values, string separator)
        {
            return values == null ? "" : string.Join(separator, values);
        }

        public static bool StringIsNumber(string value)
        {
            // char.IsDigit accepts any Unicode decimal digit but no sign or point, so "-1" and
            // "1.5" are false.
            return !string.IsNullOrEmpty(value) && value.All(char.IsDigit);
        }

        public static bool StringNotEmpty(string value)
        {
            // Whitespace-only text counts as empty.
            return !string.IsNullOrEmpty(value) && value.Trim().Length > 0;
        }

        /// <summary>
        /// Equal once case, spacing and punctuation are ignored; an empty value matches nothing.
        /// </summary>
        public static bool StringsLooselyMatch(string first, string second)
        {
            string looseFirst = LooseForm(first);
            string looseSecond = LooseForm(second);
            // Two empty loose forms do not match; "The-End!" and "the end" both become "theend"
            // and do match.
            return looseFirst.Length > 0 && looseFirst.Equals(looseSecond);
        }

        internal static string LooseForm(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            var result = new StringBuilder(value.Length);
            // Lower-casing happens first, so only letters and digits of the lower-cased text are
            // kept.
            foreach (char c in value.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c))
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        internal static string CollapseWhitespace(string value)
        {
            return string.IsNullOrEmpty(value) ? "" : Regex.Replace(value, @"\s+", " ").Trim();
        }

        #endregion

        #region Tracks

        /// <summary>
        /// Identity of a track: lower-cased, trimmed artist|title|remixer.
        /// </summary>
        public static string GetTrackID(DLL_Track track)
        {
            // Artist "  DJ  X", title "Song" and a null remixer give "dj x|song|", because
            // CollapseWhitespace turns null into "".
            return (CollapseWhitespace(track.Artist) + "|" + CollapseWhitespace(track.Title) + "|" +
                    CollapseWhitespace(track.Remixer)).ToLowerInvariant();
        }

        /// <summary>
        /// Removes bracketed mix, remix, edit or version text, e.g. "Song (John Doe Remix)" gives "Song".
        /// </summary>
        public static string RemoveMixFromTrackName(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return "";
            }
            // Bracketed text is removed before the dash form, so "Song (Edit) - Club Mix" loses
            // both parts.
            string result = MixInBracketsRegex.Replace(title, "");
            result = MixAfterDashRegex.Replace(result, "");
            return result.Trim();
        }

        public static string RemoveOriginalMixSuffixFromTrackTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return "";
            }
            return OriginalMixSuffixRegex.Replace(title, "").Trim();
        }

        public static bool TrackNamesWithoutMixMatch(DLL_Track first, DLL_Track second)
        {
            if (first == null || second == null)
            {
                return false;
            }
            return StringsLooselyMatch(RemoveMixFromTrackName(first.Title), RemoveMixFromTrackName(second.Title));
        }

        public static string BuildTrackFormatFlagString(DLL_Track track)
        {
            if (track.AvailableAsTrack && track.AvailableAsStem)
            {
                return "track and stem";
            }
            if (track.AvailableAsStem)
            {
                return "stem";
            }
            return track.AvailableAsTrack ? "track" : "";
        }

        /// <summary>
        /// File name without extension for a track's cover image: readable artist and title plus a
        /// short hash of the track identity so that different tracks never share a file.
        /// </summary>
        public static string MakeCoverArtFilename(DLL_Track track)
        {
            // The readable part is capped at 80 characters; the suffix is the first 4 bytes of the
            // MD5 of GetTrackID, written as 8 lower-case hex digits.
            string readable = TruncateString(MakeFilenamePart(track.Artist + " - " + track.Title), 80);
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(GetTrackID(track)));
                return readable + "_" + BitConverter.ToString(hash, 0, 4).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// A file name made only of letters, digits, spaces, brackets, '-' and '_'.
        /// </summary>
        internal static string MakeFilenamePart(string value)
        {
            var result = new StringBuilder();
            foreach (char c in value ?? "")
            {
                // Allowed characters are kept, whitespace becomes a space and anything else
                // becomes '_', so "A/B: C" gives "A_B_ C".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '(' || c == ')')
                {
                    result.Append(c);
                }
                else if (char.IsWhiteSpace(c))
                {
                    result.Append(' ');
                }
                else
                {
                    result.Append('_');
                }
            }
            string name = CollapseWhitespace(result.ToString());
            // When nothing is left after cleaning, "track" is used so the name is never empty.
            return name.Length == 0 ? "track" : name;
        }

        #endregion

        #region Files

        /// <summary>
        /// Cleans the file name part of a full path; the folder part is kept as given.
        /// </summary>
        public static string MakeFilepathSafe(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            // Index just after the last '/' or '\'; with neither, -1 + 1 = 0 and the whole string
            // is treated as the file name.
            int split = path.LastIndexOfAny(new[] { '/', '\\' }) + 1;
            string fileName = path.Substring(split);
            var cleaned = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                cleaned.Append(FileNameInvalidChars.Contains(c) || char.IsControl(c) ? '_' : c);
            }
            return path.Substring(0, split) + cleaned;
        }

        public static string LoadFileIntoString(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Parses "1.2", "1.2.3" or "1.2.3.4", missing parts counting as 0, so that "1.12.2" equals
        /// the four-part version 1.12.2.0. Throws on a malformed string.
        /// </summary>
        public static Version ConvertVersionString(string version)
        {
            // Only the whole string is trimmed; NumberStyles.None rejects signs and inner spaces,
            // and an empty part as in "1..2" makes int.Parse throw FormatException.
            string[] parts = version.Trim().Split('.');
            if (parts.Length < 2 || parts.Length > 4)
            {
                throw new FormatException("Invalid version string [" + version + "]");
            }
            int[] numbers = { 0, 0, 0, 0 };
            for (int i = 0; i < parts.Length; i++)
            {
                numbers[i] = int.Parse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture);
            }
            return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        #endregion

        #region URLs

        public static string EnsureUrlHasHttpProtocol(string url)
        {
            if (string.IsNullOrEmpty(url) || url.Contains("://"))
            {
                return url;
            }
            return "http://" + url.Trim();
        }

        /// <summary>
        /// True when the URL path ends in an audio file extension.
        /// </summary>
        public static bool MediaIsValidPreview(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            // Only the last segment after the final '/' of GetBaseUrl's result is looked at; its
            // text after the last dot is compared in lower case, so "Track.MP3" passes and a
            // segment without a dot fails.
            string path = new URLStructure(url).GetBaseUrl();
            string lastSegment = path.Substring(path.LastIndexOf('/') + 1);
            int dot = lastSegment.LastIndexOf('.');
            if (dot < 0)
            {
                return false;
            }
            return PreviewMediaExtensions.Contains(lastSegment.Substring(dot + 1).ToLowerInvariant());
        }

        /// <summary>
        /// Adds or overrides the parameters of "a=1&amp;b=2" on the URL; null or "" leaves it unchanged.
        /// </summary>
        public static string AddQueryParametersToUrl(string url, string queryParameters)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(queryParameters))
            {
                return url;
            }
            var urlStructure = new URLStructure(url);
            // A leading '?' or '&' is dropped and empty pairs are skipped; the split is at the
            // first '=', so "a=1&&b&x=p=q" sets a to "1", b to "" and x to "p=q".
            foreach (string pair in queryParameters.TrimStart('?', '&').Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int equals = pair.IndexOf('=');
                if (equals < 0)
                {
                    urlStructure.UpdateParameter(pair, "");
                }
                else
                {
                    urlStructure.UpdateParameter(pair.Substring(0, equals), pair.Substring(equals + 1));
                }
            }
            return urlStructure.GetUrl();
        }

        public static NameValueCollection GetNameValuePairsFromQueryStringPartOfUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return new NameValueCollection();
            }
            return Utils.ParseQueryString(new URLStructure(url).GetQueryString(), true);
        }

        public static string GetQueryStringFromNameValuePairs(NameValueCollection pairs)
        {
            var parts = new List<string>();
            foreach (string key in pairs.AllKeys)
            {
                // A key with no values still writes one "key=" entry, and a null key writes only
                // its values; key "q" with values "a b" and "c" gives "q=a%20b&q=c".
                string[] values = pairs.GetValues(key) ?? new[] { "" };
                foreach (string value in values)
                {
                    parts.Add(key == null
                                  ? Uri.EscapeDataString(value ?? "")
                                  : Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? ""));
                }
            }
            return string.Join("&", parts);
        }

        #endregion

        #region Dates and prices

        /// <summary>
        /// Exact parse with the given format; text after the formatted part (e.g. a time) is
        /// ignored. DateTime.MinValue when the text does not parse.
        /// </summary>
        public static DateTime ConvertStringToDateUsingFormat(string value, string format)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(format))
            {
                return DateTime.MinValue;
            }
            // Runs of whitespace are collapsed before parsing, so the format must expect single
            // spaces.
            string text = CollapseWhitespace(value);
            DateTime result;
            if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result))
            {
                return result;
            }
            // Retries on a prefix as long as the format string, so with "yyyy-MM-dd" a trailing
            // time is cut away; this works only when the date text is as long as its pattern.
            if (text.Length > format.Length &&
                DateTime.TryParseExact(text.Substring(0, format.Length), format, CultureInfo.InvariantCulture,
                                       DateTimeStyles.AllowWhiteSpaces, out result))
            {
                return result;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Free-form parse; DateTime.MinValue when the text does not parse.
        /// </summary>
        public static DateTime ConvertStringToDate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return DateTime.MinValue;
            }
            string text = CollapseWhitespace(value);
            DateTime result;
            // The invariant culture is tried first, and the current culture only when that fails.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result) ||
                DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out result))
            {
                return result;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads a price text such as "£1.49", "$1.99", "1,49 €", "USD 2.49" or "1.49". The symbol or
        /// code next to the number becomes CurrencyIndicator ("" when there is none); the currency
        /// code is left for the caller. Price is -1 when no number can be read.
        /// </summary>
        public static PriceData ParsePriceDataFromString(string rawPrice)
        {
            string text = DecodeHTMLEntities(rawPrice ?? "").Trim();
            // Takes the first run of digits, which may be split by '.' or ',' groups, e.g.
            // "1,234.56" in "USD 1,234.56".
            Match number = Regex.Match(text, @"\d+(?:[.,]\d+)*");
            double price = -1;
            string indicator = "";

            if (number.Success)
            {
                price = ParsePriceNumber(number.Value);

                string before = text.Substring(0, number.Index).Trim();
                string after = text.Substring(number.Index + number.Length).Trim();
                if (before.Length > 0)
                {
                    // The indicator is the last word before the number or, when nothing precedes
                    // it, the first word after it: "USD 2.49" gives "USD", "1,49 €" gives "€" and
                    // "£1.49" gives "£".
                    indicator = before.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Last();
                }
                else if (after.Length > 0)
                {
                    indicator = after.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).First();
                }
                indicator = indicator.Trim(':', '-', '(', ')');
            }

            return new PriceData(price, indicator, null, "", "");
        }

        private static double ParsePriceNumber(string value)
        {
            int lastDot = value.LastIndexOf('.');
            int lastComma = value.LastIndexOf(',');
            string normalised;
            // "1.234,56" becomes "1234.56" and "1,234.56" becomes "1234.56".
            if (lastDot >= 0 && lastComma >= 0)
            {
                // The later separator is the decimal point, the other groups thousands.
                normalised = lastDot > lastComma
                                 ? value.Replace(",", "")
                                 : value.Replace(".", "").Replace(',', '.');
            }
            else if (lastComma >= 0)
            {
                // A lone comma form followed by exactly three digits means thousands: "1,499"
                // gives 1499, while "1,49" gives 1.49.
                bool thousands = value.Length - lastComma - 1 == 3;
                normalised = thousands ? value.Replace(",", "") : value.Replace(',', '.');
            }
            else
            {
                // Dots are passed through unchanged, so "1.234" reads as 1.234 and text with two
                // dots fails to parse.
                normalised = value;
            }

            double price;
            if (double.TryParse(normalised, NumberStyles.Float, CultureInfo.InvariantCulture, out price))
            {
                return price;
            }
            // -1 is the value ParsePriceDataFromString keeps when no number can be read.
            return -1;
        }

        #endregion
    }
}
