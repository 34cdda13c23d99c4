/*
 * Tests the vCard class from parsing to text and back, using two fixed cards: Card exercises
 * ordinary fields, a photo and an unknown property, and Group exercises group membership.
 * ContactItem is the flat key-to-value map that other code reads, so several tests check its keys
 * directly. Other tests cover the typed setters, quoted-printable values, an iCalendar event with
 * an alarm, duration parsing and revision-date parsing, including the inputs that must be
 * rejected.
 */
using System;
using System.IO;
using System.Linq;
using CardDav.Card;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The CardDav library: vCard parsing into ContactItem and back to text, the typed
    /// properties, and the calendar and date helpers.
    /// </summary>
    public class CardDavTests
    {
        const string Card =
            "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Doe;John;;Dr.;\r\nFN:John Doe\r\nORG:Acme;Sales\r\n" +
            "TEL;TYPE=CELL:+49 170 1234567\r\nEMAIL;TYPE=INTERNET,WORK:john@acme.example\r\n" +
            "CATEGORIES:Work,Friends\r\nUID:1234-abcd\r\nPHOTO;ENCODING=b;TYPE=JPEG:/9j/4AAQSkZJRg==\r\n" +
            "X-CUSTOM;X-A=1:kept as it is\r\nEND:VCARD\r\n";

        const string Group =
            "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Team;;;;\r\nFN:Team\r\nX-ADDRESSBOOKSERVER-KIND:group\r\n" +
            "X-ADDRESSBOOKSERVER-MEMBER:urn:uuid:aaa-1\r\nX-ADDRESSBOOKSERVER-MEMBER:bbb-2\r\n" +
            "UID:grp-1\r\nEND:VCARD\r\n";

        static vCard Parse(string text)
        {
            vCard vc = new vCard();
            vc.ParseFromString(text);
            return vc;
        }

        static string[] Lines(string text)
        {
            // Drops empty entries and the VERSION line, so a round trip is compared on every other
            // line in order, whatever version the writer emits.
            return text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("VERSION:")).ToArray();
        }

        [Fact]
        public void ParsedCardWritesBackItsLines()
        {
            // The unknown X-CUSTOM line with its parameter must be written back unchanged.
            Assert.Equal(Lines(Card), Lines(Parse(Card).ToString()));
        }

        [Fact]
        public void ContactItemHoldsTheFieldsTheAppReads()
        {
            var p = Parse(Card).ContactItem;
            Assert.Equal("John Doe", p["FullName"]);
            Assert.Equal("john@acme.example", p["Email1Address"]);
            // The WORK type becomes the label, and INTERNET is not used for it.
            Assert.Equal("Work", p["Email1AddressLabel"]);
            Assert.Equal("+49 170 1234567", p["MobileTelephoneNumber"]);
            // Only the first ORG component is used as the company name.
            Assert.Equal("Acme", p["CompanyName"]);
            Assert.Equal("Work,Friends", p["Categories"]);
            Assert.Equal("1234-abcd", p["UID"]);
            Assert.Equal("/9j/4AAQSkZJRg==", p["PHOTODATA"]);
            // The photo's parameters are kept with the property name, so the photo line can be
            // rebuilt from PHOTOPARA plus PHOTODATA.
            Assert.Equal("PHOTO;ENCODING=b;TYPE=JPEG", p["PHOTOPARA"]);
            Assert.False(p.ContainsKey("X-ADDRESSBOOKSERVER-KIND"));
            // A birthday without a year is kept as it is.
            Assert.Equal("--0415", Parse(Card.Replace("UID:", "BDAY:--0415\r\nUID:")).ContactItem["Birthday"]);

            var g = Parse(Group).ContactItem;
            Assert.Equal("group", g["X-ADDRESSBOOKSERVER-KIND"]);
            // The urn:uuid: prefix is stripped, and members are numbered from 0 in file order, so
            // two members give keys 0 and 1 and no key 2.
            Assert.Equal("aaa-1", g["AddressBookMember0"]);
            Assert.Equal("bbb-2", g["AddressBookMember1"]);
            Assert.False(g.ContainsKey("AddressBookMember2"));
        }

        [Fact]
        public void ParseMultipleCutsAFileIntoCards()
        {
            string file = Path.GetTempFileName();
            try
            {
                // Text between cards is skipped, and a card with no END line at the end of the
                // file is not returned.
                File.WriteAllText(file, Card + "junk between cards\r\n" + Group + "BEGIN:VCARD\r\nFN:No end\r\n");
                var cards = vCard.ParseMultiple(file);
                Assert.Equal(new[] { "John Doe", "Team" }, cards.Select(c => c.ContactItem["FullName"]));
                Assert.Equal("grp-1", cards[1].UID);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TypedPropertiesAndAddedItemsSurviveTheText()
        {
            vCard vc = new vCard();
            vc.Name = new Name("Doe", "John", "", "Dr.", "");
            vc.FormattedName = "John Doe";
            vc.UID = "u-1";
            vc.BirthDate = new DateTime(1980, 1, 5);
            vc.HomeURL = "http://old.example";
            // Setting HomeURL a second time replaces the URL item rather than adding one, which
            // the single URL item below confirms.
            vc.HomeURL = "http://home.example";
            vc.Items.Add("TEL", "TYPE=CELL", "+49 1");
            vc.Items.Add("EMAIL", "TYPE=INTERNET,HOME", "j@home.example");

            vCard back = Parse(vc.ToString());
            // A new vCard defaults to version 3.0.
            Assert.Equal("3.0", vc.Version);
            Assert.Equal("Doe", back.Name.LastName);
            Assert.Equal("John", back.Name.FirstName);
            Assert.Equal("Dr.", back.Name.HonorificPrefix);
            Assert.Equal("John Doe", back.FormattedName);
            Assert.Equal("u-1", back.UID);
            Assert.Equal(new DateTime(1980, 1, 5), back.BirthDate);
            Assert.Equal("http://home.example", back.HomeURL);
            Assert.Single(back.Items.Get("URL"));
            Assert.Equal("+49 1", back.ContactItem["MobileTelephoneNumber"]);
            // The typed birth date is written in a form that reads back as year-month-day.
            Assert.Equal("1980-01-05", back.ContactItem["Birthday"]);

            PhoneNumber tel = Assert.Single(back.PhoneNumbers);
            Assert.Equal(new[] { "CELL" }, tel.Types);
            Assert.Equal("+49 1", tel.Number);
            EmailAddress mail = Assert.Single(back.EmailAddresses);
            // The comma-separated TYPE parameter splits into separate types, kept in order.
            Assert.Equal(new[] { "INTERNET", "HOME" }, mail.Types);
            Assert.Equal("j@home.example", mail.Email);
            Assert.Empty(back.Addresses);

            back.HomeURL = null;
            back.BirthDate = DateTime.MinValue;
            back.FormattedName = null;
            // Null or DateTime.MinValue removes the item, not just its value.
            Assert.Empty(back.Items.Get("URL"));
            Assert.Empty(back.Items.Get("BDAY"));
            Assert.Null(back.FormattedName);
        }

        [Fact]
        public void QuotedPrintableValuesAreDecodedAndKeptEncoded()
        {
            vCard vc = Parse("BEGIN:VCARD\r\nVERSION:2.1\r\nFN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:J=C3=B6rg\r\n" +
                "TEL;HOME;VOICE:0301234\r\nEND:VCARD\r\n");
            Assert.Equal("Jörg", vc.FormattedName);
            // In a 2.1 card, bare parameters such as HOME;VOICE count as types.
            Assert.Equal(new[] { "HOME", "VOICE" }, vc.PhoneNumbers.Single().Types);

            vc.FormattedName = "Jürgen B";
            // Because the FN line carries the quoted-printable encoding, the new value is encoded
            // the same way, including the space as =20.
            Assert.Contains("FN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:J=C3=BCrgen=20B\r\n", vc.ToString());
        }

        [Fact]
        public void IcsEventGivesSubjectStartEndAndReminder()
        {
            vCard vc = new vCard();
            vc.ParseIcsFromString("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:ev1\r\n" +
                "DTSTART:20240102T090000Z\r\nDTEND;TZID=Europe/Berlin:20240102T100000\r\nSUMMARY:Team meeting\r\n" +
                "BEGIN:VALARM\r\nACTION:DISPLAY\r\nSUMMARY:Alarm text\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\n" +
                "END:VEVENT\r\nEND:VCALENDAR\r\n");
            var p = vc.ContactItem;
            Assert.Equal("VEVENT", vc.vObjectType);
            Assert.Equal("Team meeting", p["Subject"]);
            // A Z time is reported in UTC with an explicit +00:00 offset.
            Assert.Equal("2024-01-02 09:00:00+00:00", p["StartUTC"]);
            // A time with a TZID is kept as local time in that zone, and the zone id is stored
            // upper-cased.
            Assert.Equal("2024-01-02 10:00:00", p["EndInEndTimeZone"]);
            Assert.Equal("EUROPE/BERLIN", p["EVENT.TZID"]);
            // TRIGGER -PT15M gives 15 minutes before the start.
            Assert.Equal("15", p["ReminderMinutesBeforeStart"]);
        }

        [Fact]
        public void DurationsAndRevisionDatesParse()
        {
            vCard vc = new vCard();
            bool ok = false;
            // 1 day is 1440 minutes, plus 2 hours (120) plus 30 gives 1590 minutes.
            Assert.Equal(1590, vc.ParsePtimeString("1DT2H30M", ref ok));
            Assert.True(ok);
            // Seconds alone make no whole minute, so the result is 0.
            Assert.Equal(0, vc.ParsePtimeString("30S", ref ok));

            DateTime t = DateTime.MinValue;
            DateTime want = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            Assert.True(vc.UTL_convert_rev_to_datetime("20240102T030405Z", ref t));
            Assert.Equal(want, t.ToUniversalTime());
            Assert.True(vc.UTL_convert_rev_to_datetime("2024-01-02T03:04:05Z", ref t));
            Assert.Equal(want, t.ToUniversalTime());
            // The same instant with a +02:00 offset: 05:04:05 minus two hours is 03:04:05 UTC.
            Assert.True(vc.UTL_convert_rev_to_datetime("2024-01-02T05:04:05+02:00", ref t));
            Assert.Equal(want, t.ToUniversalTime());

            t = DateTime.MinValue;
            Assert.False(vc.UTL_convert_rev_to_datetime("2024-13-45T00:00:00Z", ref t));
            Assert.False(vc.UTL_convert_rev_to_datetime("yesterday", ref t));
            Assert.False(vc.UTL_convert_rev_to_datetime("20240102 030405Z", ref t));
            // Rejected inputs, whether an impossible month or day, plain text or a space in place
            // of T, leave the ref value untouched.
            Assert.Equal(DateTime.MinValue, t);
        }
    }
}
