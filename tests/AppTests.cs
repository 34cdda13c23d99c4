/*
 * Drives the app end to end through the Phone helper, then asserts on what is rendered, logged and
 * stored. Each test calls NewPhone first, so accounts and cached photos from earlier tests are
 * removed. The helpers then take the navigation path: AddAccount saves an account, and OpenFolder
 * walks account, kind and folder rows. OpenPhoneContacts walks back to the device's address book.
 * Rows checks that the lister's items and the rendered list agree, and Log reads the status text
 * that the add-account screen writes.
 */
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Provider;
using Android.Widget;
using CardDav.Card;
using ex_cloud_synchronizer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The app's jobs, run from MainActivity on the Android stand-in against the stand-in server.
    /// The test run's HOME (test.runsettings) is the app's personal folder, emptied for each test.
    /// </summary>
    public class AppTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Resolves to the HOME that the run settings give, so the database and photos folder
        /// deleted in NewPhone are the ones the app writes.
        /// </summary>
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        private readonly ServerFixture fx;

        public AppTests(ServerFixture fx)
        {
            this.fx = fx;
        }

        private static MainActivity Main
        {
            // The cast throws InvalidCastException while another activity, such as the add-account
            // screen, is current, so only read this after going back to the main list.
            get { return (MainActivity)Phone.Current; }
        }

        /// <summary>
        /// The lister's items, which the list on show must render.
        /// </summary>
        private static string[] Rows()
        {
            // The row count in the screen dump must match the lister's item count, so a test fails
            // when the adapter and the rendered list diverge, not only when names differ.
            string[] rows = Main.sfl.items.Select(x => x.ItemName).ToArray();
            Assert.Contains("listView1: ListView, " + rows.Length + " rows", Phone.Screen());
            return rows;
        }

        private static string Log()
        {
            // testLog is the status text the account screen appends to, so assertions on it see
            // every message written since the screen opened.
            return Phone.Find<TextView>("testLog").Text;
        }

        /// <summary>
        /// A new phone of the flavour named: the app's resources with the string named iCloud set
        /// to it.
        /// </summary>
        private static void NewPhone(string flavour = "iCloud")
        {
            // File.Delete does not throw for a missing file, whereas Directory.Delete does, which
            // is why only the photos folder is guarded by Exists.
            File.Delete(Path.Combine(Home, "excloud.db"));
            if (Directory.Exists(Path.Combine(Home, "photos")))
            {
                Directory.Delete(Path.Combine(Home, "photos"), true);
            }
            // A fresh uniquely named folder per call keeps one test's rewritten resources from
            // leaking into the next.
            string phone = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
            string res = Path.Combine(phone, "res");
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to Resources, so Resources/values/Strings.xml
                // lands at res/values/Strings.xml.
                string target = res + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, File.ReadAllBytes(file));
            }
            string strings = Path.Combine(res, "values", "Strings.xml");
            // Every string whose whole value is iCloud is replaced, not only one entry; with the
            // default flavour the file is written back unchanged.
            File.WriteAllText(strings, File.ReadAllText(strings).Replace(">iCloud</string>", ">" + flavour + "</string>"));
            Phone.Start(phone, res);
        }

        private static void AddAccount(string user, string password)
        {
            // button4 runs the connection test and button3 saves; the first test shows that
            // button3 stays disabled until a test passes, so this order is required.
            Phone.Tap("fab");
            Phone.Type("editText1", user);
            Phone.Type("editText2", password);
            Phone.Tap("button4");
            Phone.Tap("button3");
            Phone.Back();
        }

        /// <summary>
        /// Opens account 0, the address book or calendar row, then the folder named.
        /// </summary>
        private static void OpenFolder(int kind, string folder)
        {
            Phone.Item(0);
            Phone.Item(kind);
            // If the folder is not listed, IndexOf gives -1 and that is what gets tapped; Wait
            // lets the folder's listing load before the caller reads Rows.
            Phone.Item(Array.IndexOf(Rows(), folder));
            Phone.Wait();
        }

        /// <summary>
        /// From a remote listing back to the accounts, then the phone's address book: its groups.
        /// </summary>
        private static void OpenPhoneContacts()
        {
            // Three backs undo the account, kind and folder steps of OpenFolder; row 1 of the main
            // list is the device entry, which follows the single account.
            Phone.Back();
            Phone.Back();
            Phone.Back();
            Phone.Item(1);
            Phone.Item(0);
        }

        [Fact]
        public void AddAccountRefusesBadInputThenTestsAndSaves()
        {
            NewPhone();
            Phone.Tap("fab");
            // A user without an @ and then a short password: both complaints must appear in the
            // log, and saving stays disabled.
            Phone.Type("editText1", "john");
            Phone.Tap("button4");
            Phone.Type("editText1", ServerFixture.ICloudUser);
            Phone.Type("editText2", "secret");
            Phone.Tap("button4");
            Assert.Contains("with an @", Log());
            Assert.Contains("app-specific password", Log());
            Assert.False(Phone.Find<Button>("button3").Enabled);

            Phone.Type("editText2", ServerFixture.ICloudPassword);
            Phone.Tap("button4");
            Assert.Contains("Test passed", Log());
            Assert.Contains("contacts => ", Log());
            // Saving is only possible now because the test above passed.
            Phone.Tap("button3");
            Assert.Contains("iCloud account added (1)", Log());
            Phone.Back();

            // The saved account is listed first and the device's own entry second.
            Assert.Equal(new[] { ServerFixture.ICloudUser, Main.deviceName }, Rows());
        }

        [Fact]
        public void AccountIsEditedAndDeleted()
        {
            NewPhone();
            AddAccount(ServerFixture.ICloudUser, ServerFixture.ICloudPassword);

            Phone.LongItem(0);
            Phone.Dialog("Edit");
            // The edit dialog is prefilled; re-testing and saving it must update the entry rather
            // than add a second row, hence the count of two.
            Assert.Equal(ServerFixture.ICloudUser, Phone.Find<EditText>("editText1").Text);
            Phone.Tap("button4");
            Phone.Tap("button3");
            Phone.Back();
            Assert.Equal(2, Rows().Length);

            Phone.LongItem(0);
            Phone.Dialog("Delete");
            Assert.Equal(new[] { Main.deviceName }, Rows());
        }

        [Fact]
        public void RemoteContactsAreListedAndGroupCardsMakePhoneGroups()
        {
            NewPhone();
            AddAccount(ServerFixture.ICloudUser, ServerFixture.ICloudPassword);
            // Kind 0 is the address-book row; the folder name is matched against the discovered
            // address books.
            OpenFolder(0, "contacts");

            Assert.Equal("iCloud contacts", Phone.Find<TextView>("bartext").Text);
            Assert.Equal(new[] { "Anna Berg", "Ben Carter", "Clara Diaz" }, Rows().OrderBy(x => x));
            // The group card on the server produced a phone group with this name;
            // AC_GetExistingGroup returns -1 when none exists.
            Assert.NotEqual(-1, Main.AC_GetExistingGroup(Main.ContentResolver, "Friends"));
            Assert.Equal(2, Main.sfl.uid2groupid.Count);
            // The photo named by URL is fetched and cached when its row is shown.
            Phone.Screen();
            // Screen renders the rows, which starts the photo fetch; Wait lets it finish before
            // the cache file is checked.
            Phone.Wait();
            Assert.True(File.Exists(Path.Combine(Main.PhotoPath, "ben-carter.vcf.png")));

            // A row bound to another contact before its photo arrives keeps that contact's image.
            string[] rows = Rows();
            // Passing null as the convert view makes the adapter build a new row view, which is
            // then reused for the other contact, as list recycling would do.
            Android.Views.View row = Phone.List.Adapter.GetView(Array.IndexOf(rows, "Ben Carter"), null, Phone.List);
            Phone.List.Adapter.GetView(Array.IndexOf(rows, "Clara Diaz"), row, Phone.List);
            Phone.Wait();
            // The reused view must still show the head image belonging to its new contact after
            // the first contact's photo has arrived.
            Assert.Equal("head", row.FindViewById<ImageView>(Resource.Id.imageView1).Image);
        }

        [Fact]
        public void CalendarEventsAreListed()
        {
            NewPhone();
            AddAccount(ServerFixture.ICloudUser, ServerFixture.ICloudPassword);
            // Kind 1 is the calendar row, and the folder is the discovered calendar.
            OpenFolder(1, "home");

            Assert.Equal(new[] { "Dentist", "Team lunch" }, Rows().OrderBy(x => x));
        }

        [Fact]
        public void GoogleSignsInSavesAndRefreshesAnExpiredToken()
        {
            NewPhone("Google");
            Phone.Tap("fab");
            Phone.Type("editText1", ServerFixture.GoogleUser);
            // button6 starts Google sign-in instead of the password test; after Wait the
            // add-account screen is still current and reports the test result.
            Phone.Tap("button6");
            Phone.Wait();
            Assert.IsType<AccountActivity>(Phone.Current);
            Assert.Contains("Test passed", Log());
            Phone.Tap("button3");
            Phone.Back();

            // Invalidates the saved access token so the next listing gets a 401 and must refresh.
            fx.Server.RevokeAccessTokens();
            Phone.Item(0);
            Phone.Item(0);
            Assert.Contains(Phone.Messages, m => m.Contains("Google access token has expired"));
            // The expired-token message is shown, yet the address book is still listed, so the
            // refreshed token was used for the retry.
            Assert.Equal(new[] { "default" }, Rows());
            Phone.Item(0);
            Phone.Wait();

            Assert.Equal(new[] { "Frank Green", "Grace Hill" }, Rows().OrderBy(x => x));
            // Google's base64 photos are written under PhotoPath.
            Assert.True(File.Exists(Path.Combine(Main.PhotoPath, "frank-green.vcf.png")));
        }

        [Fact]
        public void WebDeListsInTwoStepsAndMapsCategoriesToGroups()
        {
            NewPhone("web.de");
            // The web.de flavour takes the same user and password flow; its listing then needs a
            // separate fetch of the card texts.
            AddAccount(ServerFixture.ICloudUser, ServerFixture.ICloudPassword);
            OpenFolder(0, "contacts");

            Assert.Equal(new[] { "Anna Berg", "Ben Carter", "Clara Diaz" }, Rows().OrderBy(x => x));
            // The group here comes from a CATEGORIES value on a card, not from a group card.
            Assert.NotEqual(-1, Main.AC_GetExistingGroup(Main.ContentResolver, "Work"));
        }

        /// <summary>
        /// Selection: nothing checked keeps the buttons hidden; two cards downloaded, one of them in
        /// a group, are found on the phone under that group and exported with their fields.
        /// </summary>
        [Fact]
        public void CheckedCardsAreDownloadedToTheirGroupAndExported()
        {
            NewPhone();
            AddAccount(ServerFixture.ICloudUser, ServerFixture.ICloudPassword);
            OpenFolder(0, "contacts");
            string[] rows = Rows();
            Phone.LongItem(0);
            // A long press enters selection mode and shows the select-all box.
            Assert.Equal(Android.Views.ViewStates.Visible, Main.ck_all.Visibility);
            Phone.Check(0);
            // Checking and unchecking the same row leaves nothing selected, which must hide the
            // download button again.
            Phone.Check(0);
            Assert.Equal(Android.Views.ViewStates.Gone, Main.b_download.Visibility);

            Phone.Check(Array.IndexOf(rows, "Anna Berg"));
            Phone.Check(Array.IndexOf(rows, "Ben Carter"));
            Phone.Tap("b_export");
            // The export reports the written file in a message; the path starts at its first
            // slash, which is why the text before it is cut off.
            string remote = Phone.Messages.Last(m => m.EndsWith(".vcf"));
            Assert.Equal(2, vCard.ParseMultiple(remote.Substring(remote.IndexOf('/'))).Count);
            Phone.Tap("b_download");
            Phone.Wait();

            // Ben in a second group is still one row among all contacts.
            ICursor benRow = Main.ContentResolver.Query(ContactsContract.Contacts.ContentUri, null, "display_name=?", new[] { "Ben Carter" }, null);
            benRow.MoveToFirst();
            ContentValues member = new ContentValues();
            member.Put(ContactsContract.Data.InterfaceConsts.RawContactId, benRow.GetLong(benRow.GetColumnIndex(ContactsContract.Contacts.InterfaceConsts.NameRawContactId)));
            member.Put(ContactsContract.Data.InterfaceConsts.Mimetype, ContactsContract.CommonDataKinds.GroupMembership.ContentItemType);
            member.Put("data1", Main.AC_InsertGroup(Main.ContentResolver, "Family", "").ToString());
            Main.ContentResolver.Insert(ContactsContract.Data.ContentUri, member);
            OpenPhoneContacts();
            // Group rows come after All contacts, sorted by name.
            Assert.Equal(new[] { "All contacts", "Family", "Friends" }, Rows());
            Phone.Item(0);
            // All contacts lists the contact in two groups once.
            Assert.Equal(new[] { "Anna Berg", "Ben Carter" }, Rows());
            Phone.Back();
            Phone.Item(2);
            Assert.Equal(new[] { "Anna Berg", "Ben Carter" }, Rows());

            Phone.LongItem(0);
            // Selects every phone contact so the export holds all downloaded cards, whose name,
            // phone, email and organization must survive the round trip.
            Phone.Tap("ck_all");
            Phone.Tap("b_export");
            string local = Phone.Messages.Last(m => m.EndsWith(".vcf"));
            vCard ben = vCard.ParseMultiple(local.Substring(local.IndexOf('/'))).Single(x => x.FormattedName == "Ben Carter");
            Assert.Equal("Carter", ben.Name.LastName);
            Assert.NotEmpty(ben.PhoneNumbers.Cast<object>());
            Assert.NotEmpty(ben.EmailAddresses.Cast<object>());
            Assert.False(string.IsNullOrEmpty(ben.Organization));
        }

        [Fact]
        public void CheckedPhoneContactIsDeleted()
        {
            NewPhone();
            AddAccount(ServerFixture.ICloudUser, ServerFixture.ICloudPassword);
            OpenFolder(0, "work");
            Phone.LongItem(0);
            Phone.Tap("ck_all");
            // Downloads every card of the work book, which gives two phone contacts.
            Phone.Tap("b_download");
            Phone.Wait();
            OpenPhoneContacts();
            Phone.Item(0);
            Assert.Equal(2, Rows().Length);

            Phone.LongItem(0);
            Phone.Check(0);
            Phone.Tap("b_delete");
            // Deleting the one checked contact leaves a single row after the list reloads.
            Assert.Single(Rows());
        }
    }
}
