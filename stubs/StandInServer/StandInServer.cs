// Stands in for every outside server the program talks to (music stores, their preview and cover hosts, the vendor's
// API and web pages, the sign-in service). The program sends `scheme://host/path?query` as
// `http://127.0.0.1:PORT/host/path?query`; the first path segment picks the server played. Start:
// `mono StandInServer.exe --port 8088 --data <folder>`, or host it in-process with Start(port, dataDir) / Stop().
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace StandInServer
{
    public class Request
    {
        public string Method, Host, Path, RawQuery, Session;
        public string[] Segments;
        public NameValueCollection Query, Form;
        public byte[] Body;
        public string BodyText { get { return Encoding.UTF8.GetString(Body); } }

        public string Q(string name)
        {
            return Query[name] ?? Form[name] ?? Query.AllKeys.Concat(Form.AllKeys)
                .Where(k => k != null && k.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(k => Query[k] ?? Form[k]).FirstOrDefault();
        }

        public string Seg(int i)
        {
            return i < Segments.Length ? Segments[i] : "";
        }

        public int Page(string name = "page")
        {
            int n;
            return int.TryParse(Q(name), out n) && n > 0 ? n : 1;
        }
    }

    public class Response
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public byte[] Body = new byte[0];
        public string Location;

        public static Response Text(string text, string type = "text/html; charset=utf-8", int status = 200)
        {
            return new Response { Body = Encoding.UTF8.GetBytes(text), ContentType = type, Status = status };
        }

        public static Response Html(string title, string body)
        {
            return Text("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + StandIn.H(title) + "</title></head><body>" + body + "</body></html>");
        }

        public static Response Xml(string xml) { return Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + xml, "text/xml; charset=utf-8"); }
        public static Response Json(string json) { return Text(json, "application/json; charset=utf-8"); }
        public static Response NotFound(string why = "not found") { return Text(why, "text/plain; charset=utf-8", 404); }
        public static Response Redirect(string url) { return new Response { Status = 302, Location = url }; }
    }

    public partial class StandIn
    {
        private HttpListener _listener;
        private Thread _thread;
        private readonly object _lock = new object();
        public string DataDir { get; private set; }
        public int Port { get; private set; }
        public Catalogue Catalogue { get; private set; }

        public static void Main(string[] args)
        {
            int port = 8088;
            string data = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--data") data = args[i + 1];
            }
            var server = new StandIn();
            server.Start(port, data);
            Console.WriteLine("Stand-in server on http://127.0.0.1:" + port + "/ with data " + System.IO.Path.GetFullPath(data));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port, string dataDir)
        {
            Port = port;
            DataDir = System.IO.Path.GetFullPath(dataDir);
            Catalogue = new Catalogue(DataDir);
            LoadVendorData();
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "StandInServer" };
            _thread.Start();
        }

        public void Stop()
        {
            var l = _listener;
            _listener = null;
            if (l != null) l.Close();
        }

        private void Loop()
        {
            while (_listener != null)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            Response res;
            try
            {
                var req = Parse(ctx);
                // All dispatching shares one lock, so requests are answered one at a time, whereas
                // the real servers answer concurrently.
                lock (_lock)
                {
                    res = Dispatch(req);
                }
                var cookie = ctx.Request.Cookies["standin_session"];
                if (cookie == null) ctx.Response.AppendHeader("Set-Cookie", "standin_session=" + req.Session + "; path=/");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                res = Response.Text(e.Message, "text/plain; charset=utf-8", 500);
            }
            try
            {
                ctx.Response.StatusCode = res.Status;
                ctx.Response.ContentType = res.ContentType;
                if (res.Location != null) ctx.Response.RedirectLocation = res.Location;
                ctx.Response.ContentLength64 = res.Body.Length;
                if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(res.Body, 0, res.Body.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        private static Request Parse(HttpListenerContext ctx)
        {
            string raw = ctx.Request.RawUrl;
            int q = raw.IndexOf('?');
            string path = q < 0 ? raw : raw.Substring(0, q);
            var segs = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            var body = new MemoryStream();
            if (ctx.Request.HasEntityBody) ctx.Request.InputStream.CopyTo(body);
            var req = new Request
            {
                Method = ctx.Request.HttpMethod,
                Host = segs.Length > 0 ? segs[0].ToLowerInvariant() : "",
                Segments = segs.Skip(1).ToArray(),
                RawQuery = q < 0 ? "" : raw.Substring(q + 1),
                Body = body.ToArray()
            };
            int slash = path.IndexOf('/', 1);
            req.Path = slash < 0 ? "/" : path.Substring(slash);
            req.Query = HttpUtility.ParseQueryString(req.RawQuery);
            req.Form = (ctx.Request.ContentType ?? "").Contains("form-urlencoded") ? HttpUtility.ParseQueryString(req.BodyText) : new NameValueCollection();
            var cookie = ctx.Request.Cookies["standin_session"];
            req.Session = cookie != null ? cookie.Value : Guid.NewGuid().ToString("N");
            return req;
        }

        private Response Dispatch(Request r)
        {
            string host = r.Host.StartsWith("www.") ? r.Host.Substring(4) : r.Host;
            if (host == "vendor-site.example" || host == "musicfinder.example") return Vendor(r);
            if (host.EndsWith("facebook.com")) return Facebook(r, host);
            string ext = System.IO.Path.GetExtension(r.Segments.LastOrDefault() ?? "").ToLowerInvariant();
            // Any .mp3, .jpg, .jpeg or .png path is answered here for every host except the vendor
            // and Facebook ones. This check comes before the store handlers, so they never see
            // such requests.
            if (ext == ".mp3" || ext == ".jpg" || ext == ".jpeg" || ext == ".png") return Media(r, ext);
            switch (host)
            {
                case "bandcamp.com": return Bandcamp(r);
                case "beatport.com": return Beatport(r);
                case "bleep.com": return Bleep(r);
                case "boomkat.com": return Boomkat(r);
                case "dubseed.com": return Dubseed(r);
                case "junodownload.com": return Juno(r);
                case "api.soundcloud.com": return Soundcloud(r);
                case "soundeo.com": return Soundeo(r);
                case "trackitdown.net": return TrackItDown(r);
                case "traxsource.com": return Traxsource(r);
                case "whatpeopleplay.com": return WhatPeoplePlay(r);
            }
            if (host.EndsWith(".bandcamp.com")) return BandcampArtist(r, host.Substring(0, host.Length - ".bandcamp.com".Length));
            return Response.NotFound("no stand-in for host " + r.Host);
        }

        // ---- preview audio and cover images: the track is the first number of the file name ----

        private Response Media(Request r, string ext)
        {
            var t = Catalogue.Find(r.Segments.Last());
            if (t == null) return Response.NotFound("no such track");
            if (ext == ".mp3") return new Response { ContentType = "audio/mpeg", Body = Mp3(t) };
            // Every .png is the same avatar.png and every .jpg or .jpeg the same cover.jpg,
            // whatever track the name picks, where a real cover host serves each release's own
            // image.
            if (ext == ".png") return new Response { ContentType = "image/png", Body = File.ReadAllBytes(System.IO.Path.Combine(DataDir, "avatar.png")) };
            return new Response { ContentType = "image/jpeg", Body = File.ReadAllBytes(System.IO.Path.Combine(DataDir, "cover.jpg")) };
        }

        /// <summary>Eight seconds of silent MPEG-1 layer III frames (128 kbit/s, 44.1 kHz) with an ID3v1 tag naming the track.</summary>
        private static byte[] Mp3(CatalogueTrack t)
        {
            var ms = new MemoryStream();
            var frame = new byte[417];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0xC0;
            for (int i = 0; i < 306; i++) ms.Write(frame, 0, frame.Length);
            var tag = new byte[128];
            Action<string, int, int> put = (s, at, len) => { var b = Encoding.ASCII.GetBytes(s ?? ""); Array.Copy(b, 0, tag, at, Math.Min(len, b.Length)); };
            put("TAG", 0, 3); put(t.FullTitle, 3, 30); put(t.Artist, 33, 30); put(t.Release, 63, 30);
            put(t.ReleaseDate.Year.ToString(), 93, 4); put("Preview " + t.Id, 97, 30); tag[127] = 255;
            ms.Write(tag, 0, tag.Length);
            return ms.ToArray();
        }

        // ---- carts: one per store and session cookie ----

        private readonly Dictionary<string, List<string>> _carts = new Dictionary<string, List<string>>();

        private List<string> Cart(string store, Request r)
        {
            List<string> cart;
            if (!_carts.TryGetValue(store + "|" + r.Session, out cart)) _carts[store + "|" + r.Session] = cart = new List<string>();
            return cart;
        }

        /// <summary>Adds catalogue numbers (each naming a catalogue track by its first number) with a format to the session's cart.</summary>
        private Response CartAdd(string store, Request r, IEnumerable<string> catNumbers, string format, bool json)
        {
            var added = new List<string>();
            foreach (var cat in catNumbers)
            {
                var t = Catalogue.Find(cat);
                if (t == null || !Catalogue.ForStore(store).Contains(t)) continue;
                Cart(store, r).Add(t.Id + "|" + (string.IsNullOrEmpty(format) ? "mp3" : format));
                added.Add(t.Artist + " - " + t.FullTitle);
            }
            if (json) return Response.Json("{\"success\":" + (added.Count > 0 ? "true" : "false") + ",\"added\":" + added.Count + ",\"items\":" + Cart(store, r).Count + "}");
            return added.Count == 0 ? Response.NotFound("no such track") : Response.Html("Added to cart", "<p class=\"added\">Added: " + H(string.Join(", ", added)) + "</p>");
        }

        /// <summary>The cart page: signed in (the stand-in keeps no accounts), one row per item, and the total.</summary>
        private Response CartView(string store, Request r, string currency)
        {
            var sb = new StringBuilder("<div class=\"account\"><a class=\"top-menu-logout\" href=\"/logout\">Log out</a> <a href=\"/profile\">Profile</a></div><h1>Your cart</h1><table class=\"cart\">");
            double total = 0;
            foreach (var item in Cart(store, r))
            {
                var p = item.Split('|');
                var t = Catalogue.Get(int.Parse(p[0]));
                double price = p[1].Contains("wav") || p[1].Contains("lossless") ? t.Price + 0.5 : t.Price;
                total += price;
                sb.Append("<tr><td class=\"artist\">" + H(t.Artist) + "</td><td class=\"title\">" + H(t.FullTitle) + "</td><td class=\"format\">" + H(p[1]) + "</td><td class=\"price\">" + Money(currency, price) + "</td></tr>");
            }
            sb.Append("</table><p class=\"count\">" + Cart(store, r).Count + " item(s)</p><p class=\"total\">Total " + Money(currency, total) + "</p>");
            return Response.Html("Cart", sb.ToString());
        }

        // ---- helpers ----

        public static string H(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(s ?? "", "&(?!\\s)", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        public static string J(string s)
        {
            return Newtonsoft.Json.JsonConvert.ToString(s ?? "");
        }

        public static string Money(string symbol, double price)
        {
            return symbol + price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>One page of a list (1-based), and whether another page follows.</summary>
        public static List<T> PageOf<T>(List<T> all, int page, int size, out bool more)
        {
            more = all.Count > page * size;
            return all.Skip((page - 1) * size).Take(size).ToList();
        }

        public const int PageSize = 4;
    }
}
