/*
 * Calls the DAV client directly against the servers that ServerFixture starts, covering discovery,
 * listing and fetching. The iCloud discovery tests check which of contacts, calendars and tasks
 * each mode finds, and what happens after a 401. The web.de test checks the two-step fetch: the
 * listing carries no card text, GetVCard queues names in mode 1, GetVCardMulti fetches them, and
 * mode 2 reads the results. The Google test follows a token refresh after revocation, and the last
 * tests read full card and event listings.
 */
using System.Linq;
using CardDav;
using ex_cloud_synchronizer;
using Xunit;

namespace Tests
{
    public class DavTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;

        public DavTests(ServerFixture fx)
        {
            this.fx = fx;
        }

        private DAV Dav(string server, string cardHome, string calHome)
        {
            DAV dav = new DAV();
            // An empty server URL leaves discovery to the default URLs, which ServerFixture points
            // at its servers through environment variables.
            dav.InitSettings(server, ServerFixture.ICloudUser, ServerFixture.ICloudPassword, cardHome, calHome);
            return dav;
        }

        [Theory]
        [InlineData(0, true, true)]
        [InlineData(1, true, false)]
        [InlineData(2, false, true)]
        public void ICloudDiscoveryFindsWhatTheModeAsks(int mode, bool books, bool calendars)
        {
            DAV dav = Dav("", "", "");

            // Mode 0 discovers both address books and calendars, mode 1 only address books and
            // mode 2 only calendars, as the inline data shows.
            Assert.True(dav.AutoDiscoveryIcloud(mode), dav.lastError);

            string user = fx.Server.Url + ServerFixture.ICloudUser + "/";
            Assert.Equal(books ? new[] { "contacts", "work" } : new string[0], dav.autoDiscoveredContacts.Keys.OrderBy(k => k));
            Assert.Equal(calendars ? new[] { "home" } : new string[0], dav.autoDiscoveredCalendars.Keys);
            Assert.Equal(calendars ? new[] { "tasks" } : new string[0], dav.autoDiscoveredTasks.Keys);
            Assert.Equal(books ? user + "addressbooks/" : "", dav.detectCardHome);
            Assert.Equal(calendars ? user + "calendars/" : "", dav.detectCalendarHome);
            // serverUrl is stored without a trailing slash, while the discovered books are
            // server-relative paths, so joining them gives full URLs.
            Assert.Equal(fx.Server.Url.TrimEnd('/'), dav.serverUrl);
            if (books)
            {
                Assert.Equal("/" + ServerFixture.ICloudUser + "/addressbooks/work/", dav.autoDiscoveredContacts["work"]);
            }
        }

        [Fact]
        public void WrongPasswordFailsWithTheError()
        {
            DAV dav = new DAV();
            dav.InitSettings("", ServerFixture.ICloudUser, "wxyz-wxyz-wxyz-wxyz", "", "");

            Assert.False(dav.AutoDiscoveryIcloud(0));
            Assert.Contains("401", dav.lastError);
            // The HTTP status code leads the response log.
            Assert.StartsWith("401", dav.responseLog);
            Assert.Empty(dav.autoDiscoveredContacts);
        }

        [Fact]
        public void WebDeListsWithoutTextThenFetchesInOneMultiget()
        {
            DAV found = Dav("", "", "");
            Assert.True(found.AutoDiscoveryWebDe(1), found.lastError);
            // The discovered path is relative, so it is joined to the web.de server's URL with the
            // slash trimmed off.
            string book = fx.WebDe.Url.TrimEnd('/') + found.autoDiscoveredContacts["contacts"];
            DAV dav = Dav(found.serverUrl, book, "");

            CardDavResponse listing = dav.Get("");
            Assert.Equal(new[] { "anna-berg.vcf", "ben-carter.vcf", "clara-diaz.vcf", "friends.vcf" }, listing.Cards.Select(c => c.DavName));
            // The listing returns names and quoted etags but no card text, which is why a second
            // fetch is needed.
            Assert.All(listing.Cards, c => Assert.Null(c.vcalcontent));
            Assert.All(listing.Cards, c => Assert.StartsWith("\"", c.eTag));

            dav.TwoStepGetMode = 1;
            // In mode 1, GetVCard returns nothing for each name it is given.
            Assert.All(listing.Cards, c => Assert.Null(dav.GetVCard(c.DavName)));
            // Fetches the requested cards in one multiget request.
            Assert.True(dav.GetVCardMulti());
            // Mode 2 returns the cards fetched by the multiget.
            dav.TwoStepGetMode = 2;
            var clara = dav.GetVCard("clara-diaz.vcf");
            Assert.Equal("Clara Diaz", clara.ContactItem["FullName"]);
            // Categories from this server are joined with a comma and a space.
            Assert.Equal("Work, Friends", clara.ContactItem["Categories"]);
            Assert.Contains("FN:Clara Diaz", clara.vCardSourceDL);

            dav.TwoStepGetMode = 1;
            // Back in mode 1 with no new names requested, the multiget reports false.
            Assert.False(dav.GetVCardMulti());
        }

