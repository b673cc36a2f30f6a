// Stands in for the music stores' web sites and APIs: Beatport (+Stems), Bandcamp, Bleep, Boomkat, Dubseed,
// Juno Download (+Stems), Soundcloud, Soundeo, TrackItDown, Traxsource (+Stems) and WhatPeoplePlay (+Stems).
// Each renders its listing (per genre, newest first, with next pages), search, release/track pages, preview
// resolving and cart pages from the catalogue, in the markup each store's datasource class or configuration reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace StandInServer
{
    public partial class StandIn
    {
        private static readonly Regex Token = new Regex(@"\{(id|artist|title|mix|remixer|label|release|full|slug|sub|rslug|rid|genre|price|date)(?::([^}]*))?\}");

        /// <summary>Fills {token} or {token:argument} in a template from a track of a store (HTML- or JSON-escaped).</summary>
        private string T(string template, CatalogueTrack t, string store, bool json = false)
        {
            return Token.Replace(template, m =>
            {
                string a = m.Groups[2].Value, v;
                switch (m.Groups[1].Value)
                {
                    case "id": v = t.Id.ToString(); break;
                    case "artist": v = t.Artist; break;
                    case "title": v = t.Title; break;
                    case "mix": v = t.Mix; break;
                    case "remixer": v = t.Remixer; break;
                    case "label": v = t.Label; break;
                    case "release": v = t.Release; break;
                    case "full": v = t.FullTitle; break;
                    case "slug": v = t.Slug; break;
                    case "sub": v = Sub(t); break;
                    case "rslug": v = Catalogue.Slugify(t.Release); break;
                    case "rid": v = Catalogue.ReleaseOf(t, store)[0].Id.ToString(); break;
                    case "genre": v = Catalogue.GenreOf(store, t).Name; break;
                    case "price": v = Money(a, t.Price); break;
                    default: v = t.ReleaseDate.ToString(a, CultureInfo.InvariantCulture); break;
                }
                return json ? J(v).Trim('"') : H(v);
            });
        }

        private string Rows(IEnumerable<CatalogueTrack> tracks, string store, string template, bool json = false, string separator = "")
        {
            return string.Join(separator, tracks.Select(t => T(template, t, store, json)));
        }

        private static string Sub(CatalogueTrack t) { return Catalogue.Slugify(t.Artist).Replace("-", ""); }

        private static string WithPage(Request r, int page, string name = "page")
        {
            var q = System.Web.HttpUtility.ParseQueryString(r.RawQuery);
            q[name] = page.ToString();
            return r.Path + "?" + q;
        }

        private Response Detail(CatalogueTrack t, string extra = "")
        {
            return t == null ? Response.NotFound() : Response.Html(t.FullTitle, extra + T("<h1>{artist} - {full}</h1><p>{label}, {release}</p>", t, "*"));
        }

        // ---- Beatport: bucket-items listing, search, track page (cover), JSON cart ----
        private Response Beatport(Request r)
        {
            List<CatalogueTrack> all;
            string store = r.Seg(3) == "stems" ? "beatportstems" : "beatport";
            if (r.Seg(0) == "genre") all = Catalogue.ForStore(store, r.Seg(1) + "/" + r.Seg(2));
            else if (r.Path == "/search/tracks") all = Catalogue.Search(store, r.Q("q"));
            else if (r.Seg(0) == "track" && Catalogue.Find(r.Seg(2)) != null) return Detail(Catalogue.Find(r.Seg(2)), T("<img class=\"interior-track-release-artwork\" src=\"http://geo-media.beatport.com/image/{id}.jpg\">", Catalogue.Find(r.Seg(2)), "*"));
            else if (r.Path == "/api/cart")
            {
                var json = Uri.UnescapeDataString(r.RawQuery + " " + r.BodyText);
                var ids = Regex.Matches(json, "\"id\"\\s*:\\s*\"?(\\d+)").Cast<Match>().Select(m => m.Groups[1].Value);
                return CartAdd(json.Contains("\"stem\"") ? "beatportstems" : "beatport", r, ids, json.Contains("wav") ? "wav" : "mp3", true);
            }
            else if (r.Path == "/cart") return CartView("beatport", r, "$");
            else return Response.NotFound();
            bool more;
            var page = PageOf(all, r.Page(), PageSize, out more);
            return Response.Html("Beatport", "<ul class=\"bucket-items\">" + Rows(page, store, "<li><p><a href=\"/track/{slug}/{id}\"><span class=\"buk-track-primary-title\">{title}</span><span class=\"buk-track-remixed\">{mix}</span></a></p>"
                + "<p><a>{artist}</a></p><p><a>{remixer}</a></p><p><a>{label}</a></p><p><a>{genre}</a></p><p>Am</p><p>{date:yyyy-MM-dd}</p><div><div class=\"track-actions\"><div class=\"track-play-queue\">"
                + "<button data-track=\"{id}\" data-stem=\"{id}\"></button></div><div class=\"buy-button track-buy-button\" data-price=\"{price:$}\"></div></div></div></li>") + "</ul>"
                + (more ? "<div class=\"pag-num-list-container\"><a class=\"pag-next\" href=\"" + H(WithPage(r, r.Page() + 1)) + "\">Next</a></div>" : ""));
        }

        // ---- Bandcamp: discover JSON, search page, album and track pages on <artist>.bandcamp.com ----
        private Response Bandcamp(Request r)
        {
            bool more;
            if (r.Path == "/api/discover/3/get_web")
            {
                int p;
                int.TryParse(r.Q("p"), out p);
                var rel = PageOf(Catalogue.Releases(Catalogue.ForStore("bandcamp", r.Q("t")), "bandcamp"), p + 1, PageSize, out more);
                // Each discover item here has only url_hints, primary_text and secondary_text,
                // whereas Bandcamp's discover feed also gives artwork, genre and other fields for
                // each item.
                return Response.Json("{\"items\":[" + Rows(rel.Select(a => a[0]), "bandcamp", "{\"url_hints\":{\"subdomain\":\"{sub}\",\"slug\":\"{rslug}\"},\"primary_text\":\"{release}\",\"secondary_text\":\"{artist}\"}", true, ",")
                    + "],\"more_available\":" + (more ? "true" : "false") + "}");
            }
            if (r.Path != "/search") return Response.NotFound();
            var found = PageOf(Catalogue.Releases(Catalogue.Search("bandcamp", r.Q("q")), "bandcamp"), r.Page(), PageSize, out more);
            return Response.Html("Search", "<ul class=\"result-items\">" + Rows(found.Select(a => a[0]), "bandcamp", "<li class=\"searchresult album\"><div class=\"heading\">{release}</div><div class=\"itemurl\"><a href=\"https://{sub}.bandcamp.com/album/{rslug}\">{sub}.bandcamp.com</a></div></li>")
                + "</ul>" + (more ? "<div class=\"pager\"><a href=\"" + H("?page=" + (r.Page() + 1) + "&q=" + Uri.EscapeDataString(r.Q("q") ?? "")) + "\">next</a></div>" : ""));
        }

        private Response BandcampArtist(Request r, string sub)
        {
            var all = Catalogue.ForStore("bandcamp").Where(t => Sub(t) == sub).ToList();
            bool album = r.Seg(0) == "album";
            var tracks = album ? all.Where(t => Catalogue.Slugify(t.Release) == r.Seg(1)).OrderBy(t => t.Id).ToList() : all.Where(t => t.Slug == r.Seg(1) && r.Seg(0) == "track").Take(1).ToList();
            if (tracks.Count == 0) return Response.NotFound();
            return Response.Html(tracks[0].Release, T((album ? "<h2 class=\"trackTitle\">{release}</h2>" : "<h2 class=\"trackTitle\">{full}</h2>") + "<h3>by <span itemprop=\"byArtist\"><a href=\"https://{sub}.bandcamp.com\">{artist}</a></span></h3>"
                + "<meta itemprop=\"datePublished\" content=\"{date:yyyyMMdd}\"><a class=\"popupImage\" href=\"https://f4.bcbits.com/img/a{id}_10.jpg\"><img src=\"https://f4.bcbits.com/img/a{id}_7.jpg\"></a>", tracks[0], "bandcamp")
                + (album ? "<table id=\"track_table\">" + Rows(tracks, "bandcamp", "<tr itemprop=\"tracks\"><td><div class=\"title\"><a href=\"/track/{slug}\"><span itemprop=\"name\">{full}</span></a></div></td></tr>") + "</table>" : "")
                + "<script>var TralbumData = { trackinfo: [" + Rows(tracks, "bandcamp", "{\"track_id\":{id},\"title\":\"{full}\",\"file\":{\"mp3-128\":\"\\/\\/t4.bcbits.com\\/stream\\/{id}.mp3\"}}", true, ",") + "], is_preorder: false };</script>"
                + "<ul><li class=\"buyItem\"><h4><span>" + Money("$", tracks.Sum(t => t.Price)) + "</span> <span>USD</span></h4></li></ul>"
                + "<div class=\"tralbumData tralbum-tags\"><a class=\"tag\">" + H(Catalogue.GenreOf("bandcamp", tracks[0]).Name.ToLowerInvariant()) + "</a></div>");
        }

        // ---- Bleep: stream pages of releases, release pages, search, preview resolve ----
        private Response Bleep(Request r)
        {
            const string album = "<li data-type=\"ReleaseProduct\" data-id=\"{id}\"><dl><dd class=\"artist\"><a>{artist}</a></dd><dd class=\"release-title\"><a href=\"/release/{id}-{rslug}\">{release}</a></dd></dl></li>";
            bool more;
            int n;
            if (r.Seg(0) == "stream" && r.Seg(2) == "page" && int.TryParse(r.Seg(3), out n))
                return Response.Html("Bleep", "<ul>" + Rows(PageOf(Catalogue.Releases(Catalogue.ForStore("bleep", r.Seg(1)), "bleep"), n, PageSize, out more).Select(a => a[0]), "bleep", album) + "</ul>");
            if (r.Path == "/search/query") return Response.Html("Bleep", "<ul>" + Rows(Catalogue.Releases(Catalogue.Search("bleep", r.Q("q")), "bleep").Select(a => a[0]), "bleep", album) + "</ul>");
            var first = Catalogue.Find(r.Seg(r.Seg(0) == "player" ? 2 : 1));
            var tracks = first == null ? new List<CatalogueTrack>() : Catalogue.ReleaseOf(first, "bleep");
            if (tracks.Count == 0 || tracks[0] != first) return Response.NotFound();
            if (r.Seg(0) == "release")
                return Response.Html(first.Release, T("<h1>{release}</h1><img itemprop=\"image\" src=\"https://bleep.com/cover/{id}.jpg\"><meta property=\"music:release_date\" content=\"{date:yyyy-MM-dd} 00:00:00.0\">"
                    + "<dl><dd class=\"label\"><a>{label}</a></dd></dl><ul class=\"tag-list\"><li><a>{genre}</a></li></ul>", first, "bleep") + "<ol>" + Rows(tracks, "bleep", "<li data-type=\"Track\" data-id=\"{id}\"><span itemprop=\"name\">{full}</span> "
                    + "<a itemprop=\"byArtist\">{artist}</a><a data-type=\"ReleaseProduct\" data-id=\"{rid}\"></a><ul class=\"product-formats\"><li><a>{price:£}</a></li></ul></li>") + "</ol>");
            var p = r.Seg(2).Split('-');
            if (r.Seg(1) == "resolve" && p.Length == 3 && int.TryParse(p[2], out n) && n >= 1 && n <= tracks.Count)
                return Response.Text("https://d3b4yo2b5lbfy.cloudfront.net/previews/" + tracks[n - 1].Id + ".mp3", "text/plain");
            return Response.NotFound();
        }

        // ---- Boomkat: new releases grouped by date, tracklists, search with product pages ----
        private Response Boomkat(Request r)
        {
            if (r.Path == "/new-releases" || r.Path == "/products")
            {
                bool search = r.Path == "/products", more;
                var page = PageOf(Catalogue.Releases(search ? Catalogue.Search("boomkat", r.Q("q[keywords]")) : Catalogue.ForStore("boomkat"), "boomkat"), r.Page(), PageSize, out more);
                return Response.Html("Boomkat", (search ? "<div class=\"search-header clearfix\">Search results</div>" : "") + string.Concat(page.GroupBy(a => a[0].ReleaseDate).Select(day =>
                    T("<div><div class=\"date-header\">{date:dd MMMM yyyy}</div><div>", day.First()[0], "boomkat") + Rows(day.Select(a => a[0]), "boomkat", "<div class=\"listing2__product\"><div class=\"img\"><a><img src=\"https://assets.boomkat.com/covers/{id}.jpg\"></a></div>"
                    + "<span class=\"catnum\">BK{id}</span><span><a>{label}</a></span><span class=\"genre\"><a>{genre}</a></span><div class=\"actions\"><a data-tracklist-id=\"{id}\"></a></div>"
                    + "<a class=\"full-product-details\" href=\"https://boomkat.com/products/{id}-{rslug}\">Details</a></div>") + "</div></div>"))
                    + (more ? "<span class=\"next\"><a href=\"" + H(WithPage(r, r.Page() + 1)) + "\">Next</a></span>" : ""));
            }
            var first = Catalogue.Find(r.Seg(1));
            if (first == null) return Response.NotFound();
            if (r.Seg(0) == "tracklist")
                return Response.Html("Tracklist", Rows(Catalogue.ReleaseOf(first, "boomkat"), "boomkat", "<div class=\" track \"><a data-name=\"{full}\" data-artist=\"{artist}\" data-product-url=\"/products/{rid}-{rslug}\" data-audio-player-track=\"{id}\""
                    + " data-audio-url=\"https://assets.boomkat.com/previews/{id}.mp3\" data-format_mp3_price=\"{price:£}\">{full}</a></div>"));
            return r.Seg(0) == "products" ? Detail(first, T("<a data-release-date=\"{date:yyyy-MM-dd}\">{date:dd MMMM yyyy}</a>", first, "boomkat")) : Response.NotFound();
        }

        // ---- Dubseed: JSON compilation feed, per-project JSON, project page, cart ----
        private Response Dubseed(Request r)
        {
            if (r.Path.StartsWith("/player/projects/"))
                return Response.Json("[" + string.Join(",", Catalogue.ForStore("dubseed").Select(t => T("{\"id\":{id},\"track_name\":\"{full}\",\"user\":{\"name\":\"By {artist}\"},\"genre\":{\"name\":\"{genre}\"},\"jacket_url\":\"https://media.dubseed.com/c/{id}.jpg\",", t, "dubseed", true)
                    + "\"age\":" + (long)(DateTime.Now - t.ReleaseDate).TotalSeconds + ",\"price\":" + Math.Round(t.Price * 100) + "}")) + "]");
            var f = Catalogue.Find(r.Seg(r.Seg(0) == "player" ? 2 : 1));
            if (r.Seg(0) == "player" && f != null) return Response.Json(T("{\"id\":{id},\"tracks\":[{\"name\":\"{full}\",\"wave_url_mp3\":\"https://media.dubseed.com/p/{id}.mp3?x=1\"}]}", f, "dubseed", true));
            if (r.Seg(0) == "project") return Detail(f);
            if (r.Seg(2) == "addtocart") return CartAdd("dubseed", r, new[] { r.Seg(1) }, "wav", true);
            return r.Path == "/cart" || r.Path == "/users/sign_in" ? CartView("dubseed", r, "$") : Response.NotFound();
        }

        // ---- Juno Download: eight-weeks and stems listings, search, product page, cart ----
        private Response Juno(Request r)
        {
            if (r.Seg(0) == "cart" && r.Seg(1) == "add") return CartAdd(r.Q("track_sale_format") == "stem" ? "junostems" : "juno", r, new[] { r.Seg(2) }, r.Q("track_sale_format"), false);
            if (r.Seg(0) == "cart") return CartView("juno", r, "£");
            if (r.Seg(0) == "products") return Detail(Catalogue.Find(r.Seg(2)));
            List<CatalogueTrack> all;
            string store = r.Seg(1) == "stems" ? "junostems" : "juno";
            if (r.Seg(0) == "search") all = Catalogue.Search("juno", r.Q("q[all][0]"));
            else if (r.Seg(2) == "tracks") all = Catalogue.ForStore(store, r.Seg(0)).Where(t => t.DaysBeforeToday <= 56).ToList();
            else return Response.NotFound();
            bool more;
            const string span = "<span class=\"jq_highlight pwttext\">";
            return Response.Html("Juno Download", Rows(PageOf(all, r.Page(), PageSize, out more), store, "<div class=\"productlist_widget_container\"><div class=\"productlist_widget_product_image productimage\"><a><img rel=\"http://images.junodownload.com/75/CS{id}-01A-TN.jpg\" "
                + "src=\"http://images.junodownload.com/75/CS{id}-01A-TN.jpg\"></a></div><div class=\"productlist_widget_product_title\">" + span + "<a href=\"/products/{slug}/{id}-01/\">{full}</a></span></div><div class=\"productlist_widget_product_artists\">" + span
                + "<a>{artist}</a></span></div><div class=\"productlist_widget_product_label\">" + span + "<a>{label}</a></span></div><div class=\"productlist_widget_product_preview_buy_tracks\"><span>{date:dd MMM yy}</span></div>"
                + "<div class=\"productlist_widget_buy_tracks\"><a name=\"buy_{id}-01\">Buy</a></div><div class=\"productlist_preview\"><a href=\"http://www.junodownload.com/MP3/SF{id}-01-01-01.mp3\">Play</a></div>"
                + "<div class=\"productlist_widget_price_tracks\">from {price:£}</div></div>") + (more ? "<div class=\"product_pagin\"><a class=\"pl_rightarrow\" href=\"" + H(r.Path + "?page=" + (r.Page() + 1)) + "\">Next</a></div>" : ""));
        }

        // ---- Soundcloud API: tracks collection, stream resolve ----
        private Response Soundcloud(Request r)
        {
            if (r.Path == "/tracks")
            {
                int cursor;
                int.TryParse(r.Q("cursor"), out cursor);
                cursor = Math.Max(cursor, 1);
                bool more;
                var page = PageOf(r.Q("q") != null ? Catalogue.Search("soundcloud", r.Q("q")) : Catalogue.ForStore("soundcloud", r.Q("genres")), cursor, PageSize, out more);
                return Response.Json("{\"collection\":[" + Rows(page, "soundcloud", "{\"id\":{id},\"title\":\"{full}\",\"user\":{\"username\":\"{artist}\"},\"permalink_url\":\"https://soundcloud.com/{sub}/{slug}\",\"genre\":\"{genre}\","
                    + "\"created_at\":\"{date:yyyy/MM/dd} 10:00:00 +0000\",\"artwork_url\":\"https://i1.sndcdn.com/artworks-{id}-large.jpg\",\"downloadable\":true}", true, ",")
                    + "],\"next_href\":" + (more ? J("https://api.soundcloud.com" + WithPage(r, cursor + 1, "cursor")) : "null") + "}");
            }
            var t = Catalogue.Find(r.Seg(2));
            if (r.Seg(0) != "i1" || r.Seg(3) != "streams" || t == null) return Response.NotFound();
            return Response.Json("{\"preview_mp3_128_url\":\"https:\\/\\/cf-preview-media.sndcdn.com\\/preview\\/0\\/30\\/" + t.Id + ".128.mp3\"}");
        }

        // ---- Soundeo: track list, search, track page, favourites as cart ----
        private Response Soundeo(Request r)
        {
            List<CatalogueTrack> all;
            if (r.Path == "/list/tracks") all = Catalogue.ForStore("soundeo", (r.Q("genreFilter") ?? "").Split(','));
            else if (r.Path == "/search") all = Catalogue.Search("soundeo", r.Q("q"));
            else if (r.Seg(1) == "favor") return CartAdd("soundeo", r, new[] { r.Seg(2) }, "mp3", true);
            else if (r.Path == "/account/favorites") return CartView("soundeo", r, "$");
            else if (r.Seg(0) == "track") return Detail(Catalogue.Find(r.Seg(1)));
            else return Response.NotFound();
            bool more;
            return Response.Html("Soundeo", Rows(PageOf(all, r.Page(), PageSize, out more), "soundeo", "<div class=\"trackitem\"><div class=\"info\"><strong><a href=\"/track/{id}-{slug}\">{artist} - {full}</a></strong>"
                + "<span><a>{artist}</a><a>{label}</a><a>{genre}</a><i>|</i><i>|</i>{date:yyyy-MM-dd}</span></div><button data-track-id=\"{id}\" data-track-url=\"http://soundeo.com/preview/{id}.mp3\"></button>"
                + "<a href=\"/track/{id}\"></a><a href=\"/track/{id}\"><img src=\"//cdn.soundeo.com/covers/{id}-30.jpg\"></a></div>")
                + "<div class=\"pagination\"><ul><li class=\"active\"><a>" + r.Page() + "</a></li>" + (more ? "<li><a href=\"" + H(WithPage(r, r.Page() + 1)) + "\">" + (r.Page() + 1) + "</a></li>" : "") + "</ul></div>");
        }

        // ---- TrackItDown: currency per session, genre listing, search, track page, basket ----
        private readonly Dictionary<string, string> _tidCurrency = new Dictionary<string, string>();

        private Response TrackItDown(Request r)
        {
            string cur;
            if (r.Path == "/basket/change_currency")
            {
                cur = (r.Q("currency") ?? "").ToUpperInvariant();
                _tidCurrency[r.Session] = cur == "USD" || cur == "EUR" ? cur : "GBP";
                return Response.Html("Currency", "<p>Prices are now shown in " + _tidCurrency[r.Session] + "</p>");
            }
            if (!_tidCurrency.TryGetValue(r.Session, out cur)) cur = "GBP";
            string sym = cur == "USD" ? "$" : cur == "EUR" ? "€" : "£";
            if (r.Seg(0) == "basket") return r.Seg(1) == "add" ? CartAdd("trackitdown", r, new[] { r.Seg(2) }, r.Q("format"), true) : CartView("trackitdown", r, sym);
            if (r.Seg(0) == "track") return Detail(Catalogue.Find(r.Seg(1)));
            List<CatalogueTrack> all;
            bool listing = r.Seg(0) == "genre" && r.Seg(2) == "new_releases.html", more;
            if (listing) all = Catalogue.ForStore("trackitdown", r.Seg(1));
            else if (r.Path == "/search/keyword") all = Catalogue.Search("trackitdown", r.Q("q"));
            else return Response.NotFound();
            double rate = Rate("GBP", cur);
            return Response.Html("TrackItDown", "<div class=\"trackList tracks\">" + string.Concat(PageOf(all, r.Page(), PageSize, out more).Select(t => T("<div class=\"track\" data-track-id=\"{id}\"><div class=\"heading\"><a href=\"/track/{id}\" class=\"title\">"
                + "<strong>{title} - {mix}</strong></a><a class=\"play\" href=\"http://previews.trackitdown.net/{id}.mp3\">play</a></div><div class=\"body\"><div class=\"art\"><a href=\"/track/{id}\"><img src=\"http://images.trackitdown.net/{id}.jpg\"></a></div>"
                + "<div class=\"artists\"><a>{artist}</a></div><span><a class=\"remixerName\">{remixer}</a><a class=\"labelName\">{label}</a><a class=\"genreName\">{genre}</a></span><p>Release Date: {date:yyyy-MM-dd}</p>", t, "trackitdown")
                + "<table class=\"tracklistFileFormats\"><tr><td class=\"formatType\">MP3 320kbs</td><td class=\"formatPrice\">" + Money(sym, t.Price * rate) + "</td></tr>"
                + (t.HasLossless ? "<tr><td class=\"formatType\">WAV</td><td class=\"formatPrice\">" + Money(sym, (t.Price + 0.8) * rate) + "</td></tr>" : "") + "</table></div></div>"))
                + "</div>" + (more ? "<a class=\"next\" href=\"" + H(WithPage(r, r.Page() + 1)) + "\">next</a>" : ""));
        }

        // ---- Traxsource: just-added listing, search, playlist resolve, track page, shop cart ----
        private Response Traxsource(Request r)
        {
            var t = Catalogue.Find(r.Q("tracks") ?? r.Seg(1));
            if (r.Path == "/scripts/playlist.php" && t != null)
                return Response.Xml(T("<r><data>[{mp3: \"http://preview.traxsource.com/files/previews/{id}.mp3\", image: \"http://static.traxsource.com/files/images/{id}.jpg\"}]</data></r>", t, "*"));
            if (r.Path == "/scripts/shopcart.php") return CartAdd((r.Q("bitrate") ?? "").Contains("stem") ? "traxsourcestems" : "traxsource", r, new[] { r.Q("track_id") }, r.Q("bitrate"), true);
            if (r.Path == "/cart" || r.Path == "/")
            {
                var view = CartView("traxsource", r, "$");
                view.Body = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(view.Body).Replace("<h1>", "<div class=\"user-dropdown\">My account</div><h1>"));
                return view;
            }
            if (r.Seg(0) == "track") return Detail(t, t == null ? "" : T("<link rel=\"image_src\" href=\"http://static.traxsource.com/files/images/{id}.jpg\">", t, "*"));
            List<CatalogueTrack> all;
            string store = r.Q("gf") == "28" ? "traxsourcestems" : "traxsource";
            bool listing = r.Path == "/just-added", more;
            if (listing) all = Catalogue.ForStore(store, r.Q("gf"));
            else if (r.Path == "/scripts/search.php" || r.Path == "/search") all = Catalogue.Search(store, r.Q("term"));
            else return Response.NotFound();
            string label = store == "traxsource" ? "<a>{label}</a>" : "<div><a>{label}</a></div>";
            var page = PageOf(all, r.Page(), PageSize, out more);
            if (page.Count == 0) return Response.Html("Traxsource", "<div class=\"no-results\">No tracks found</div>");
            return Response.Html("Traxsource", "<table class=\"ttl-trklist\">" + Rows(page, store, "<tr data-trid=\"{id}\"><td><div><img src=\"http://static.traxsource.com/scripts/image.php/44x44/{id}.jpg\"></div></td>"
                + "<td><a href=\"/track/{id}/{slug}\">{title}</a><span>{mix}</span></td><td><a>{artist}</a></td><td>" + label + "</td><td><div><a>{genre}</a></div></td><td>{date:yyyy-MM-dd}</td><td></td>"
                + "<td><a class=\"buy\" data-cart=\"{item_id: track_{id}, discr: 'track_id', track_id: {id}, title_id: '{rid}', title_clean: '{slug}'}\"><span class=\"price\">{price:$}</span></a></td></tr>")
                + "</table>" + (more ? "<div class=\"page-nums\"><a href=\"" + H(WithPage(r, r.Page() + 1)) + "\">" + (r.Page() + 1) + "</a></div>" : ""));
        }

        // ---- WhatPeoplePlay: release listings, release XML, search (POST), release page, cart ----
        private Response WhatPeoplePlay(Request r)
        {
            var first = Catalogue.Find(r.Seg(2));
            if (r.Seg(1) == "getReleaseList" && first != null)
            {
                var store = first.IsStem ? "wppstems" : "wpp";
                return Response.Xml(T("<release id=\"{id}\" cover=\"/img/large/{id}.jpg\">", first, store) + Rows(Catalogue.ReleaseOf(first, store), store, "<track toaid=\"{id}\" artist=\"{artist}\" title=\"{full}"
                    + (first.IsStem ? " (plus STEM)" : "") + "\" price=\"{price:}\"><split path=\"/samples/{id}.mp3\"/></track>") + "</release>");
            }
            if (r.Seg(1) == "addToCart") return CartAdd(first != null && first.IsStem ? "wppstems" : "wpp", r, new[] { r.Seg(2) }, r.Seg(2).StartsWith("w") ? "wav" : "mp3", true);
            if (r.Seg(0) == "profile") return CartView("wpp", r, "€");
            if (r.Seg(0) == "release") return Detail(Catalogue.Find(r.Seg(1)));
            List<List<CatalogueTrack>> all;
            int page = 1;
            string list = r.Seg(0) == "stems" ? "wppstems" : "wpp";
            if (r.Seg(6) == "items")
            {
                all = Catalogue.Releases(Catalogue.ForStore(list), list);
                if (r.Seg(8) == "page") int.TryParse(r.Seg(9), out page);
            }
            else if (r.Seg(1) == "releases")
            {
                all = Catalogue.Releases(Catalogue.Search("wpp", r.Q("search") ?? r.Seg(2)), "wpp");
                if (r.Seg(4) == "tunes") int.TryParse(r.Segments.Last(), out page);
            }
            else return Response.NotFound();
            bool more;
            int i = 0;
            return Response.Html("What People Play", string.Concat(PageOf(all, Math.Max(page, 1), PageSize, out more).Select(a => T("<div class=\"listItem" + (i++ % 2 == 1 ? " listItem_bgCol" : " ")
                + "\"><div class=\"headline\"><div class=\"headline_1\">{date:dd-MM-yyyy}</div><div class=\"headline_3\">" + H(string.Join(", ", a.Select(t => Catalogue.GenreOf(list, t).Name).Distinct())) + "</div></div>"
                + "<div class=\"col_1\"><div class=\"col_1_topDiv\"><div class=\"img\"><a href=\"#\"><img src=\"/img/medium/{id}.jpg\"></a></div><div class=\"text\"><a>{artist}</a><a>{release}</a><a>{label}</a></div></div></div>"
                + "<div class=\"col_2\"><div><p><a href=\"/release/{id}\">{release}</a></p></div></div><div class=\"foot\"><div class=\"playaddalltoplayer\"><a href=\"javascript:playRelease({id});\" onclick=\"playRelease('{id}');\">play</a></div></div></div>", a[0], list))));
        }
    }
}
