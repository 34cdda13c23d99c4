/*
 * Stand-in for the iCloud, web.de and Google CardDAV/CalDAV servers and for Google's sign-in
 * endpoints. It serves a data folder: USER/password, USER/addressbooks/BOOK/*.vcf,
 * USER/calendars/CAL/*.ics and USER/photos/*. A folder's name is its display name; a calendar
 * supports the components (VEVENT, VTODO) that its files hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Servers
{
    public class StubServer
    {
        static readonly XNamespace D = "DAV:";
        static readonly XNamespace Card = "urn:ietf:params:xml:ns:carddav";
        static readonly XNamespace Cal = "urn:ietf:params:xml:ns:caldav";
        static readonly XNamespace CS = "http://calendarserver.org/ns/";

        private readonly string dataDir;
        private readonly HttpListener listener = new HttpListener();
        // code, access token and refresh token, each mapped to its user
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();

        public int Port { get; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        public StubServer(string dataDir, int port)
        {
            this.dataDir = dataDir;
            Port = port;
            listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    try
                    {
                        Handle(ctx);
                    }
                    catch (Exception e)
                    {
                        Reply(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        /// <summary>
        /// Makes every access token issued so far refused; refresh tokens stay good.
        /// </summary>
        public void RevokeAccessTokens()
        {
            lock (accessTokens)
            {
                accessTokens.Clear();
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest rq = ctx.Request;
            string body = new StreamReader(rq.InputStream, Encoding.UTF8).ReadToEnd();
            string path = Uri.UnescapeDataString(rq.Url.AbsolutePath);
            string[] segs = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (path == "/authorize")
            {
                // This stub signs in whoever login_hint names, with no sign-in or consent page and
                // no check of client_id, while Google's authorize endpoint makes the user sign in
                // and approve before it redirects.
                string user = rq.QueryString["login_hint"] ?? "";
                if (user == "" || !Directory.Exists(Path.Combine(dataDir, user)))
                {
                    Reply(ctx, 400, "text/plain", Encoding.UTF8.GetBytes("unknown user"));
                    return;
                }
                string code = Issue(codes, user);
                string uri = rq.QueryString["redirect_uri"];
                uri += (uri.Contains("?") ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(rq.QueryString["state"] ?? "");
                Reply(ctx, 302, "text/plain", null, uri);
                return;
            }
            if (path == "/token")
            {
                Token(ctx, ParseForm(body));
                return;
            }
            if (path == "/revoke")
            {
                // Any call here drops the access tokens of all users, whatever token it names,
                // while Google's revoke endpoint revokes only the token it is given.
                RevokeAccessTokens();
                Reply(ctx, 200, "text/plain", null);
                return;
            }
            bool photo = segs.Length == 3 && segs[1] == "photos" && rq.HttpMethod == "GET";
            string me = photo ? segs[0] : Authenticate(rq.Headers["Authorization"]);
            if (me == null)
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"stub\"");
                Reply(ctx, 401, "text/plain", Encoding.UTF8.GetBytes("Unauthorized"));
                return;
            }
            if (path.TrimEnd('/') == "/.well-known/carddav")
            {
                Reply(ctx, 301, "text/plain", null, "/" + me + "/");
                return;
            }
            if (segs.Length > 0 && segs[0] != me)
            {
                Reply(ctx, 403, "text/plain", null);
                return;
            }
            string fs = Path.Combine(new[] { dataDir }.Concat(segs).ToArray());
            if (segs.Length > 0 && !File.Exists(fs) && !Directory.Exists(fs))
            {
                Reply(ctx, 404, "text/plain", null);
                return;
            }
            XDocument req = body.Trim() == "" ? null : XDocument.Parse(body);
            if (rq.HttpMethod == "GET" && File.Exists(fs))
            {
                Reply(ctx, 200, ContentType(fs), File.ReadAllBytes(fs));
            }
            else if (rq.HttpMethod == "PROPFIND")
            {
                List<XName> wanted = req?.Descendants(D + "prop").FirstOrDefault()?.Elements().Select(e => e.Name).ToList();
                List<XElement> res = new List<XElement> { Response(me, segs, wanted) };
                if (rq.Headers["Depth"] == "1" && Directory.Exists(fs) && segs.Length > 0)
                {
                    foreach (string child in Directory.GetFileSystemEntries(fs).OrderBy(c => c))
                    {
                        string name = Path.GetFileName(child);
                        if (segs.Length != 1 || name == "addressbooks" || name == "calendars")
                        {
                            res.Add(Response(me, segs.Concat(new[] { name }).ToArray(), wanted));
                        }
                    }
                }
                MultiStatus(ctx, res);
            }
            else if (rq.HttpMethod == "REPORT" && segs.Length == 3 && req != null)
            {
                Report(ctx, me, segs, fs, req);
            }
            else
            {
                // Writes such as PUT, DELETE and MKCOL get 405 from this stub, whereas CardDAV and
                // CalDAV servers accept them to store and remove contacts and events.
                Reply(ctx, 405, "text/plain", null);
            }
        }

        /// <summary>
        /// addressbook-query and calendar-query answer every file of the collection (a calendar
        /// query only those holding the components it filters on); addressbook-multiget answers
        /// the hrefs it names.
        /// </summary>
        private void Report(HttpListenerContext ctx, string me, string[] segs, string dir, XDocument req)
        {
            List<XName> wanted = req.Descendants(D + "prop").FirstOrDefault()?.Elements().Select(e => e.Name).ToList();
            List<XElement> res = new List<XElement>();
            if (req.Root.Name.LocalName == "addressbook-multiget")
            {
                foreach (XElement href in req.Root.Elements(D + "href"))
                {
                    string name = Uri.UnescapeDataString(href.Value.TrimEnd('/').Split('/').Last());
                    if (File.Exists(Path.Combine(dir, name)))
                    {
                        res.Add(Response(me, segs.Concat(new[] { name }).ToArray(), wanted));
                    }
                    else
                    {
                        res.Add(new XElement(D + "response", new XElement(D + "href", href.Value),
                            new XElement(D + "status", "HTTP/1.1 404 Not Found")));
                    }
                }
            }
            else
            {
                // Only the comp-filter names are used; time-range, prop-filter and text-match
                // conditions, and an addressbook-query's filters, are ignored here, whereas a real
                // CalDAV or CardDAV server applies them.
                List<string> comps = req.Descendants(Cal + "comp-filter").Select(c => (string)c.Attribute("name"))
                    .Where(n => n != "VCALENDAR").ToList();
                foreach (string file in Directory.GetFiles(dir).OrderBy(f => f))
                {
                    string text = File.ReadAllText(file);
                    if (comps.All(c => text.Contains("BEGIN:" + c)))
                    {
                        res.Add(Response(me, segs.Concat(new[] { Path.GetFileName(file) }).ToArray(), wanted));
                    }
                }
            }
            MultiStatus(ctx, res);
        }

        /// <summary>
        /// One multistatus response: the wanted properties (all when wanted is null) that the
        /// resource has, and a 404 propstat for those it lacks.
        /// </summary>
        private XElement Response(string me, string[] segs, List<XName> wanted)
        {
            string fs = Path.Combine(new[] { dataDir }.Concat(segs).ToArray());
            bool file = File.Exists(fs);
            string href = "/" + string.Join("/", segs.Select(s => Uri.EscapeUriString(s))) + (file || segs.Length == 0 ? "" : "/");
            List<XElement> props = new List<XElement>
            {
                new XElement(D + "current-user-principal", new XElement(D + "href", "/" + me + "/"))
            };
            if (file)
            {
                string text = File.ReadAllText(fs);
                props.Add(new XElement(D + "resourcetype"));
                props.Add(new XElement(D + "getetag", ETag(text)));
                props.Add(new XElement(D + "getlastmodified", File.GetLastWriteTimeUtc(fs).ToString("R")));
                props.Add(new XElement(D + "getcontenttype", ContentType(fs)));
                props.Add(new XElement(segs[1] == "calendars" ? Cal + "calendar-data" : Card + "address-data", text));
            }
            else if (segs.Length == 0)
            {
                props.Add(new XElement(D + "resourcetype", new XElement(D + "collection")));
            }
            else if (segs.Length == 1)
            {
                props.Add(new XElement(D + "resourcetype", new XElement(D + "collection"), new XElement(D + "principal")));
                props.Add(new XElement(D + "displayname", segs[0]));
                props.Add(new XElement(Card + "addressbook-home-set", new XElement(D + "href", href + "addressbooks/")));
                props.Add(new XElement(Cal + "calendar-home-set", new XElement(D + "href", href + "calendars/")));
            }
            else
            {
                XElement type = new XElement(D + "resourcetype", new XElement(D + "collection"));
                props.Add(type);
                props.Add(new XElement(D + "displayname", segs.Last()));
                if (segs.Length == 3)
                {
                    string[] files = Directory.GetFiles(fs).OrderBy(f => f).ToArray();
                    string all = string.Concat(files.Select(f => Path.GetFileName(f) + ETag(File.ReadAllText(f))));
                    props.Add(new XElement(CS + "getctag", ETag(all)));
                    props.Add(new XElement(D + "getlastmodified", Directory.GetLastWriteTimeUtc(fs).ToString("R")));
                    if (segs[1] == "calendars")
                    {
                        type.Add(new XElement(Cal + "calendar"));
                        string text = string.Concat(files.Select(File.ReadAllText));
                        string[] kinds = new[] { "VEVENT", "VTODO" }.Where(k => text.Contains("BEGIN:" + k)).ToArray();
                        props.Add(new XElement(Cal + "supported-calendar-component-set",
                            (kinds.Length == 0 ? new[] { "VEVENT" } : kinds).Select(k => new XElement(Cal + "comp", new XAttribute("name", k)))));
                    }
                    else
                    {
                        type.Add(new XElement(Card + "addressbook"));
                    }
                }
            }
            List<XElement> found = wanted == null ? props : props.Where(p => wanted.Contains(p.Name)).ToList();
            XElement response = new XElement(D + "response", new XElement(D + "href", href),
                new XElement(D + "propstat", new XElement(D + "prop", found), new XElement(D + "status", "HTTP/1.1 200 OK")));
            List<XName> missing = wanted == null ? new List<XName>() : wanted.Where(w => !props.Any(p => p.Name == w)).ToList();
            if (missing.Count > 0)
            {
                response.Add(new XElement(D + "propstat", new XElement(D + "prop", missing.Select(m => new XElement(m))),
                    new XElement(D + "status", "HTTP/1.1 404 Not Found")));
            }
            return response;
        }

        /// <summary>
        /// Turns a code (authorization_code) or a refresh token (refresh_token) into tokens.
        /// </summary>
        private void Token(HttpListenerContext ctx, Dictionary<string, string> form)
        {
            string grant = form.ContainsKey("grant_type") ? form["grant_type"] : "";
            string user = null;
            string json;
            // Unlike Google's token endpoint, no client_id, client_secret or redirect_uri is
            // checked here; only the grant type and the code or refresh token count.
            if (grant == "authorization_code" && form.ContainsKey("code"))
            {
                user = Take(codes, form["code"], true);
            }
            else if (grant == "refresh_token" && form.ContainsKey("refresh_token"))
            {
                user = Take(refreshTokens, form["refresh_token"], false);
            }
            if (user == null)
            {
                Reply(ctx, 400, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"invalid_grant\"}"));
                return;
            }
            json = "{\"access_token\":\"" + Issue(accessTokens, user) + "\",";
            if (grant == "authorization_code")
            {
                json += "\"refresh_token\":\"" + Issue(refreshTokens, user) + "\",";
            }
            // expires_in promises an hour, but tokens from this stub never expire and stop working
            // only when RevokeAccessTokens clears them, whereas Google access tokens lapse after
            // that hour.
            json += "\"expires_in\":3600,\"token_type\":\"Bearer\"}";
            Reply(ctx, 200, "application/json", Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// The user that a Basic header's password or a Bearer token belongs to, or null.
        /// </summary>
        private string Authenticate(string header)
        {
            if (header == null)
            {
                return null;
            }
            if (header.StartsWith("Bearer "))
            {
                return Take(accessTokens, header.Substring(7).Trim(), false);
            }
            if (header.StartsWith("Basic "))
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                int colon = pair.IndexOf(':');
                string user = colon < 0 ? "" : pair.Substring(0, colon);
                string file = Path.Combine(dataDir, user, "password");
                if (user != "" && File.Exists(file) && File.ReadAllText(file).Trim() == pair.Substring(colon + 1))
                {
                    return user;
                }
            }
            return null;
        }

        private static string Issue(Dictionary<string, string> map, string user)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (map)
            {
                map[token] = user;
            }
            return token;
        }

        private static string Take(Dictionary<string, string> map, string key, bool remove)
        {
            lock (map)
            {
                string user;
                if (!map.TryGetValue(key, out user))
                {
                    return null;
                }
                if (remove)
                {
                    map.Remove(key);
                }
                return user;
            }
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2)
                {
                    form[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
                }
            }
            return form;
        }

        private static string ETag(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                return "\"" + BitConverter.ToString(hash).Replace("-", "").ToLower() + "\"";
            }
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLower())
            {
                case ".vcf": return "text/vcard; charset=utf-8";
                case ".ics": return "text/calendar; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }

        private static void MultiStatus(HttpListenerContext ctx, List<XElement> responses)
        {
            XElement root = new XElement(D + "multistatus", new XAttribute(XNamespace.Xmlns + "d", D),
                new XAttribute(XNamespace.Xmlns + "card", Card), new XAttribute(XNamespace.Xmlns + "cal", Cal),
                new XAttribute(XNamespace.Xmlns + "cs", CS), responses);
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root.ToString(SaveOptions.DisableFormatting);
            Reply(ctx, 207, "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(xml));
        }

        private static void Reply(HttpListenerContext ctx, int status, string type, byte[] data, string location = null)
        {
            HttpListenerResponse r = ctx.Response;
            r.StatusCode = status;
            r.ContentType = type;
            if (location != null)
            {
                r.RedirectLocation = location;
            }
            data = data ?? new byte[0];
            r.ContentLength64 = data.Length;
            r.OutputStream.Write(data, 0, data.Length);
            r.Close();
        }
    }
}