        [Fact]
        public void GoogleDiscoveryAndRefreshAfter401()
        {
            string[] tokens = fx.GoogleSignIn();
            DAV found = new DAV();
            // Discovery uses the access token in the user slot.
            found.InitSettings("", tokens[0], "", "", "");
            Assert.True(found.AutoDiscoveryGMail(ServerFixture.GoogleUser), found.lastError);
            string book = fx.Server.Url + ServerFixture.GoogleUser + "/addressbooks/default/";
            Assert.Equal(book, found.detectAddressbook);
            Assert.Equal(new[] { "default" }, found.autoDiscoveredContacts.Keys);

            DAV dav = new DAV();
            // For the book, the access and refresh tokens go in the user and password slots.
            dav.InitSettings(found.serverUrl, tokens[0], tokens[1], book, "");
            string ctag = "";
            Assert.StartsWith("\"", dav.GetCTAG(ref ctag, book));
            fx.Server.RevokeAccessTokens();
            string stale = "";
            // After revocation, GetCTAG returns this marker instead of a tag, which callers can
            // test for.
            Assert.Equal("google_auth_error:401", dav.GetCTAG(ref stale, book));

            string fresh = dav.UTL_refresh_gmail_access_token();
            Assert.NotEqual("", fresh);
            Assert.NotEqual(tokens[0], fresh);
            string again = "";
            // The refreshed token is used by the same DAV instance, so the tag matches the one
            // from before the revocation.
            Assert.Equal(ctag, dav.GetCTAG(ref again, book));
            Assert.Equal(new[] { "Frank Green", "Grace Hill" }, dav.Get("").Cards.Select(c => c.Fullname));

            DAV refused = new DAV();
            refused.InitSettings("", "bogus", "bogus", "", "");
            // A refused refresh returns an empty string.
            Assert.Equal("", refused.UTL_refresh_gmail_access_token());
        }

        [Fact]
        public void GetListsCardsWithTheirText()
        {
            string book = fx.Server.Url + ServerFixture.ICloudUser + "/addressbooks/contacts/";
            DAV dav = Dav(fx.Server.Url, book, "");

            CardElement anna = dav.Get("").Cards.Single(c => c.DavName == "anna-berg.vcf");

            Assert.Equal("Anna Berg", anna.Fullname);
            Assert.Equal("anna.berg@example.com", anna.Email);
            Assert.Contains("PHOTO;ENCODING=b;TYPE=PNG:", anna.vcalcontent);
            Assert.StartsWith("\"", anna.eTag);
            // The listing carries the modification time and the full card text, photo included.
            Assert.NotEqual(default(System.DateTime), anna.Modified);
            Assert.Contains("FN:Ben Carter", dav.GetVCard("ben-carter.vcf").vCardSourceDL);
        }

        [Fact]
        public void GetListsEventsByTheirSummary()
        {
            DAV dav = Dav(fx.Server.Url, "", fx.Server.Url + ServerFixture.ICloudUser + "/calendars/home/");
            // Both settings are needed for Get to read the calendar home rather than the card
            // home; each event's Fullname is its SUMMARY.
            dav.clientMode = 1;
            dav.davmode = 1;

            CardDavResponse events = dav.Get("");

            Assert.Equal(new[] { "Dentist", "Team lunch" }, events.Cards.Select(c => c.Fullname));
            Assert.All(events.Cards, c => Assert.Contains("BEGIN:VEVENT", c.vcalcontent));
        }
    }
}
