/*
 * Data kept per store track, plus a history entry, user filters and a crash report result.
 * DLL_Track turns null inputs into empty strings, derives stem and track availability from its
 * price formats, chooses between a downloaded preview file and the remote preview URL, and keeps
 * one price per source and format and one link per source. Equality and hashing both go through
 * StringHelper.GetTrackID, so a track used as a dictionary key or set member must keep the values
 * that form that id unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core;

namespace APICommon.Common
{
    /// <summary>
    /// One store track with its prices, the stores it is listed on, and its local listening state.
    /// Two instances are equal when they describe the same track (StringHelper.GetTrackID).
    /// </summary>
    [Serializable]
    public class DLL_Track
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string Remixer { get; set; } = "";
        public string PublishingLabel { get; set; } = "";
        public List<string> Genres { get; set; } = new List<string>();
        public DateTime ReleaseDate { get; set; }
        public string PreviewURL { get; set; } = "";
        public string CoverURL { get; set; } = "";
        public List<DLL_TrackPrice> Prices { get; set; } = new List<DLL_TrackPrice>();
        public List<DLL_TrackSource> Sources { get; set; } = new List<DLL_TrackSource>();
        public bool Listened { get; set; }
        public string PreloadedPreviewURL { get; set; } = "";
        /// <summary>
        /// Local time at creation; "DateTimeAdded" is also the default sort key in DLL_Settings.
        /// </summary>
        public DateTime DateTimeAdded { get; set; } = DateTime.Now;

        public DLL_Track()
        {
        }

        public DLL_Track(string title, string artist, string remixer, string label, string[] genres, DateTime releaseDate, string previewUrl, string coverUrl)
        {
            Title = title ?? "";
            Artist = artist ?? "";
            Remixer = remixer ?? "";
            PublishingLabel = label ?? "";
            // Null or empty genres are dropped, e.g. {"House", "", null} becomes ["House"].
            Genres = genres == null ? new List<string>() : genres.Where(g => !string.IsNullOrEmpty(g)).ToList();
            ReleaseDate = releaseDate;
            PreviewURL = previewUrl ?? "";
            CoverURL = coverUrl ?? "";
        }

        public bool AvailableAsStem
        {
            // A price counts as stem when its format contains "stem" in any case, e.g. "STEMS" or
            // "Stem MP4".
            get { return Prices.Any(p => IsStemFormat(p.Format)); }
        }

        public bool AvailableAsTrack
        {
            // A track without prices counts as available as a track but not as a stem; one with
            // only stem prices is not available as a track.
            get { return Prices.Count == 0 || Prices.Any(p => !IsStemFormat(p.Format)); }
        }

        private static bool IsStemFormat(string format)
        {
            return format != null && format.IndexOf("stem", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public string GetPreviewURL()
        {
            // A preloaded local file takes precedence over the remote preview URL.
            return IsPreloaded() ? PreloadedPreviewURL : PreviewURL;
        }

        public bool IsPreloaded()
        {
            return !string.IsNullOrEmpty(PreloadedPreviewURL);
        }

        public void UnPreload()
        {
            PreloadedPreviewURL = "";
        }

        public void CleanupPreloadedPreviewFile()
        {
            // The file is deleted only if it exists; the preload path is cleared either way,
            // unless File.Delete throws first, for example on a file that is in use.
            if (IsPreloaded() && File.Exists(PreloadedPreviewURL))
            {
                File.Delete(PreloadedPreviewURL);
            }
            UnPreload();
        }

        /// <summary>
        /// Adds the price, replacing the one of the same source and format.
        /// </summary>
        public void AddPrice(DLL_TrackPrice price)
        {
            // Source and Format are compared ordinally, so a second "MP3" price from the same
            // source replaces the first and moves to the end, while "mp3" is kept as a separate
            // entry.
            Prices.RemoveAll(p => p.Source == price.Source && p.Format == price.Format);
            Prices.Add(price);
        }

        public void AddPrice(string source, PriceData price)
        {
            // The currency indicator is dropped; only the currency code is kept on the track.
            AddPrice(new DLL_TrackPrice { Source = source, Price = price.Price, Currency = price.CurrencyCode ?? "", Format = price.Format ?? "", CatNumber = price.CatNumber ?? "" });
        }

        public void AddPrice(string source, string currency, double price)
        {
            // This form sets no format, so it replaces only an earlier price of the same source
            // with an empty format.
            AddPrice(new DLL_TrackPrice { Source = source, Price = price, Currency = currency ?? "" });
        }

        public void AddSource(string source, string url)
        {
            // The first URL per source is kept; later calls for the same source are ignored.
            if (!Sources.Any(s => s.Source == source))
            {
                Sources.Add(new DLL_TrackSource { Source = source, URL = url ?? "" });
            }
        }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Title) && !string.IsNullOrEmpty(Artist);
        }

        public string GetGenresString()
        {
            return string.Join(", ", Genres);
        }

        public string DumpTrackData()
        {
            return string.Format("Title[{0}] Artist[{1}] Remixer[{2}] Label[{3}] Genres[{4}] Released[{5:yyyy-MM-dd}] Preview[{6}] Cover[{7}] Prices[{8}] Sources[{9}]",
                Title, Artist, Remixer, PublishingLabel, GetGenresString(), ReleaseDate, PreviewURL, CoverURL,
                string.Join("; ", Prices.Select(p => p.ToString())), string.Join("; ", Sources.Select(s => s.Source + " " + s.URL)));
        }

        public override bool Equals(object obj)
        {
            DLL_Track other = obj as DLL_Track;
            // Two instances with different prices or sources are equal when their track ids match;
            // GetHashCode uses the same id, so Equals and hashing agree.
            return other != null && StringHelper.GetTrackID(this) == StringHelper.GetTrackID(other);
        }

        public override int GetHashCode()
        {
            return StringHelper.GetTrackID(this).GetHashCode();
        }

        public override string ToString()
        {
            return Artist + " - " + Title;
        }
    }

    [Serializable]
    public class DLL_TrackPrice
    {
        public string Source { get; set; } = "";
        public string Currency { get; set; } = "";
        public double Price { get; set; }
        public string Format { get; set; } = "";
        public string CatNumber { get; set; } = "";

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3}", Source, Price, Currency, Format);
        }
    }

    [Serializable]
    public class DLL_TrackSource
    {
        public string Source { get; set; } = "";
        public string URL { get; set; } = "";
    }

    /// <summary>
    /// An entry of the track history kept by earlier versions in a file.
    /// </summary>
    [Serializable]
    public class DLL_ListenedTrack
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public DateTime DateListened { get; set; }
    }

    /// <summary>
    /// A follow (include) or exclude filter: field is artist, remixer, label or genre; mode include or
    /// exclude; match "contains" or "is only". Key and Value identify the filter.
    /// </summary>
    [Serializable]
    public class DLL_Filter
    {
        public string Key { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Value { get; set; } = "";
        public string Match { get; set; } = "";

        public DLL_Filter()
        {
        }

        public DLL_Filter(string field, string mode, string value, string match)
        {
            // The field argument is stored as Key.
            Key = field ?? "";
            Mode = mode ?? "";
            Value = value ?? "";
            Match = match ?? "";
        }
    }

    [Serializable]
    public class SendCrashReportResult
    {
        public bool Successful { get; set; }
        public string Message { get; set; } = "";
    }
}
