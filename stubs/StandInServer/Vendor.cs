// Stands in for the vendor's API and web pages (www.vendor-site.example: profile updates with in-app messages, login,
// AutoSync relay, sync packages, report upload, updates, exchange rates, geo-location, datasource configuration
// updates, feedback and newsletter forms) and for the sign-in service (Facebook: login, logout, share, profile, avatar).
// State is kept in memory; messages, rates, countries, accounts, configurations and update files come from the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace StandInServer
{
    public partial class StandIn
    {
        private class Instance { public string Id, Version, Country, Platform; public DateTime LastSeen; public int Actions, ProfileId = -1; public HashSet<string> Handed = new HashSet<string>(); }
        private class Profile { public int Id; public string FacebookId, Name, Email; public byte[] Package; public Dictionary<string, Queue<string>> Queues = new Dictionary<string, Queue<string>>(); }
        private class Account { public string Id, Name, Email; }

        private readonly Dictionary<string, Instance> _instances = new Dictionary<string, Instance>();
        private readonly List<Profile> _profiles = new List<Profile>();
        private readonly List<XElement> _messages = new List<XElement>();
        private readonly Dictionary<string, double> _rates = new Dictionary<string, double>();
        private readonly Dictionary<string, string> _countryCurrency = new Dictionary<string, string>();
        private readonly List<Account> _accounts = new List<Account>();
        private readonly Dictionary<string, Account> _tokens = new Dictionary<string, Account>();
        private readonly List<string> _formEntries = new List<string>();
        private string _country = "GB";
        private int _reports, _posts;

        private string VendorFile(string name) { return Path.Combine(DataDir, "vendor", name); }

        private void LoadVendorData()
        {
            _messages.AddRange(XDocument.Load(VendorFile("messages.xml")).Root.Elements("InAppMessage"));
            foreach (var l in File.ReadAllLines(VendorFile("tables.txt")).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split('|')))
            {
                if (l[0] == "rate") _rates[l[1]] = double.Parse(l[2], CultureInfo.InvariantCulture);
                if (l[0] == "country") _countryCurrency[l[1]] = l[2];
                if (l[0] == "geo") _country = l[1];
                if (l[0] == "account") _accounts.Add(new Account { Id = l[1], Name = l[2], Email = l.Length > 3 ? l[3] : "" });
            }
        }

        /// <summary>Units of currency `to` for one unit of `from`, from the stand-in's own rate table (0 when unknown).</summary>
        public double Rate(string from, string to)
        {
            return _rates.ContainsKey(from) && _rates.ContainsKey(to) ? _rates[to] / _rates[from] : 0;
        }

        private static string X(string s) { return System.Security.SecurityElement.Escape(s ?? ""); }

        private Instance Inst(string id)
        {
            Instance i;
            if (!_instances.TryGetValue(id ?? "", out i)) _instances[id ?? ""] = i = new Instance { Id = id };
            i.LastSeen = DateTime.Now;
            return i;
        }

        private Profile Prof(Request r)
        {
            int id;
            int.TryParse(r.Q("ProfileId"), out id);
            var p = _profiles.FirstOrDefault(o => o.Id == id);
            if (p != null && !string.IsNullOrEmpty(r.Q("InstanceId")) && !p.Queues.ContainsKey(r.Q("InstanceId"))) p.Queues[r.Q("InstanceId")] = new Queue<string>();
            return p;
        }

        private Response Vendor(Request r)
        {
            string path = r.Path.TrimEnd('/').ToLowerInvariant();
            switch (path)
            {
                case "/api/profileupdate": return ProfileUpdate(r);
                case "/api/login/facebook":
                {
                    if (string.IsNullOrEmpty(r.Q("FacebookUserId")) || string.IsNullOrEmpty(r.Q("Email")))
                        return Response.Xml("<LoginResult><ProfileId>-1</ProfileId><Error>" + (string.IsNullOrEmpty(r.Q("Email")) ? "MissingEmail" : "MissingUser") + "</Error></LoginResult>");
                    var p = _profiles.FirstOrDefault(o => o.FacebookId == r.Q("FacebookUserId"));
                    if (p == null) _profiles.Add(p = new Profile { Id = _profiles.Count + 1, FacebookId = r.Q("FacebookUserId") });
                    p.Name = r.Q("Name");
                    p.Email = r.Q("Email");
                    var inst = Inst(r.Q("InstanceId"));
                    foreach (var other in _profiles) other.Queues.Remove(inst.Id);
                    inst.ProfileId = p.Id;
                    p.Queues[inst.Id] = new Queue<string>();
                    return Response.Xml("<LoginResult><ProfileId>" + p.Id + "</ProfileId><ProfileName>" + X(p.Name) + "</ProfileName></LoginResult>");
                }
                case "/api/autosync/send":
                {
                    var p = Prof(r);
                    if (p == null) return Response.NotFound("unknown profile");
                    var others = p.Queues.Where(q => q.Key != r.Q("InstanceId")).ToList();
                    foreach (var q in others) q.Value.Enqueue(r.BodyText);
                    return Response.Xml("<AutoSyncResult><Success>true</Success><Delivered>" + others.Count + "</Delivered></AutoSyncResult>");
                }
                case "/api/autosync/receive":
                {
                    var p = Prof(r);
                    if (p == null) return Response.NotFound("unknown profile");
                    var queue = p.Queues[r.Q("InstanceId") ?? ""];
                    int max;
                    if (!int.TryParse(r.Q("Max"), out max) || max <= 0) max = int.MaxValue;
                    var sb = new StringBuilder();
                    while (queue.Count > 0 && max-- > 0) sb.Append("<Batch>" + X(queue.Dequeue()) + "</Batch>");
                    return Response.Xml("<AutoSyncBatches><Remaining>" + queue.Count + "</Remaining>" + sb + "</AutoSyncBatches>");
                }
                case "/api/sync/upload":
                {
                    var p = Prof(r);
                    if (p == null) return Response.NotFound("unknown profile");
                    p.Package = r.Body;
                    return Response.Xml("<SyncResult><Success>true</Success><Size>" + r.Body.Length + "</Size></SyncResult>");
                }
                case "/api/sync/download":
                {
                    var p = Prof(r);
                    if (p == null || p.Package == null) return Response.NotFound("no package for this profile");
                    return new Response { ContentType = "application/octet-stream", Body = p.Package };
                }
                case "/api/applicationreport":
                {
                    if (r.Body.Length < 2 || r.Body[0] != 'P' || r.Body[1] != 'K')
                        return Response.Xml("<ReportResult><Success>false</Success><Message>" + (r.Body.Length == 0 ? "The report was empty" : "The report is not a zip file") + "</Message></ReportResult>");
                    var dir = Path.Combine(DataDir, "reports");
                    Directory.CreateDirectory(dir);
                    var name = Path.GetFileName(r.Q("FileName") ?? "report.zip");
                    File.WriteAllBytes(Path.Combine(dir, ++_reports + "_" + Path.GetFileName(r.Q("InstanceId") ?? "unknown") + "_" + name), r.Body);
                    return Response.Xml("<ReportResult><Success>true</Success><Message>Report received, reference " + _reports + "</Message></ReportResult>");
                }
                case "/api/update/check":
                {
                    Version current;
                    if (!Version.TryParse(r.Q("Version") ?? "", out current)) return Response.Text("bad version", "text/plain", 400);
                    var best = UpdateFiles().Where(f => f.Item1 > current).OrderByDescending(f => f.Item1).FirstOrDefault();
                    if (best == null) return Response.Xml("<UpdateInfo><UpdateAvailable>false</UpdateAvailable><LatestVersion>" + current + "</LatestVersion></UpdateInfo>");
                    return Response.Xml("<UpdateInfo><UpdateAvailable>true</UpdateAvailable><LatestVersion>" + best.Item1 + "</LatestVersion><PackageUrl>http://www.vendor-site.example/api/Update/Package/"
                        + Path.GetFileName(best.Item2) + "</PackageUrl><PackageSize>" + new FileInfo(best.Item2).Length + "</PackageSize></UpdateInfo>");
                }
                case "/api/exchangerates":
                {
                    string b = (r.Q("Base") ?? "GBP").ToUpperInvariant();
                    if (!_rates.ContainsKey(b)) return Response.NotFound("unknown currency");
                    return Response.Xml("<ExchangeRates><Base>" + b + "</Base><Date>" + DateTime.Today.ToString("yyyy-MM-ddTHH:mm:ss") + "</Date>"
                        + string.Concat(_rates.Keys.Select(c => "<Rate Currency=\"" + c + "\">" + Rate(b, c).ToString("0.######", CultureInfo.InvariantCulture) + "</Rate>")) + "</ExchangeRates>");
                }
                case "/api/geolocation": return Response.Xml("<GeoLocation><CountryCode>" + _country + "</CountryCode></GeoLocation>");
                case "/api/geolocation/currency":
                {
                    string c;
                    return _countryCurrency.TryGetValue((r.Q("Country") ?? "").ToUpperInvariant(), out c) ? Response.Xml("<Currency>" + c + "</Currency>") : Response.NotFound("unknown country");
                }
                case "/api/datasourceconfig/updates": return ConfigUpdates(r);
                case "/api/admin/inappmessage":
                    _messages.Add(XElement.Parse(r.BodyText));
                    return Response.Xml("<Queued>true</Queued>");
                case "/getfeedback": return VendorForm(r, "Feedback", "Tell us what you think", "EmailAddress", "Message");
                case "/newslettersignup": return VendorForm(r, "Newsletter", "Sign up for the newsletter", "EmailAddress", "Name");
                case "/support": return Response.Html("Support", "<h1>Support / FAQs</h1><p>Questions and answers about the program.</p>");
                case "/assets/legal/eula.txt": return Response.Text("Licence agreement\n", "text/plain; charset=utf-8");
                case "/assets/legal/privacy.txt": return Response.Text("Privacy policy\n", "text/plain; charset=utf-8");
                case "/assets/legal/terms.txt": return Response.Text("Terms and conditions\n", "text/plain; charset=utf-8");
            }
            if (path.StartsWith("/api/update/package/"))
            {
                var file = UpdateFiles().FirstOrDefault(f => Path.GetFileName(f.Item2).Equals(r.Segments.Last(), StringComparison.OrdinalIgnoreCase));
                return file == null ? Response.NotFound("no such package") : new Response { ContentType = "application/octet-stream", Body = File.ReadAllBytes(file.Item2) };
            }
            if (path.StartsWith("/inappmessaging/"))
            {
                var m = _messages.FirstOrDefault(e => (string)e.Element("MessageID") + ".html" == r.Segments.Last());
                if (m == null) return Response.NotFound("no such message");
                return Response.Html((string)m.Element("Title") ?? "Message", "<h1>" + H((string)m.Element("Title")) + "</h1><p>" + H((string)m.Element("Text")) + "</p>"
                    + string.Concat(m.Descendants("InAppMessageActionButton").Select(b => "<a class=\"action\" href=\"" + H((string)b.Element("URL")) + "\">" + H((string)b.Element("Label")) + "</a> ")));
            }
            if (path.StartsWith("/application/")) return Response.Html("Vendor site", "<h1>Vendor site</h1><p>Version " + H(r.Seg(1)) + " on " + H(r.Seg(2)) + "</p>");
            if (path == "" || path == "/news") return Response.Html("Vendor site", "<h1>News</h1><p>The latest version is " + (UpdateFiles().Select(f => f.Item1).OrderByDescending(v => v).FirstOrDefault()?.ToString() ?? "the one you have") + ".</p>");
            return Response.NotFound();
        }

        private List<Tuple<Version, string>> UpdateFiles()
        {
            var dir = Path.Combine(DataDir, "updates");
            var list = new List<Tuple<Version, string>>();
            if (!Directory.Exists(dir)) return list;
            foreach (var f in Directory.GetFiles(dir))
            {
                Version v;
                if (Version.TryParse(Path.GetFileNameWithoutExtension(f), out v)) list.Add(Tuple.Create(v, f));
            }
            return list;
        }

        private Response ProfileUpdate(Request r)
        {
            if (string.IsNullOrEmpty(r.Q("InstanceId"))) return Response.Text("InstanceId missing", "text/plain", 400);
            var inst = Inst(r.Q("InstanceId"));
            inst.Version = r.Q("Version");
            inst.Country = r.Q("Country");
            inst.Platform = r.Q("Platform");
            inst.Actions += (r.Q("Actions") ?? "").Split('\n').Count(a => a.Trim().Length > 0);
            var p = _profiles.FirstOrDefault(o => o.Id == inst.ProfileId);
            var sb = new StringBuilder("<ProfileUpdatePiggybackResponse><RemoteAppProfile><ProfileId>" + (p == null ? -1 : p.Id) + "</ProfileId><ProfileName>" + X(p == null ? "" : p.Name)
                + "</ProfileName><InstanceCount>" + (p == null ? 0 : _instances.Values.Count(i => i.ProfileId == p.Id)) + "</InstanceCount></RemoteAppProfile><InAppMessages>");
            foreach (var m in _messages.Where(m => inst.Handed.Add((string)m.Element("MessageID"))))
            {
                var copy = new XElement(m);
                copy.Elements().Where(e => e.Name == "Title" || e.Name == "Text").Remove();
                sb.Append(copy.ToString(SaveOptions.DisableFormatting));
            }
            return Response.Xml(sb.Append("</InAppMessages></ProfileUpdatePiggybackResponse>").ToString());
        }

        private Response ConfigUpdates(Request r)
        {
            var info = XDocument.Parse(r.Q("info") ?? "<x/>");
            var sent = new Dictionary<string, long>();
            foreach (var item in info.Descendants("item"))
                sent[item.Element("key").Value.Trim()] = long.Parse(item.Element("value").Value.Trim());
            var sb = new StringBuilder("<ArrayOfTrackDatasourceConfig>");
            var dir = Path.Combine(DataDir, "configs");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.xml"))
                {
                    var c = XDocument.Load(f).Root;
                    string name = (string)c.Element("Name");
                    if (name != null && sent.ContainsKey(name) && (long)c.Element("ConfigurationVersion") > sent[name])
                        sb.Append(new XElement("TrackDatasourceConfig", c.Attributes().Where(a => !a.IsNamespaceDeclaration), c.Nodes()).ToString(SaveOptions.DisableFormatting));
                }
            return Response.Xml(sb.Append("</ArrayOfTrackDatasourceConfig>").ToString());
        }

        private Response VendorForm(Request r, string title, string heading, params string[] fields)
        {
            if (r.Method == "POST" && fields.Any(f => r.Form[f] != null))
            {
                _formEntries.Add(title + ": " + string.Join(", ", fields.Select(f => f + "=" + r.Q(f))));
                return Response.Html(title, "<h1>Thank you</h1><p class=\"result\">" + H(title) + " received (" + _formEntries.Count(e => e.StartsWith(title)) + ").</p>");
            }
            return Response.Html(title, "<h1>" + H(heading) + "</h1><form method=\"post\">" + string.Concat(fields.Select(f => "<label>" + f + " <input name=\"" + f + "\" value=\"" + H(r.Q(f)) + "\"></label><br>"))
                + "<input type=\"submit\" value=\"Send\"></form>");
        }

        // ---- sign-in service (Facebook) ----

        /// <summary>A real address (https://host/path) as the same address on this server (/host/path), for redirects.</summary>
        private static string Local(string url)
        {
            Uri u;
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out u) ? "/" + u.Host + u.PathAndQuery + u.Fragment : "/www.facebook.com/connect/login_success.html";
        }

        private Response Facebook(Request r, string host)
        {
            string back = r.Q("redirect_uri") ?? "https://www.facebook.com/connect/login_success.html";
            if (host == "graph.facebook.com")
            {
                // Here a picture request returns the PNG bytes directly for a known account and
                // 404 otherwise, while the Graph API by default answers with a redirect to the
                // image.
                if (r.Seg(1) == "picture")
                    return _accounts.Any(a => a.Id == r.Seg(0)) ? new Response { ContentType = "image/png", Body = File.ReadAllBytes(Path.Combine(DataDir, "avatar.png")) } : Response.NotFound();
                Account acc;
                // Only the path me is served here, and the email is returned whenever the account
                // has one, with no fields parameter read, which the Graph API needs before it
                // includes email.
                if (r.Seg(0) != "me" || !_tokens.TryGetValue(r.Q("access_token") ?? "", out acc))
                    return Response.Text("{\"error\":{\"message\":\"Invalid OAuth access token.\",\"type\":\"OAuthException\",\"code\":190}}", "application/json", 400);
                return Response.Json("{\"id\":" + J(acc.Id) + ",\"name\":" + J(acc.Name) + (acc.Email.Length > 0 ? ",\"email\":" + J(acc.Email) : "") + "}");
            }
            switch (r.Path)
            {
                // This dialog needs no client_id and takes any redirect_uri, while Facebook
                // rejects a login request without a registered app and redirect address.
                case "/dialog/oauth":
                    return Response.Html("Log in", "<h1>Log in</h1><form method=\"get\" action=\"oauth_submit\"><input type=\"hidden\" name=\"redirect_uri\" value=\"" + H(back) + "\"><select name=\"account\">"
                        + string.Concat(_accounts.Select(a => "<option value=\"" + H(a.Id) + "\">" + H(a.Name) + "</option>")) + "</select><button name=\"action\" value=\"login\">Log in</button><button name=\"action\" value=\"cancel\">Cancel</button></form>");
                case "/dialog/oauth_submit":
                {
                    if (r.Q("action") != "login") return Response.Redirect(Local(back + "?error=access_denied&error_reason=user_denied&error_description=Permissions+error"));
                    var acc = _accounts.FirstOrDefault(a => a.Id == r.Q("account")) ?? _accounts.First();
                    // This token never expires, whatever expires_in says; it stays valid until
                    // logout.php removes it.
                    string token = "TOKEN" + Guid.NewGuid().ToString("N");
                    _tokens[token] = acc;
                    return Response.Redirect(Local(back + "#access_token=" + token + "&expires_in=5183999"));
                }
                case "/connect/login_success.html": return Response.Html("Success", "<p>Success</p>");
                case "/logout.php":
                    _tokens.Remove(r.Q("access_token") ?? "");
                    return Response.Redirect(Local(r.Q("next")));
                case "/dialog/feed":
                    return Response.Html("Share", "<h1>Share</h1><p class=\"name\">" + H(r.Q("name")) + "</p><p class=\"link\"><a href=\"" + H(r.Q("link")) + "\">" + H(r.Q("link"))
                        + "</a></p><form method=\"get\" action=\"feed_submit\"><input type=\"hidden\" name=\"redirect_uri\" value=\"" + H(back) + "\"><button>Share</button></form>");
                case "/dialog/feed_submit": return Response.Redirect(Local(back + "?post_id=" + ++_posts));
                case "/vendorsite": return Response.Html("Vendor site", "<h1>Vendor site</h1><p>Fan page.</p>");
            }
            return Response.NotFound();
        }
    }
}
