// Stands in for the music stores' own track databases: the tracks every store stand-in lists, searches and sells,
// read from data/catalogue.txt (tracks) and data/genres.txt (each store's genre names and URL values).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace StandInServer
{
    public class CatalogueTrack
    {
        public int Id;
        public string Artist, Title, Mix, Remixer, Label, Release, Genre, Format;
        public double Price;
        public int DaysBeforeToday;
        public HashSet<string> Stores;

        public DateTime ReleaseDate { get { return DateTime.Today.AddDays(-DaysBeforeToday); } }
        public bool IsStem { get { return Format == "stem"; } }
        public bool HasLossless { get { return Format != "mp3"; } }
        public string FullTitle { get { return string.IsNullOrEmpty(Mix) ? Title : Title + " (" + Mix + ")"; } }
        public string Slug { get { return Catalogue.Slugify(Title + " " + Mix); } }
    }

    public class StoreGenre
    {
        public string Neutral, Name, Value;
    }

    public class Catalogue
    {
        public readonly List<CatalogueTrack> Tracks = new List<CatalogueTrack>();
        public readonly Dictionary<string, List<StoreGenre>> Genres = new Dictionary<string, List<StoreGenre>>();
        private readonly Dictionary<string, bool> _stemStore = new Dictionary<string, bool>();

        public Catalogue(string dataDir)
        {
            foreach (var f in Lines(Path.Combine(dataDir, "genres.txt")))
            {
                _stemStore[f[0]] = f[1] == "stem";
                Genres[f[0]] = f.Skip(2).Select(g => g.Split('=')).Select(g => new StoreGenre { Neutral = g[0], Name = g[1], Value = g[2] }).ToList();
            }
            foreach (var f in Lines(Path.Combine(dataDir, "catalogue.txt")))
            {
                Tracks.Add(new CatalogueTrack
                {
                    Id = int.Parse(f[0]), Artist = f[1], Title = f[2], Mix = f[3], Remixer = f[4], Label = f[5], Release = f[6], Genre = f[7],
                    Price = double.Parse(f[8], CultureInfo.InvariantCulture), Format = f[9], DaysBeforeToday = int.Parse(f[10]),
                    Stores = new HashSet<string>(f[11].Split(',').Select(s => s.Trim()))
                });
            }
        }

        private static IEnumerable<string[]> Lines(string path)
        {
            return File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split('|'));
        }

        public CatalogueTrack Get(int id)
        {
            return Tracks.FirstOrDefault(t => t.Id == id);
        }

        /// <summary>The first number in a string (a catalogue number, a file name) as a catalogue track.</summary>
        public CatalogueTrack Find(string text)
        {
            var digits = new string((text ?? "").SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            int id;
            return int.TryParse(digits, out id) ? Get(id) : null;
        }

        public StoreGenre GenreOf(string store, CatalogueTrack t)
        {
            List<StoreGenre> list;
            return Genres.TryGetValue(store, out list) ? list.FirstOrDefault(g => g.Neutral == t.Genre) : null;
        }

        /// <summary>Every track the store carries, newest first, limited to the given genre URL values when any are given.</summary>
        public List<CatalogueTrack> ForStore(string store, params string[] genreValues)
        {
            bool stem = _stemStore.ContainsKey(store) && _stemStore[store];
            var values = genreValues.Where(v => !string.IsNullOrEmpty(v)).Select(v => v.ToLowerInvariant()).ToList();
            return Tracks.Where(t => t.IsStem == stem && (t.Stores.Contains("*") || t.Stores.Contains(store)))
                .Where(t => { var g = GenreOf(store, t); return g != null && (values.Count == 0 || values.Contains(g.Value.ToLowerInvariant())); })
                .OrderBy(t => t.DaysBeforeToday).ThenBy(t => t.Id).ToList();
        }

        /// <summary>Tracks of the store whose artist, title, mix, remixer and label hold every word of the term.</summary>
        public List<CatalogueTrack> Search(string store, string term)
        {
            var words = Words(term);
            return ForStore(store).Where(t =>
            {
                var have = new HashSet<string>(Words(string.Join(" ", t.Artist, t.Title, t.Mix, t.Remixer, t.Label, t.Release)));
                return words.Count > 0 && words.All(have.Contains);
            }).ToList();
        }

        private static List<string> Words(string s)
        {
            return new string((s ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>Releases (same artist and release name) of the given tracks, in the tracks' order; the id of a release is its first track's id.</summary>
        public List<List<CatalogueTrack>> Releases(IEnumerable<CatalogueTrack> tracks, string store)
        {
            return tracks.GroupBy(t => t.Artist + "|" + t.Release).Select(g => ReleaseOf(g.First(), store)).ToList();
        }

        public List<CatalogueTrack> ReleaseOf(CatalogueTrack t, string store)
        {
            return ForStore(store).Where(o => o.Artist == t.Artist && o.Release == t.Release).OrderBy(o => o.Id).ToList();
        }

        public static string Slugify(string s)
        {
            return string.Join("-", Words(s));
        }
    }
}
