/*
 * Main screen of an account, contact and calendar browser. OnCreate creates the Accounts table,
 * decodes the row icons and builds an SDFileLister whose items an SDFileAdapter shows in the
 * ListView. Each tap fills the lister's fields (credentials, listing kind, group or folder) and
 * raises sfl.level by one, from 0 to at most 3, before calling sfl.GetFiles; Back lowers it again.
 * Remote card listings and downloads run on zip_thread, while ZipPoll, posted on the UI handler
 * every 200 ms, copies zip_status into the title bar and shows the list again when the job ends.
 * At level 3 a long press turns on checkboxes for download, delete and .vcf export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Widget;
using Android.Graphics;
using Android.Database;
using Android.Provider;
using Android.Support.V7.App;
using Android.Support.Design.Widget;
using Mono.Data.Sqlite;
using CardDav.Card;

namespace ex_cloud_synchronizer
{
    /// <summary>
    /// The start screen: a list that SDFileLister fills with the saved accounts and the phone, then
    /// with address books and calendars, their folders and their contacts or events.
    /// </summary>
    [Activity(Label = "@string/app_name", Theme = "@style/AppTheme.NoActionBar", MainLauncher = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// Holds the navigation level, the selected account and folder fields, the listed items and
        /// the check count that the handlers below read and change.
        /// </summary>
        public SDFileLister sfl;
        /// <summary>
        /// Closed again at the end of OnCreate once the table exists.
        /// </summary>
        public SqliteConnection dbcon;
        /// <summary>
        /// Compared against "Google" and "web.de" in MyGetString and written as the AccountType of
        /// each raw contact that a download creates.
        /// </summary>
        public string appType = "";
        // 0 offers address books and calendars, 1 only address books, 2 only calendars.
        public int appRestriction = 0;
        /// <summary>
        /// A level 0 row with this name stands for the phone itself: it selects phone contacts
        /// instead of CardDAV and gets no edit or delete dialog.
        /// </summary>
        public string deviceName = "";
        public string PhotoPath = "";
        public string contactNote = "";
        public string uptoken = "";
        public bool destroying = false;
        // The background job of a remote contact listing or a download; zip_status is its progress.
        public Java.Lang.Thread zip_thread;
        /// <summary>
        /// A job can set it to "Done" to end polling even while its thread is still alive.
        /// </summary>
        public string zip_status = "";
        public CheckBox ck_all;
        public Button b_done;
        public Button b_download;
        public Button b_delete;
        public Button b_export;
        public FloatingActionButton fab;
        public TextView bartext;
        /// <summary>
        /// The icons are decoded once in OnCreate and kept in these public fields.
        /// </summary>
        public Bitmap head_logo;
        public Bitmap device_logo;
        public Bitmap google_logo;
        public Bitmap icloud_logo;
        public Bitmap card_logo;
        public Bitmap cal_logo;
        public Bitmap folder_logo;
        private SDFileAdapter adapter;
        private ListView listView;
        /// <summary>
        /// Built as the activity is constructed on the UI thread, so posted ZipPoll calls run there
        /// and may touch views.
        /// </summary>
        private Handler handler = new Handler();
        /// <summary>
        /// Passed to AccountActivity as the "DatabasePath" extra.
        /// </summary>
        private string fullDbPath = "";

        /// <summary>
        /// The order matters: views are looked up after SetContentView, and the table and icons are
        /// ready before the lister and adapter are built. The event handlers are attached last.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // As in AccountActivity, the build's resources decide the account type.
            appType = Resources.GetString(Resource.String.iCloud);
            SetContentView(Resource.Layout.activity_main);

            bartext = FindViewById<TextView>(Resource.Id.bartext);
            listView = FindViewById<ListView>(Resource.Id.listView1);
            fab = FindViewById<FloatingActionButton>(Resource.Id.fab);
            ck_all = FindViewById<CheckBox>(Resource.Id.ck_all);
            b_done = FindViewById<Button>(Resource.Id.b_done);
            b_download = FindViewById<Button>(Resource.Id.b_download);
            b_delete = FindViewById<Button>(Resource.Id.b_delete);
            b_export = FindViewById<Button>(Resource.Id.b_export);

            deviceName = Build.Model;
            // These go through MyGetString, which depends on appType being set above.
            contactNote = MyGetString(Resource.String.contact_note);
            uptoken = MyGetString(Resource.String.uptoken);

            string personal = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            PhotoPath = System.IO.Path.Combine(personal, "photos");
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(PhotoPath);

            fullDbPath = System.IO.Path.Combine(personal, "excloud.db");
            // SQLite creates the database file on first open if it is missing.
            dbcon = new SqliteConnection(String.Format("Data Source = {0};", fullDbPath));
            dbcon.Open();
            try
            {
                // SDFileLister and AccountActivity read the columns by position, so their order is
                // fixed; Reserved is read and written by none of them.
                SqliteCommand cmd = new SqliteCommand(dbcon);
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS Accounts (Id INTEGER PRIMARY KEY AUTOINCREMENT, Type TEXT, Account TEXT, Password TEXT, Verified INTEGER, CarddavHomeUrl TEXT, CaldavHomeUrl TEXT, ServerUrl TEXT, Reserved TEXT, AccessToken TEXT, RefreshToken TEXT)";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A failure here is only shown as a toast. Startup goes on, and the connection is
                // still closed below.
                PushLog(ex.Message, true);
            }
            dbcon.Close();

            head_logo = BitmapFactory.DecodeResource(Resources, Resource.Drawable.head);
            device_logo = BitmapFactory.DecodeResource(Resources, Resource.Drawable.device);
            google_logo = BitmapFactory.DecodeResource(Resources, Resource.Drawable.google);
            icloud_logo = BitmapFactory.DecodeResource(Resources, Resource.Drawable.icloud);
            card_logo = BitmapFactory.DecodeResource(Resources, Resource.Drawable.card);
            cal_logo = BitmapFactory.DecodeResource(Resources, Resource.Drawable.calendar);
            folder_logo = BitmapFactory.DecodeResource(Resources, Resource.Drawable.folder);

            sfl = new SDFileLister(this);
            // The adapter is handed sfl.items and is redrawn through OnSDFilesReady.
            adapter = new SDFileAdapter(this, sfl.items, 0);
            listView.Adapter = adapter;

            listView.ItemClick += ListView_ItemClick;
            listView.ItemLongClick += ListView_ItemLongClick;
            fab.Click += Fab_Click;
            ck_all.Click += Ck_all_Click;
            b_done.Click += B_done_Click;
            b_download.Click += B_download_Click;
            b_delete.Click += B_delete_Click;
            b_export.Click += B_export_Click;
        }

        /// <summary>
        /// The account list is read again whenever it is shown, so an account added or edited in
        /// AccountActivity appears on return.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            if (sfl.level == 0)
            {
                // Deeper levels keep their listing, so coming back from another screen does not
                // reset the navigation.
                sfl.GetFiles();
            }
        }

        protected override void OnDestroy()
        {
            destroying = true;
            base.OnDestroy();
        }

        /// <summary>
        /// Back goes up one level and leaves the app at level 0. It waits while a background job
        /// runs, since that job fills the same list.
        /// </summary>
        public override void OnBackPressed()
        {
            if (zip_thread != null)
            {
                return;
            }
            if (sfl.level == 0)
            {
                base.OnBackPressed();
                return;
            }
            // The parent level is listed again from the fields the earlier taps set.
            sfl.level--;
            sfl.GetFiles();
        }

        /// <summary>
        /// Returns the resource text with "iCloud" replaced by the account type's name for the two
        /// other types. For example, a text "iCloud account" reads "Google account" when appType is
        /// "Google". Any other type leaves the text unchanged.
        /// </summary>
        public string MyGetString(int id)
        {
            var x = Resources.GetString(id);
            if (appType == "Google")
            {
                x = x.Replace("iCloud", "Google");
            }
            else if (appType == "web.de")
            {
                x = x.Replace("iCloud", "web.de");
            }
            return x;
        }

        /// <summary>
        /// Logs the message; popup also shows it as a toast. Background jobs call it too, so the
        /// work is handed to the UI thread.
        /// </summary>
        public void PushLog(string s, bool popup = false)
        {
            // Null or empty messages are dropped, so they are neither logged nor toasted.
            if (s == null || s.Length == 0)
            {
                return;
            }
            RunOnUiThread(() =>
            {
                Android.Util.Log.Info("excloud", s);
                if (popup) Toast.MakeText(this, s, ToastLength.Long).Show();
            });
        }

        /// <summary>
        /// Also posts to the UI thread, so background jobs can call it; longShow chooses the toast
        /// duration.
        /// </summary>
        public void MessageBox(string s, bool longShow)
        {
            RunOnUiThread(() => Toast.MakeText(this, s, longShow ? ToastLength.Long : ToastLength.Short).Show());
        }

        /// <summary>
        /// Touches the adapter, so it must run on the UI thread, as it does from every caller in
        /// this class.
        /// </summary>
        public void OnSDFilesReady(string s)
        {
            adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// Finds a phone contact group by its title; -1 when there is none.
        /// </summary>
        public long AC_GetExistingGroup(ContentResolver cr, string title)
        {
            long id = -1;
            // A parameterized title match. If several groups share the title, the first row
            // returned gives the id.
            ICursor cursor = cr.Query(ContactsContract.Groups.ContentUri, new string[] { ContactsContract.Groups.InterfaceConsts.Id }, ContactsContract.Groups.InterfaceConsts.Title + "=?", new string[] { title }, null);
            if (cursor != null)
            {
                if (cursor.MoveToFirst())
                {
                    id = cursor.GetLong(0);
                }
                cursor.Close();
            }
            return id;
        }

        /// <summary>
        /// Creates a phone contact group and returns its id, or -1 when the insert fails.
        /// </summary>
        public long AC_InsertGroup(ContentResolver cr, string title, string note)
        {
            ContentValues values = new ContentValues();
            values.Put(ContactsContract.Groups.InterfaceConsts.Title, title);
            values.Put(ContactsContract.Groups.InterfaceConsts.Notes, note);
            // On success the returned URI ends in the new row's id, which ParseId reads.
            Android.Net.Uri uri = cr.Insert(ContactsContract.Groups.ContentUri, values);
            if (uri == null)
            {
                return -1;
            }
            return ContentUris.ParseId(uri);
        }

        /// <summary>
        /// Opens the tapped row one level down: an account hands its fields to the lister, the
        /// address book or calendar choice picks the kind of listing, and a folder or group
        /// becomes the one whose contacts or events are listed.
        /// </summary>
        private void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            SDFileItem item = sfl.items[e.Position];
            if (sfl.level == 0)
            {
                // Copies this account's credentials and home URLs, including for the phone row,
                // for the lister to use at deeper levels.
                sfl.m_account = item.ItemName;
                sfl.m_password = item.ItemPass;
                sfl.m_server_url = item.ItemUrl;
                sfl.m_card_home = item.ItemCardHome;
                sfl.m_cal_home = item.ItemCalHome;
                sfl.m_accesstoken = item.ItemAccessToken;
                sfl.m_refreshtoken = item.ItemRefreshToken;
            }
            else if (sfl.level == 1)
            {
                // Rows are told apart by their displayed text: only the row that matches the
                // address book string selects contacts, and any other row selects caldav.
                if (item.ItemName == MyGetString(Resource.String.addressbook))
                {
                    sfl.m_selected_webdav = sfl.m_account == deviceName ? "contact" : "carddav";
                }
                else
                {
                    sfl.m_selected_webdav = "caldav";
                }
            }
            else if (sfl.level == 2)
            {
                if (sfl.m_selected_webdav == "contact")
                {
                    // ItemTag is parsed as the group's numeric id; a tag that is not a number
                    // throws FormatException.
                    sfl.m_group_id = long.Parse(item.ItemTag);
                }
                else if (sfl.m_selected_webdav == "carddav")
                {
                    // Overwrites the address book home URL taken at level 0 with the chosen
                    // folder's URL.
                    sfl.m_card_home = item.ItemUrl;
                }
                else
                {
                    sfl.m_cal_home = item.ItemUrl;
                }
            }
            else
            {
                // A tap at level 3 does nothing.
                return;
            }
            // The level is raised only after the fields are set, so GetFiles sees the new level
            // together with the new choices.
            sfl.level++;
            if (sfl.level == 3 && sfl.m_selected_webdav == "carddav")
            {
                // The lister reports progress in zip_status and "Done" at the end instead of
                // calling OnSDFilesReady; the list is hidden meanwhile.
                listView.Visibility = Android.Views.ViewStates.Gone;
                RunZipJob(() => sfl.GetFiles());
                return;
            }
            // Every other listing runs straight on the UI thread.
            sfl.GetFiles();
        }

        /// <summary>
        /// Runs a job on zip_thread and shows zip_status in the title bar until the job says
        /// "Done" or ends.
        /// </summary>
        private void RunZipJob(Action job)
        {
            // Cleared first so that a "Done" left by the last job cannot end the new poll at its
            // first tick.
            zip_status = "";
            // Assigned before Start and before the first poll, so ZipPoll never reads null, and
            // Back is blocked for the whole job.
            zip_thread = new Java.Lang.Thread(job);
            zip_thread.Start();
            handler.PostDelayed(ZipPoll, 200);
        }

        private void ZipPoll()
        {
            bartext.Text = zip_status;
            // The poll also stops when the thread has died, for instance after an uncaught
            // exception, even though it never reported "Done".
            if (zip_status == "Done" || !zip_thread.IsAlive)
            {
                // Clearing it lets Back work again.
                zip_thread = null;
                bartext.Text = MyGetString(Resource.String.browse_remote);
                listView.Visibility = Android.Views.ViewStates.Visible;
                OnSDFilesReady("");
                return;
            }
            // Checks again every 200 ms until one of the end conditions holds.
            handler.PostDelayed(ZipPoll, 200);
        }

        /// <summary>
        /// At level 0 a saved account, but not the phone, gets an edit, delete or cancel dialog. At
        /// level 3 a contact or CardDAV listing enters checkbox mode, while calendar listings and
        /// other levels ignore the long press.
        /// </summary>
        private void ListView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            SDFileItem item = sfl.items[e.Position];
            if (sfl.level == 0 && item.ItemName != deviceName)
            {
                new AlertDialog.Builder(this)
                    .SetTitle(item.ItemName)
                    .SetPositiveButton(MyGetString(Resource.String.edit), (s, a) =>
                    {
                        var intent = new Intent(this, typeof(AccountActivity));
                        intent.PutExtra("DatabasePath", fullDbPath);
                        // The row's database id tells AccountActivity which account to open;
                        // Fab_Click passes no OpenId.
                        intent.PutExtra("OpenId", item.Id);
                        StartActivity(intent);
                    })
                    .SetNegativeButton(MyGetString(Resource.String.delete), (s, a) =>
                    {
                        // The account row is deleted, then the account list is read again.
                        sfl.DeleteItemById(item.Id);
                        sfl.GetFiles();
                    })
                    .SetNeutralButton(MyGetString(Resource.String.cancel), (s, a) => { })
                    .Show();
            }
            else if (sfl.level == 3 && (sfl.m_selected_webdav == "contact" || sfl.m_selected_webdav == "carddav"))
            {
                sfl.SetShowCheckBox(true);
                OnSDFilesReady("");
            }
        }

        private void Fab_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(AccountActivity));
            intent.PutExtra("DatabasePath", fullDbPath);
            StartActivity(intent);
        }

        /// <summary>
        /// Checks or unchecks every row, keeping ck_count and the buttons in step as
        /// Ck_CheckedChange does for a single row.
        /// </summary>
        private void Ck_all_Click(object sender, EventArgs e)
        {
            foreach (SDFileItem item in sfl.items)
            {
                // For example, checking the box with 12 rows sets ck_count to 12 and shows the
                // buttons, and unchecking it sets 0 and hides them.
                item.IsChecked = ck_all.Checked;
            }
            sfl.ck_count = ck_all.Checked ? sfl.items.Count : 0;
            sfl.SetShow3Buttons(sfl.ck_count > 0);
            OnSDFilesReady("");
        }

        /// <summary>
        /// Clears every check and leaves checkbox mode.
        /// </summary>
        private void B_done_Click(object sender, EventArgs e)
        {
            foreach (SDFileItem item in sfl.items)
            {
                item.IsChecked = false;
            }
            sfl.ck_count = 0;
            sfl.SetShowCheckBox(false);
            OnSDFilesReady("");
        }

        private List<SDFileItem> CheckedItems()
        {
            return sfl.items.Where(x => x.IsChecked).ToList();
        }

        /// <summary>
        /// Copies the checked remote cards to the phone's contacts on zip_thread.
        /// </summary>
        private void B_download_Click(object sender, EventArgs e)
        {
            // Taken before B_done_Click clears the checks, since CheckedItems would return nothing
            // afterwards.
            List<SDFileItem> list = CheckedItems();
            B_done_Click(sender, e);
            listView.Visibility = Android.Views.ViewStates.Gone;
            // Each card is fetched and inserted on the worker thread. A failing card is toasted
            // and the loop moves on to the next one.
            RunZipJob(() =>
            {
                int count = 0;
                foreach (SDFileItem item in list)
                {
                    count++;
                    // Set before the fetch, so the second of five cards shows "2/5".
                    zip_status = count.ToString() + "/" + list.Count.ToString();
                    try
                    {
                        InsertContact(sfl.client.GetVCard(item.ItemUrl), item.ItemUrl);
                    }
                    catch (Exception ex)
                    {
                        PushLog(ex.Message, true);
                    }
                }
                zip_status = "Done";
            });
        }

        // ContactItem phone fields and the phone type each becomes.
        private static readonly Dictionary<string, int> phoneTypes = new Dictionary<string, int>
        {
            { "MobileTelephoneNumber", 2 }, { "HomeTelephoneNumber", 1 }, { "Home2TelephoneNumber", 1 },
            { "BusinessTelephoneNumber", 3 }, { "Business2TelephoneNumber", 3 }, { "HomeFaxNumber", 5 },
            { "BusinessFaxNumber", 4 }, { "PagerNumber", 6 }, { "OtherTelephoneNumber", 7 },
            { "CarTelephoneNumber", 9 }, { "CompanyMainTelephoneNumber", 10 }, { "PrimaryTelephoneNumber", 12 },
        };

        /// <summary>
        /// Writes one card as a phone contact: name, phones, emails, company and title, photo and
        /// the group that uid2groupid maps its UID to.
        /// </summary>
        private void InsertContact(vCard vc, string davName)
        {
            Dictionary<string, string> prop = vc.ContactItem;
            ContentValues values = new ContentValues();
            values.Put(ContactsContract.RawContacts.InterfaceConsts.AccountName, sfl.m_account);
            values.Put(ContactsContract.RawContacts.InterfaceConsts.AccountType, appType);
            // The raw contact is filed under the selected account and appType; its id links every
            // data row that follows.
            long rawId = ContentUris.ParseId(ContentResolver.Insert(ContactsContract.RawContacts.ContentUri, values));

            string name = prop.ContainsKey("FullName") ? prop["FullName"] : "";
            // StructuredName takes the display name in data1, the given name in data2 and the
            // family name in data3. A missing first or last name is null and left out, while a
            // missing FullName is still written as "".
            InsertData(rawId, ContactsContract.CommonDataKinds.StructuredName.ContentItemType, name,
                prop.ContainsKey("FirstName") ? prop["FirstName"] : null, prop.ContainsKey("LastName") ? prop["LastName"] : null);
            // One phone row is written per non-empty field, with the number in data1 and the
            // mapped type in data2.
            foreach (KeyValuePair<string, int> p in phoneTypes)
            {
                if (prop.ContainsKey(p.Key) && prop[p.Key] != "")
                {
                    InsertData(rawId, ContactsContract.CommonDataKinds.Phone.ContentItemType, prop[p.Key], p.Value.ToString());
                }
            }
            // Looks up the keys Email1Address through Email10Address, writing each non-empty one
            // as an email row with "3" in data2.
            for (int i = 1; i <= 10; i++)
            {
                string key = "Email" + i.ToString() + "Address";
                if (prop.ContainsKey(key) && prop[key] != "")
                {
                    InsertData(rawId, ContactsContract.CommonDataKinds.Email.ContentItemType, prop[key], "3");
                }
            }
            if (prop.ContainsKey("CompanyName") || prop.ContainsKey("JobTitle"))
            {
                // Organization takes the company in data1 and the title in data4. The two nulls
                // skip data2 and data3, and a missing key is left out too.
                InsertData(rawId, ContactsContract.CommonDataKinds.Organization.ContentItemType,
                    prop.ContainsKey("CompanyName") ? prop["CompanyName"] : null, null, null, prop.ContainsKey("JobTitle") ? prop["JobTitle"] : null);
            }
            if (prop.ContainsKey("PHOTODATA") && prop["PHOTODATA"] != "")
            {
                byte[] photo;
                // A URL photo is fetched through adapter.GrabUrl, whose returned file path is read
                // here; any other value is decoded as base64. A FormatException reaches the
                // download loop's catch, and the rows written so far stay.
                if (prop["PHOTODATA"].StartsWith("http"))
                {
                    photo = File.ReadAllBytes(adapter.GrabUrl(davName, prop["PHOTODATA"], sfl.m_account, sfl.m_password));
                }
                else
                {
                    photo = Convert.FromBase64String(prop["PHOTODATA"]);
                }
                values = new ContentValues();
                values.Put(ContactsContract.Data.InterfaceConsts.RawContactId, rawId);
                values.Put(ContactsContract.Data.InterfaceConsts.Mimetype, ContactsContract.CommonDataKinds.Photo.ContentItemType);
                // The photo is bytes, so it is put here directly instead of going through the
                // string-only InsertData.
                values.Put(ContactsContract.CommonDataKinds.Photo.PhotoColumnId, photo);
                ContentResolver.Insert(ContactsContract.Data.ContentUri, values);
            }
            // Group membership is written only when the card's UID has an entry in uid2groupid,
            // with the mapped group id in data1.
            if (prop.ContainsKey("UID") && sfl.uid2groupid.ContainsKey(prop["UID"]))
            {
                InsertData(rawId, ContactsContract.CommonDataKinds.GroupMembership.ContentItemType, sfl.uid2groupid[prop["UID"]]);
            }
        }

        /// <summary>
        /// Adds one data row; the values fill data1, data2 and so on, and null ones are left out.
        /// </summary>
        private void InsertData(long rawId, string mimetype, params string[] data)
        {
            // For example, InsertData(id, type, "Ann", null, "Lee") writes data1 = "Ann" and data3
            // = "Lee" and leaves data2 unset.
            ContentValues values = new ContentValues();
            values.Put(ContactsContract.Data.InterfaceConsts.RawContactId, rawId);
            values.Put(ContactsContract.Data.InterfaceConsts.Mimetype, mimetype);
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != null)
                {
                    values.Put("data" + (i + 1).ToString(), data[i]);
                }
            }
            ContentResolver.Insert(ContactsContract.Data.ContentUri, values);
        }

        /// <summary>
        /// Deletes the checked phone contacts, then lists again.
        /// </summary>
        private void B_delete_Click(object sender, EventArgs e)
        {
            foreach (SDFileItem item in CheckedItems())
            {
                // At this level ItemTag holds the contact id, and every raw contact belonging to
                // that contact is deleted.
                ContentResolver.Delete(ContactsContract.RawContacts.ContentUri, ContactsContract.RawContacts.InterfaceConsts.ContactId + "=?", new string[] { item.ItemTag });
            }
            sfl.GetFiles();
        }

        /// <summary>
        /// Writes the checked contacts as one .vcf file in the phone's storage: remote cards as
        /// the server sent them, phone contacts made into vCards.
        /// </summary>
        private void B_export_Click(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            foreach (SDFileItem item in CheckedItems())
            {
                if (sfl.m_selected_webdav == "carddav")
                {
                    // The remote source is trimmed and ends in CRLF, so consecutive cards in the
                    // file are cleanly separated.
                    sb.Append(sfl.client.GetVCard(item.ItemUrl).vCardSourceDL.TrimEnd() + "\r\n");
                }
                else
                {
                    sb.Append(PhoneContactToVCard(item.ItemTag).ToString());
                }
            }
            // The yyyyMMddHHmmss stamp has one-second resolution, so two exports in the same
            // second share a name, and WriteAllText overwrites the earlier file.
            string file = System.IO.Path.Combine(GetExternalFilesDir(null).AbsolutePath, "contacts_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".vcf");
            File.WriteAllText(file, sb.ToString());
            // The saved path is shown as a toast.
            PushLog(file, true);
        }

        /// <summary>
        /// Reads every data row of the contact and maps names, phones, emails and company; other
        /// kinds are skipped. A contact with no rows gives an empty vCard.
        /// </summary>
        private vCard PhoneContactToVCard(string contactId)
        {
            vCard vc = new vCard();
            ICursor cursor = ContentResolver.Query(ContactsContract.Data.ContentUri, null, ContactsContract.Data.InterfaceConsts.ContactId + "=?", new string[] { contactId }, null);
            if (cursor != null && cursor.MoveToFirst())
            {
                do
                {
                    string mimetype = sfl.GetColumnStringSafe(cursor, ContactsContract.Data.InterfaceConsts.Mimetype);
                    string data1 = sfl.GetColumnStringSafe(cursor, "data1");
                    if (mimetype == ContactsContract.CommonDataKinds.StructuredName.ContentItemType)
                    {
                        vc.FormattedName = data1;
                        // Passes data3 (the family name) before data2 (the given name).
                        vc.Name = new Name(sfl.GetColumnStringSafe(cursor, "data3"), sfl.GetColumnStringSafe(cursor, "data2"), "", "", "");
                    }
                    else if (mimetype == ContactsContract.CommonDataKinds.Phone.ContentItemType)
                    {
                        // The stored type in data2 becomes the TYPE parameter through
                        // PhoneTypeName.
                        vc.Items.Add("TEL", "TYPE=" + PhoneTypeName(sfl.GetColumnStringSafe(cursor, "data2")), data1);
                    }
                    else if (mimetype == ContactsContract.CommonDataKinds.Email.ContentItemType)
                    {
                        vc.Items.Add("EMAIL", "TYPE=INTERNET", data1);
                    }
                    else if (mimetype == ContactsContract.CommonDataKinds.Organization.ContentItemType)
                    {
                        // Only the company in data1 is exported, not the job title.
                        vc.Organization = data1;
                    }
                }
                while (cursor.MoveToNext());
                cursor.Close();
            }
            return vc;
        }

        /// <summary>
        /// Maps "1" to HOME, "2" to CELL and "3" to WORK; anything else, null included, falls to
        /// VOICE.
        /// </summary>
        private static string PhoneTypeName(string type)
        {
            switch (type)
            {
                case "1": return "HOME";
                case "2": return "CELL";
                case "3": return "WORK";
                default: return "VOICE";
            }
        }
    }
}
