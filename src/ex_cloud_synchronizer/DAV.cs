/*
 * CardDAV/CalDAV client for iCloud, web.de and Google. Discovery walks current-user-principal,
 * the home sets and the collections in each home; Get lists one collection. Replies are parsed
 * with CardDavParser. The service addresses come from environment variables, read when a DAV is
 * made, and default to the real services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using CardDav;
using CardDav.Card;
using Newtonsoft.Json.Linq;

namespace ex_cloud_synchronizer
{
    /// <summary>
    /// Keeps the state that calls share. Send uses account and password for every request and
    /// leaves lastStatus and lastUrl behind for FindHome and GetCTAG to read. GetVCard in mode 1
    /// fills twoStepNames, GetVCardMulti turns them into twoStepCards, and GetVCard in mode 2 reads
    /// them back. InitSettings must run before Get, GetVCard or GetCTAG, since these read cardHome,
    /// calHome and the credentials it stores.
    /// </summary>
    public class DAV
    {
        /// <summary>
        /// 0 lists the address book at the card home; 1 with davmode 1 lists the calendar at the
        /// calendar home.
        /// </summary>
        public int clientMode = 0;
        /// <summary>
        /// Get reads this only together with clientMode: the calendar is listed only when both are
        /// 1, and every other combination lists the address book.
        /// </summary>
        public int davmode = 0;
        /// <summary>
        /// 0: GetVCard fetches one card. 1: GetVCard only collects the name for GetVCardMulti.
        /// 2: GetVCard answers from what GetVCardMulti fetched.
        /// </summary>
        public int TwoStepGetMode = 0;

        /// <summary>
        /// Display name to href, as the server gave it.
        /// </summary>
        public Dictionary<string, string> autoDiscoveredContacts = new Dictionary<string, string>();
        /// <summary>
        /// Filled by Discover with the same name-to-href pairs as the contacts. A calendar that
        /// supports both VEVENT and VTODO appears both here and in autoDiscoveredTasks.
        /// </summary>
        public Dictionary<string, string> autoDiscoveredCalendars = new Dictionary<string, string>();
        public Dictionary<string, string> autoDiscoveredTasks = new Dictionary<string, string>();
        /// <summary>
        /// Absolute URLs found by discovery. Clear does not reset these two, so they keep their
        /// last value when a discovery call does not reach them.
        /// </summary>
        public string detectCardHome = "";
        public string detectCalendarHome = "";
        /// <summary>
        /// Set only by AutoDiscoveryGMail, as an absolute URL; Clear resets it to "".
        /// </summary>
        public string detectAddressbook = "";
        public string serverUrl = "";
        /// <summary>
        /// Send writes the status, reason and reply text here before it throws for a failing
        /// status; Clear empties it.
        /// </summary>
        public string responseLog = "";
        /// <summary>
        /// The message of the last exception a public method caught; Get and Clear empty it before
        /// they start.
        /// </summary>
        public string lastError = "";

        /// <summary>
        /// Send picks Basic auth when this contains "@" and Bearer otherwise;
        /// UTL_refresh_gmail_access_token replaces it with a new access token.
        /// </summary>
        private string account = "";
        private string password = "";
        /// <summary>
        /// Get and GetVCard build their requests from these two, not from the detect fields, so
        /// they must hold absolute URLs; new Uri throws otherwise.
        /// </summary>
        private string cardHome = "";
        private string calHome = "";
        /// <summary>
        /// The status of the last reply Send read, redirect hops included; GetCTAG looks at it
        /// after a failure.
        /// </summary>
        private int lastStatus;
        /// <summary>
        /// The final URL after redirects, which FindHome uses as the base for relative hrefs.
        /// </summary>
        private string lastUrl = "";
        /// <summary>
        /// Card names that GetVCard collects in mode 1; the list keeps duplicates and is emptied by
        /// GetVCardMulti.
        /// </summary>
        private List<string> twoStepNames = new List<string>();
        /// <summary>
        /// Card texts keyed by the last path segment of each href, filled by GetVCardMulti and read
        /// by GetVCard in mode 2.
        /// </summary>
        private Dictionary<string, string> twoStepCards = new Dictionary<string, string>();

        /// <summary>
        /// These initializers run when a DAV is constructed, so a later change to the environment
        /// affects only DAV objects made after it.
        /// </summary>
        private readonly string icloudContactsUrl = Setting("ICLOUD_CONTACTS_URL");
        private readonly string icloudCalendarsUrl = Setting("ICLOUD_CALENDARS_URL");
        private readonly string webdeContactsUrl = Setting("WEBDE_CONTACTS_URL");
        private readonly string webdeCalendarsUrl = Setting("WEBDE_CALENDARS_URL");
        private readonly string googleCarddavUrl = Setting("GOOGLE_CARDDAV_URL");
        private readonly string googleTokenUrl = Setting("GOOGLE_TOKEN_URL");
        private readonly string googleClientId = Setting("GOOGLE_CLIENT_ID");
        private readonly string googleClientSecret = Setting("GOOGLE_CLIENT_SECRET");

        /// <summary>
        /// Setting indexes this with every name it is given when the variable is unset, so each
        /// name passed to Setting needs a key here, or a KeyNotFoundException follows.
        /// </summary>
        private static readonly Dictionary<string, string> defaults = new Dictionary<string, string>
        {
            { "ICLOUD_CONTACTS_URL", "https://contacts.icloud.com/" },
            { "ICLOUD_CALENDARS_URL", "https://caldav.icloud.com/" },
            { "WEBDE_CONTACTS_URL", "https://carddav.web.de/" },
            { "WEBDE_CALENDARS_URL", "https://caldav.web.de/" },
            { "GOOGLE_CARDDAV_URL", "https://www.googleapis.com/.well-known/carddav" },
            { "GOOGLE_AUTH_URL", "https://accounts.google.com/o/oauth2/v2/auth" },
            { "GOOGLE_TOKEN_URL", "https://oauth2.googleapis.com/token" },
            { "GOOGLE_CLIENT_ID", "" },
            { "GOOGLE_CLIENT_SECRET", "" },
        };

        /// <summary>
        /// The setting's environment variable, or the real service when it is unset.
        /// </summary>
        public static string Setting(string name)
        {
            string v = Environment.GetEnvironmentVariable(name);
            // An empty variable counts the same as an unset one.
            return string.IsNullOrEmpty(v) ? defaults[name] : v;
        }

        /// <summary>
        /// An account with an "@" signs in with Basic auth; otherwise the account slot holds a
        /// Google access token (Bearer) and the password slot its refresh token.
        /// </summary>
        public void InitSettings(string serverUrl, string account, string password, string cardHome, string calHome)
        {
            // Only stores the values and sends nothing; a wrong password shows up at the first
            // request.
            this.serverUrl = serverUrl;
            this.account = account;
            this.password = password;
            this.cardHome = cardHome;
            this.calHome = calHome;
        }

        public bool AutoDiscoveryIcloud(int mode)
        {
            // Both services share one discovery path and differ only in their service addresses;
            // mode is passed through unchanged.
            return Discover(icloudContactsUrl, icloudCalendarsUrl, mode);
        }

        public bool AutoDiscoveryWebDe(int mode)
        {
            return Discover(webdeContactsUrl, webdeCalendarsUrl, mode);
        }

        /// <summary>
        /// Mode 0 finds address books and calendars, 1 only address books, 2 only calendars.
        /// Calendars go to autoDiscoveredCalendars or autoDiscoveredTasks by the components they
        /// support.
        /// </summary>
        private bool Discover(string contactsUrl, string calendarsUrl, int mode)
        {
            // Empties the results first. A failure partway through keeps what was already found:
            // in mode 0 a found address book stays listed even when the calendar part then throws.
            Clear();
            try
            {
                if (mode == 0 || mode == 1)
                {
                    // Two PROPFINDs: service address to principal, then principal to home set.
                    detectCardHome = FindHome(contactsUrl, "<card:addressbook-home-set/>", "addressbook-home-set");
                    serverUrl = new Uri(detectCardHome).GetLeftPart(UriPartial.Authority);
                    // The Depth 1 listing includes the home itself, which IsType skips unless it
                    // is an address book.
                    foreach (XmlNode r in ListHome(detectCardHome))
                    {
                        if (IsType(r, "addressbook"))
                        {
                            // The key is the display name, or the href when there is none, and a
                            // later collection with the same name overwrites the earlier one. The
                            // href is stored as the server wrote it and may be relative.
                            autoDiscoveredContacts[PropText(r, "displayname") ?? Href(r)] = Href(r);
                        }
                    }
                }
                if (mode == 0 || mode == 2)
                {
                    detectCalendarHome = FindHome(calendarsUrl, "<cal:calendar-home-set/>", "calendar-home-set");
                    // In mode 0 serverUrl keeps the value taken from the card home.
                    if (mode == 2)
                    {
                        serverUrl = new Uri(detectCalendarHome).GetLeftPart(UriPartial.Authority);
                    }
                    foreach (XmlNode r in ListHome(detectCalendarHome))
                    {
                        if (!IsType(r, "calendar"))
                        {
                            continue;
                        }
                        string name = PropText(r, "displayname") ?? Href(r);
                        List<string> comps = new List<string>();
                        XmlNode set = Prop(r, "supported-calendar-component-set");
                        if (set != null)
                        {
                            foreach (XmlNode c in CardDavParser.GetNodesByTagName(set, "comp"))
                            {
                                // A comp element without a name attribute throws
                                // NullReferenceException here, which the catch turns into a false
                                // result.
                                comps.Add(c.Attributes["name"].Value);
                            }
                        }
                        // A calendar that names no components takes events.
                        if (comps.Count == 0 || comps.Contains("VEVENT"))
                        {
                            autoDiscoveredCalendars[name] = Href(r);
                        }
                        if (comps.Contains("VTODO"))
                        {
                            autoDiscoveredTasks[name] = Href(r);
                        }
                    }
                }
                // True also when the homes hold no collections at all.
                return true;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Follows Google's discovery address, with the Bearer token, to the signed-in user's
        /// principal and takes the first address book of its home as detectAddressbook.
        /// </summary>
        public bool AutoDiscoveryGMail(string email)
        {
            Clear();
            try
            {
                // Google takes the Bearer token, so account must hold an access token without "@";
                // otherwise Send signs in with Basic auth. email only feeds the error text.
                detectCardHome = FindHome(googleCarddavUrl, "<card:addressbook-home-set/>", "addressbook-home-set");
                serverUrl = new Uri(detectCardHome).GetLeftPart(UriPartial.Authority);
                foreach (XmlNode r in ListHome(detectCardHome))
                {
                    if (IsType(r, "addressbook"))
                    {
                        autoDiscoveredContacts[PropText(r, "displayname") ?? Href(r)] = Href(r);
                        // The first address book in the reply's order wins.
                        if (detectAddressbook == "")
                        {
                            detectAddressbook = new Uri(new Uri(detectCardHome), Href(r)).AbsoluteUri;
                        }
                    }
                }
                if (detectAddressbook == "")
                {
                    lastError = "No address book found for " + email;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the collection's getctag into ctag and returns it; returns "" on failure, and
        /// "google_auth_error:401" when a Bearer request is refused with 401.
        /// </summary>
        public string GetCTAG(ref string ctag, string url)
        {
            try
            {
                // Depth 0 asks about the collection alone and not its members; the cs prefix comes
                // from Body.
                XmlDocument doc = Xml(Send("PROPFIND", url, "0", Body("d:propfind", "<cs:getctag/>", "")));
                // A reply without any response element throws at [0] and ends in the catch, where
                // ctag keeps whatever it held before.
                ctag = PropText(CardDavParser.GetNodesByTagName(doc, "response")[0], "getctag") ?? "";
                return ctag;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                // A 401 from a Bearer request has its own return value, so the caller can refresh
                // the token and try again.
                if (lastStatus == 401 && !account.Contains("@"))
                {
                    return "google_auth_error:401";
                }
                return "";
            }
        }

        /// <summary>
        /// Trades the refresh token for a new access token, which later requests use; "" when
        /// refused.
        /// </summary>
        public string UTL_refresh_gmail_access_token()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    // The refresh token, client id and secret are escaped for the form body.
                    string json = wc.UploadString(googleTokenUrl, "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(password) +
                        "&client_id=" + Uri.EscapeDataString(googleClientId) + "&client_secret=" + Uri.EscapeDataString(googleClientSecret));
                    // A reply without access_token gives "", and account then keeps the old token.
                    string token = (string)JObject.Parse(json)["access_token"] ?? "";
                    if (token != "")
                    {
                        account = token;
                    }
                    return token;
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return "";
            }
        }

        /// <summary>
        /// Lists the address book at the card home (clientMode 0) or the calendar at the calendar
        /// home (clientMode 1, davmode 1); path is unused, callers pass "". A web.de address book
        /// is listed without the card texts (vcalcontent null); the others carry them.
        /// </summary>
        public CardDavResponse Get(string path)
        {
            CardDavResponse response = new CardDavResponse();
            // Any other mode pair lists the address book at cardHome.
            bool calendar = clientMode == 1 && davmode == 1;
            string url = calendar ? calHome : cardHome;
            lastError = "";
            try
            {
                // Compares only the scheme, host and port of cardHome with the web.de contacts
                // setting. An empty or relative cardHome makes new Uri throw, and Get then returns
                // an empty response with lastError set.
                bool webde = !calendar && new Uri(url).GetLeftPart(UriPartial.Authority) == new Uri(webdeContactsUrl).GetLeftPart(UriPartial.Authority);
                string body;
                if (calendar)
                {
                    // A comp-filter on VCALENDAR alone matches every calendar object in the
                    // collection.
                    body = Body("cal:calendar-query", "<d:getetag/><d:getlastmodified/><cal:calendar-data/>", "<cal:filter><cal:comp-filter name=\"VCALENDAR\"/></cal:filter>");
                }
                else if (webde)
                {
                    // This propfind asks for no address-data, which is why web.de cards come back
                    // with vcalcontent null.
                    body = Body("d:propfind", "<d:resourcetype/><d:getetag/><d:getlastmodified/>", "");
                }
                else
                {
                    body = Body("card:addressbook-query", "<d:getetag/><d:getlastmodified/><card:address-data/>", "");
                }
                // Depth 1 covers the collection's direct members; web.de gets PROPFIND, every
                // other server REPORT.
                XmlDocument doc = Xml(Send(webde ? "PROPFIND" : "REPORT", url, "1", body));
                foreach (XmlNode r in CardDavParser.GetNodesByTagName(doc, "response"))
                {
                    string href = Href(r);
                    if (href.EndsWith("/"))
                    {
                        // the collection itself, or a collection inside it
                        continue;
                    }
                    CardElement card = new CardElement();
                    // The last path segment, for example "/book/abc.vcf" gives "abc.vcf", still
                    // escaped as the server wrote it; GetVCard later takes it back as davName.
                    card.DavName = href.Substring(href.LastIndexOf('/') + 1);
                    // The ETag text as the server wrote it, quotes included if the server sent
                    // them.
                    card.eTag = PropText(r, "getetag") ?? "";
                    card.vcalcontent = PropText(r, calendar ? "calendar-data" : "address-data");
                    DateTime modified;
                    // A missing or unparsable date leaves Modified at DateTime.MinValue; a parsed
                    // one is turned to UTC.
                    if (DateTime.TryParse(PropText(r, "getlastmodified"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out modified))
                    {
                        card.Modified = modified;
                    }
                    // Fullname and Email stay "" when there is no content or the parsed item lacks
                    // the key.
                    if (card.vcalcontent != null)
                    {
                        vCard vc = new vCard();
                        if (calendar)
                        {
                            vc.ParseIcsFromString(card.vcalcontent);
                            card.Fullname = vc.ContactItem.ContainsKey("Subject") ? vc.ContactItem["Subject"] : "";
                        }
                        else
                        {
                            vc.ParseFromString(card.vcalcontent);
                            card.Fullname = vc.ContactItem.ContainsKey("FullName") ? vc.ContactItem["FullName"] : "";
                            card.Email = vc.ContactItem.ContainsKey("Email1Address") ? vc.ContactItem["Email1Address"] : "";
                        }
                    }
                    response.Cards.Add(card);
                }
            }
            catch (Exception e)
            {
                // A failure partway through returns the cards already added instead of null.
                lastError = e.Message;
            }
            return response;
        }

        /// <summary>
        /// The card davName of the card home, with vCardSourceDL set to its text; see
        /// TwoStepGetMode. Null when it could not be had, and always in mode 1.
        /// </summary>
        public vCard GetVCard(string davName)
        {
            // Mode 1 sends nothing, so callers get null for every card and must call GetVCardMulti
            // before they switch to mode 2.
            if (TwoStepGetMode == 1)
            {
                twoStepNames.Add(davName);
                return null;
            }
            string text;
            if (TwoStepGetMode == 2)
            {
                // The key must match davName exactly, case and escaping included, because
                // twoStepCards uses the default comparer.
                if (!twoStepCards.TryGetValue(davName, out text))
                {
                    return null;
                }
            }
            else
            {
                try
                {
                    text = Send("GET", cardHome.TrimEnd('/') + "/" + davName, null, null);
                }
                catch (Exception e)
                {
                    lastError = e.Message;
                    return null;
                }
            }
            vCard vc = new vCard();
            vc.ParseFromString(text);
            // Keeps the text as received, next to the parsed fields.
            vc.vCardSourceDL = text;
            return vc;
        }

        /// <summary>
        /// Fetches every name collected in mode 1 with one addressbook-multiget; true when cards
        /// came back.
        /// </summary>
        public bool GetVCardMulti()
        {
            // Earlier results are dropped first, so after a failed multiget every lookup in mode 2
            // returns null.
            twoStepCards.Clear();
            try
            {
                string basePath = new Uri(cardHome).AbsolutePath.TrimEnd('/') + "/";
                StringBuilder hrefs = new StringBuilder();
                foreach (string name in twoStepNames)
                {
                    // Escapes the names, since they become XML element text.
                    hrefs.Append("<d:href>" + SecurityElement.Escape(basePath + name) + "</d:href>");
                }
                XmlDocument doc = Xml(Send("REPORT", cardHome, "1", Body("card:addressbook-multiget", "<d:getetag/><card:address-data/>", hrefs.ToString())));
                foreach (XmlNode r in CardDavParser.GetNodesByTagName(doc, "response"))
                {
                    string data = PropText(r, "address-data");
                    if (data != null)
                    {
                        string href = Href(r);
                        // Keyed like DavName in Get, so GetVCard in mode 2 finds each card under
                        // the name it collected.
                        twoStepCards[href.Substring(href.LastIndexOf('/') + 1)] = data;
                    }
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }
            // The names are cleared even after a failure, so a retry has to collect them again in
            // mode 1.
            twoStepNames.Clear();
            // One returned card is enough for true, even when others were missing.
            return twoStepCards.Count > 0;
        }

        /// <summary>
        /// Resets discovery results and logs but not the homes or credentials.
        /// </summary>
        private void Clear()
        {
            autoDiscoveredContacts.Clear();
            autoDiscoveredCalendars.Clear();
            autoDiscoveredTasks.Clear();
            detectAddressbook = "";
            lastError = "";
            responseLog = "";
        }

        /// <summary>
        /// From a service address to the user's principal, and from there to the home set that
        /// prop names; returns the home's absolute URL.
        /// </summary>
        private string FindHome(string url, string prop, string name)
        {
            // The service address usually redirects; Send follows it and lastUrl then holds the
            // address the principal's href is relative to, which is why HrefIn reads lastUrl right
            // after each Send.
            XmlDocument doc = Xml(Send("PROPFIND", url, "0", Body("d:propfind", "<d:current-user-principal/>", "")));
            string principal = HrefIn(doc, "current-user-principal", lastUrl);
            doc = Xml(Send("PROPFIND", principal, "0", Body("d:propfind", prop, "")));
            return HrefIn(doc, name, lastUrl);
        }

        private List<XmlNode> ListHome(string home)
        {
            // The same properties serve both kinds of home; an address book that lacks the
            // calendar property lists it under a non-200 propstat, which Prop skips.
            string props = "<d:resourcetype/><d:displayname/><cal:supported-calendar-component-set/>";
            return CardDavParser.GetNodesByTagName(Xml(Send("PROPFIND", home, "1", Body("d:propfind", props, ""))), "response");
        }

        /// <summary>
        /// The href inside the first property called name, made absolute against baseUrl.
        /// </summary>
        private static string HrefIn(XmlDocument doc, string name, string baseUrl)
        {
            // Takes the first response whose property holds an href; later ones are ignored.
            foreach (XmlNode r in CardDavParser.GetNodesByTagName(doc, "response"))
            {
                XmlNode p = Prop(r, name);
                if (p != null && CardDavParser.GetNodeContents(p, "href").Count > 0)
                {
                    return new Uri(new Uri(baseUrl), CardDavParser.GetNodeContents(p, "href")[0].Trim()).AbsoluteUri;
                }
            }
            // Every caller runs inside a try, where this becomes lastError and a failure result.
            throw new Exception("No " + name + " at " + baseUrl);
        }

        private static string Href(XmlNode response)
        {
            // The first href of the response; indexing an empty list throws
            // ArgumentOutOfRangeException.
            return CardDavParser.GetNodeContents(response, "href")[0].Trim();
        }

        /// <summary>
        /// The property from a propstat with status 200, or null.
        /// </summary>
        private static XmlNode Prop(XmlNode response, string name)
        {
            // A response can hold several propstats, typically one 200 for the found properties
            // and one 404 for the missing ones.
            foreach (XmlNode ps in CardDavParser.GetNodesByTagName(response, "propstat"))
            {
                List<string> status = CardDavParser.GetNodeContents(ps, "status");
                List<XmlNode> found = CardDavParser.GetNodesByTagName(ps, name);
                // " 200" matches "HTTP/1.1 200 OK" but not "HTTP/1.1 404 Not Found"; a propstat
                // without a status counts as a success.
                if (found.Count > 0 && (status.Count == 0 || status[0].Contains(" 200")))
                {
                    return found[0];
                }
            }
            return null;
        }

        private static string PropText(XmlNode response, string name)
        {
            XmlNode p = Prop(response, name);
            // InnerText joins all text below the element, so card or calendar data comes back
            // whole.
            return p == null ? null : p.InnerText;
        }

        private static bool IsType(XmlNode response, string type)
        {
            XmlNode p = Prop(response, "resourcetype");
            // Looks for a child of resourcetype with that tag name, such as addressbook or
            // calendar.
            return p != null && CardDavParser.GetNodesByTagName(p, type).Count > 0;
        }

        private static string Body(string root, string props, string tail)
        {
            // Declares the d, card, cal and cs prefixes that the props and tail use; the tail
            // follows d:prop inside the root, as the filter or the multiget hrefs.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + root + " xmlns:d=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\"" +
                " xmlns:cal=\"urn:ietf:params:xml:ns:caldav\" xmlns:cs=\"http://calendarserver.org/ns/\"><d:prop>" + props + "</d:prop>" + tail + "</" + root + ">";
        }

        private static XmlDocument Xml(string text)
        {
            XmlDocument doc = new XmlDocument();
            // A reply that is not XML throws XmlException here, which the callers catch.
            doc.LoadXml(text);
            return doc;
        }

        /// <summary>
        /// One request with the account's credentials, following redirects; returns the reply's
        /// text, or throws for a status of 300 or more, with responseLog holding the reply.
        /// </summary>
        private string Send(string method, string url, string depth, string body)
        {
            // hop counts redirects followed; at hop 5 a further 3xx is no longer followed and
            // falls to the failure check below, so at most five redirects are taken.
            for (int hop = 0; ; hop++)
            {
                // Each hop builds a new request with the same method, headers and body, since a
                // request object is sent only once.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                // Redirects are left to the loop, which resends with the same method, credentials
                // and body.
                req.AllowAutoRedirect = false;
                if (account.Contains("@"))
                {
                    // Base64 of the UTF-8 bytes of "account:password".
                    req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":" + password));
                }
                else
                {
                    req.Headers["Authorization"] = "Bearer " + account;
                }
                // GET passes null, so it sends no Depth header and no body.
                if (depth != null)
                {
                    req.Headers["Depth"] = depth;
                }
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/xml; charset=utf-8";
                    // The length in UTF-8 bytes, which differs from the string length once there
                    // are non-ASCII characters.
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream())
                    {
                        s.Write(data, 0, data.Length);
                    }
                }
                HttpWebResponse resp;
                try
                {
                    // GetResponse throws WebException for error statuses; when the exception
                    // carries a response it is read like any other, while a failure without one
                    // (no connection, timeout) reaches the caller unchanged.
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    resp = (HttpWebResponse)e.Response;
                }
                string text;
                // Header and status are taken before the response is closed.
                string location = resp.Headers["Location"];
                string reason = resp.StatusDescription;
                lastStatus = (int)resp.StatusCode;
                // The body is read as UTF-8 whatever charset the reply names.
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    text = sr.ReadToEnd();
                }
                resp.Close();
                if (lastStatus >= 300 && lastStatus < 400 && location != null && hop < 5)
                {
                    url = new Uri(new Uri(url), location).AbsoluteUri;
                    continue;
                }
                // Set for failing replies too, so lastUrl names the URL that answered last.
                lastUrl = url;
                if (lastStatus >= 300)
                {
                    responseLog = lastStatus + " " + reason + " " + text;
                    throw new Exception(method + " " + url + ": " + lastStatus + " " + reason);
                }
                return text;
            }
        }
    }
}
