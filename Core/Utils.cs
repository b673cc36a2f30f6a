using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// File, URL and format helpers shared by the datasources, the lists and the application logic.
    /// </summary>
    public static partial class Utils
    {
        private static readonly string[] CoverArtExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        private static readonly string[] LosslessFormatMarkers = { "wav", "aif", "flac", "alac", "lossless" };

        #region Files

        /// <summary>
        /// Creates the folder when it is missing; false when it cannot be created.
        /// </summary>
        public static bool EnsureDirectoryExists(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(directory);
                return true;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(typeof(Utils)).Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating directory[" + directory + "]"));
                return false;
            }
        }

        /// <summary>
        /// The path of an existing image at the given path plus an image extension, or null.
        /// </summary>
        public static string FindCoverArtFileUsingDifferentExtentions(string pathWithoutExtension)
        {
            foreach (string extension in CoverArtExtensions)
            {
                if (File.Exists(pathWithoutExtension + extension))
                {
                    return pathWithoutExtension + extension;
                }
            }
            return null;
        }

        /// <summary>
        /// A path in the folder, named after the track with the source's file extension, that no
        /// existing file uses yet.
        /// </summary>
        public static string MakeUniqueSafePreloadPreviewFilepath(string directory, DLL_Track track, string sourceUrl)
        {
            Directory.CreateDirectory(directory);

            string lastSegment = new URLStructure(sourceUrl).GetBaseUrl();
            lastSegment = lastSegment.Substring(lastSegment.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            string extension = Path.GetExtension(lastSegment);
            if (string.IsNullOrEmpty(extension) || extension.Length > 5 || !extension.Substring(1).All(char.IsLetterOrDigit))
            {
                extension = ".mp3";
            }

            string name = StringHelper.TruncateString(StringHelper.MakeFilenamePart(track.Artist + " - " + track.Title), 80);
            string path = Path.Combine(directory, name + extension);
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(directory, name + "_" + i + extension);
            }
            return path;
        }

        public static void TruncateFile(string path, long maxBytes)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write))
            {
                if (stream.Length > maxBytes)
                {
                    stream.SetLength(maxBytes);
                }
            }
        }

        #endregion

        #region Tracks

        /// <summary>
        /// Adds the genre unless the track already has it (case ignored).
        /// </summary>
        public static void AddGenreToTrack(DLL_Track track, string genre)
        {
            if (string.IsNullOrEmpty(genre))
            {
                return;
            }
            if (!track.Genres.Any(g => string.Equals(g, genre, StringComparison.OrdinalIgnoreCase)))
            {
                track.Genres.Add(genre);
            }
        }

        /// <summary>
        /// Whether a price format is of the requested kind: lossless (WAV, AIFF, FLAC...) or lossy
        /// (MP3...). Stem formats only match when includeStems is set.
        /// </summary>
        public static bool TrackFormatMatches(string format, bool lossless, bool includeStems)
        {
            string lowerFormat = (format ?? "").ToLowerInvariant();
            if (!includeStems && lowerFormat.Contains("stem"))
            {
                return false;
            }
            bool formatIsLossless = LosslessFormatMarkers.Any(lowerFormat.Contains);
            return formatIsLossless == lossless;
        }

        #endregion

        #region Text

        /// <summary>
        /// The ParseExact format of a date such as "31-12-2015" ("dd-MM-yyyy") or "2015-12-31"
        /// ("yyyy-MM-dd") from the sizes and values of its parts; null when it cannot be told.
        /// </summary>
        public static string GetFormatFromDateString(string date, string separator)
        {
            if (string.IsNullOrEmpty(date) || string.IsNullOrEmpty(separator))
            {
                return null;
            }
            string[] parts = date.Trim().Split(new[] { separator }, StringSplitOptions.None);
            if (parts.Length != 3 || !parts.All(StringHelper.StringIsNumber))
            {
                return null;
            }

            if (parts[0].Length == 4)
            {
                return "yyyy" + separator + MonthOrDay("M", parts[1]) + separator + MonthOrDay("d", parts[2]);
            }
            if (parts[2].Length == 4 || parts[2].Length == 2)
            {
                string year = parts[2].Length == 4 ? "yyyy" : "yy";
                bool monthFirst = int.Parse(parts[1]) > 12 && int.Parse(parts[0]) <= 12;
                return monthFirst
                           ? MonthOrDay("M", parts[0]) + separator + MonthOrDay("d", parts[1]) + separator + year
                           : MonthOrDay("d", parts[0]) + separator + MonthOrDay("M", parts[1]) + separator + year;
            }
            return null;
        }

        private static string MonthOrDay(string letter, string part)
        {
            return part.Length == 1 ? letter : letter + letter;
        }

        /// <summary>
        /// Index of the first character that is not a digit; the length when all are digits.
        /// </summary>
        public static int GetPositionOfFirstNonDigit(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (!char.IsDigit(value[i]))
                {
                    return i;
                }
            }
            return value.Length;
        }

        #endregion

        #region URLs

        public static URLStructure GetStructureFromURL(string url)
        {
            return new URLStructure(url);
        }

        /// <summary>
        /// Query parameters ("a=1&amp;b=2", leading '?' allowed) in order; values URL-decoded when
        /// urlDecode is set, else kept as written.
        /// </summary>
        public static NameValueCollection ParseQueryString(string query, bool urlDecode)
        {
            var result = new NameValueCollection();
            if (string.IsNullOrEmpty(query))
            {
                return result;
            }
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int equals = pair.IndexOf('=');
                string key = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? "" : pair.Substring(equals + 1);
                if (urlDecode)
                {
                    key = HttpUtility.UrlDecode(key);
                    value = HttpUtility.UrlDecode(value);
                }
                result.Add(key, value);
            }
            return result;
        }

        #endregion
    }
}
