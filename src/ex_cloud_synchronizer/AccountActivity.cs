/*
 * Lets the user add or edit one sync account, check its credentials against the service and store
 * it in the Accounts table of a SQLite database. OnCreate reads the database path and OpenId from
 * the launching Intent, loads an existing row when OpenId is non-negative, and adapts the screen
 * to appType. The test button runs auto-discovery through a DAV client, or for Google hands off to
 * the Oauth2 activity. Only a successful test enables the save button, whose handler writes the
 * URLs that the client discovered. The single SqliteConnection is opened and closed around each
 * use rather than held open.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Widget;
using Square.Picasso;
using Mono.Data.Sqlite;
using System.IO;
using System.Data;
using Android.Support.V7.Widget;
using Android.Support.V7.App;
using Android.Graphics;
using Android.Net;
using Android.Util;

namespace ex_cloud_synchronizer
{
    [Activity(Label = "@string/app_name", Theme = "@style/AppTheme.NoActionBar", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class AccountActivity : AppCompatActivity
    {
        /// <summary>
        /// Row Id of the account being edited. OnCreate replaces this initial value with the OpenId
        /// extra, which defaults to -1 and means a new account. After a first insert it holds the
        /// new row id, so later saves update that row.
        /// </summary>
        private long openId = 1;
        /// <summary>
        /// Service name taken from the iCloud string resource. It is compared against "iCloud",
        /// "Google" and "web.de" throughout to pick the discovery, storage and text variants.
        /// </summary>
        public string appType = "";
        private string fullDbPath = "";
        /// <summary>
        /// OAuth tokens passed in the Intent as AT and RT after the Google sign-in. Only the Google
        /// branches of BSave_Click store them.
        /// </summary>
        private string accessToken = "";
        private string refreshToken = "";
        /// <summary>
        /// Shared by OnCreate and BSave_Click; each one opens it, runs its commands and closes it
        /// again.
        /// </summary>
        private SqliteConnection dbcon;
        private Button bReset;
        private Button bTest;
        private Button bSave;
        private ImageButton bTestImg;
        private EditText mAcct;
        private EditText mPass;
        private TextView log;
        private TextView heading;
        private TextView hinttext;
        /// <summary>
        /// Keeps the results of the last discovery (server URL, home URLs, discovered collections)
        /// that BSave_Click writes, so saving depends on an earlier successful test with this same
        /// instance.
        /// </summary>
        private DAV client;
        public Bitmap tuto;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            appType = Resources.GetString(Resource.String.iCloud);
            SetContentView(Resource.Layout.activity_account);

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);

            SetSupportActionBar(toolbar);
            this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            this.SupportActionBar.SetHomeButtonEnabled(false);

            toolbar.NavigationClick += Toolbar_NavigationClick;

            bReset = FindViewById<Button>(Resource.Id.button5);
            bTest = FindViewById<Button>(Resource.Id.button4);
            bTestImg = FindViewById<ImageButton>(Resource.Id.button6);
            bTestImg.SetImageResource(Resource.Drawable.testicon);
            bSave = FindViewById<Button>(Resource.Id.button3);
            mPass = FindViewById<EditText>(Resource.Id.editText2);
            mAcct = FindViewById<EditText>(Resource.Id.editText1);
            log = FindViewById<TextView>(Resource.Id.testLog);
            heading = FindViewById<TextView>(Resource.Id.textView3);
            hinttext = FindViewById<TextView>(Resource.Id.hinttext);

            bReset.Click += BReset_Click;
            bTest.Click += BTest_Click;
            bTestImg.Click += BTest_Click;
            bSave.Click += BSave_Click;

            // Save stays disabled until a test succeeds, because the stored URLs come from the
            // client's discovery.
            bSave.Enabled = false;

            mAcct.Enabled = true;
            mPass.Enabled = true;

            // Falls back to excloud.db in the personal folder when the caller gave no path.
            fullDbPath = this.Intent.GetStringExtra("DatabasePath");
            if (fullDbPath == null)
            {
                fullDbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "excloud.db");
            }

            // A missing OpenId yields -1, which selects the add-account mode below.
            openId = this.Intent.GetLongExtra("OpenId", -1);
            dbcon = new SqliteConnection(String.Format("Data Source = {0};", fullDbPath));

            client = new DAV();

            if (openId >= 0L)
            {
                toolbar.Subtitle = Resources.GetString(Resource.String.title_edit_acct);
                // Open sits outside the try, so a failure to open is not caught by this handler.
                dbcon.Open();
                try
                {
                    SqliteCommand cmd = new SqliteCommand(dbcon);
                    // Columns are read by position: index 2 as the account and index 3 as the
                    // password, so those two must keep their places in the Accounts column order.
                    cmd.CommandText = "SELECT * FROM Accounts WHERE Id=?1";
                    cmd.Parameters.AddWithValue("1", openId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // A NULL column makes the string cast throw. The catch below shows the
                            // message as a toast, and the fields keep whatever had already been
                            // set.
                            mAcct.Text = (string)r[2];
                            mPass.Text = (string)r[3];
                            bSave.Enabled = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PushLog(ex.Message, true);
                }
                dbcon.Close();
            }
            else
            {
                toolbar.Subtitle = Resources.GetString(Resource.String.title_add_acct);
            }

            var gAcct = Resources.GetString(Resource.String.iCloudMail);
            // Swaps iCloud in the heading for the active service name; see MyStringReplace.
            heading.Text = MyStringReplace(heading.Text);

            DisplayMetrics met = new DisplayMetrics();
            this.WindowManager.DefaultDisplay.GetMetrics(met);
            int w = met.WidthPixels;

            ImageView img = FindViewById<ImageView>(Resource.Id.imageView1);

            if (appType == "iCloud")
            {
                // Chooses between two tutorial images depending on which of the two listed values
                // the localized iCloudMail string has.
                if (gAcct == "設定" || gAcct == "设置")
                {
                    // A height of 0 lets Picasso scale the image to the screen width while keeping
                    // its aspect ratio.
                    Picasso.With(this).Load(Resource.Drawable.icloudMailZZ).Resize(w, 0).Into(img);
                }
                else
                {
                    Picasso.With(this).Load(Resource.Drawable.icloudMailZZss).Resize(w, 0).Into(img);
                }
            }

            // Google accounts use OAuth instead of a password, so the password field and the test,
            // reset and save buttons are hidden until sign-in data arrives.
            if (appType == "Google")
            {
                bTest.Visibility = Android.Views.ViewStates.Gone;
                bReset.Visibility = Android.Views.ViewStates.Gone;
                bSave.Visibility = Android.Views.ViewStates.Gone;
                mPass.Visibility = Android.Views.ViewStates.Gone;
                mPass.Enabled = false;
                bTest.Text = Resources.GetString(Resource.String.scanqr);
                hinttext.Text = Resources.GetString(Resource.String.scanqr_hint);

                var myMail = Intent.GetStringExtra("Email");
                if (myMail != null &&
                    myMail != "")
                {
                    mAcct.Text = myMail;
                }

                // A non-empty Code extra marks a return from sign-in. The access token is then
                // handed to the client in the slot where BTest_Click passes the account, and
                // discovery runs at once for the address in mAcct.
                var myCode = Intent.GetStringExtra("Code");
                if (myCode != null &&
                    myCode != "")
                {
                    accessToken = Intent.GetStringExtra("AT");
                    refreshToken = Intent.GetStringExtra("RT");
                    client.InitSettings("", accessToken, "", "", "");
                    bool a = client.AutoDiscoveryGMail(mAcct.Text);
                    if (a)
                    {
                        PushLog(Resources.GetString(Resource.String.test_done), false);
                        foreach (KeyValuePair<string, string> x in client.autoDiscoveredContacts)
                        {
                            PushLog(x.Key + " => " + x.Value, false);
                        }

                        // Same end state as a successful BTest_Click: testing and editing are
                        // locked, and save is enabled and shown.
                        bTest.Enabled = false;
                        bTestImg.Visibility = Android.Views.ViewStates.Gone;
                        bSave.Enabled = true;
                        bSave.Visibility = Android.Views.ViewStates.Visible;

                        mAcct.Enabled = false;
                    }
                    else
                    {
                        PushLog(Resources.GetString(Resource.String.test_fail), false);
                        PushLog(client.responseLog, false);
                        PushLog(client.lastError, false);
                    }

                }

                Picasso.With(this).Load(Resource.Drawable.google_auth_button).Resize(w, 0).Into(img);
            }
        }

        /// <summary>
        /// Replaces every "iCloud" in x with the active service name for Google or web.de and
        /// returns x unchanged for other types. For example, "Add iCloud account" becomes "Add
        /// web.de account".
        /// </summary>
        public string MyStringReplace(string x)
        {
            string y = x;

            if (appType == "Google")
            {
                y = y.Replace("iCloud", "Google");
            }
            else if (appType == "web.de")
            {
                y = y.Replace("iCloud", "web.de");
            }

            return y;
        }

        /// <summary>
        /// Applies the same substitution as MyStringReplace to the string resource with the given
        /// id.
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
        /// Goes back by starting MainActivity anew and finishing this screen.
        /// </summary>
        private void Toolbar_NavigationClick(object sender, Android.Support.V7.Widget.Toolbar.NavigationClickEventArgs e)
        {
            var intent = new Intent(this, typeof(MainActivity));
            StartActivity(intent);
            Finish();
        }

        /// <summary>
        /// Appends s to the on-screen log and, when popup is set, also shows it as a long toast.
        /// Null or empty text is ignored. The toast gets the raw text, while the log line has
        /// trailing whitespace removed and one newline added.
        /// </summary>
        public void PushLog(string s, bool popup = false)
        {
            if (s == null || s.Length == 0)
            {
                return;
            }
            if (popup) Toast.MakeText(this, s, ToastLength.Long).Show();
            s = s.TrimEnd();
            this.log.Append(s + "\n");
        }

        /// <summary>
        /// Writes the tested account: an UPDATE when openId refers to a row, otherwise an INSERT.
        /// Verified is always stored as 1.
        /// </summary>
        private void BSave_Click(object sender, System.EventArgs e)
        {
            dbcon.Open();

            try
            {
                // Id is bound to ?8 in both SET and WHERE, so the row keeps its id. The Google
                // variant also stores the tokens, saves detectAddressbook as the CardDAV home and
                // leaves the CalDAV home empty.
                if (openId >= 0L)
                {
                    SqliteCommand cmd = new SqliteCommand(dbcon);
                    if (appType == "Google")
                    {
                        cmd.CommandText = "UPDATE Accounts SET Id=?8,Type=?1,Account=?2,Password=?3,AccessToken=?9,RefreshToken=?10,Verified=?4,CarddavHomeUrl=?5,CaldavHomeUrl=?6,ServerUrl=?7 WHERE Id=?8";
                        cmd.Parameters.AddWithValue("1", appType);
                        cmd.Parameters.AddWithValue("2", mAcct.Text);
                        cmd.Parameters.AddWithValue("3", mPass.Text);
                        cmd.Parameters.AddWithValue("4", 1);
                        cmd.Parameters.AddWithValue("5", client.detectAddressbook);
                        cmd.Parameters.AddWithValue("6", "");
                        cmd.Parameters.AddWithValue("7", client.serverUrl);
                        cmd.Parameters.AddWithValue("8", openId);
                        cmd.Parameters.AddWithValue("9", accessToken);
                        cmd.Parameters.AddWithValue("10", refreshToken);
                    }
                    else
                    {
                        cmd.CommandText = "UPDATE Accounts SET Id=?8,Type=?1,Account=?2,Password=?3,Verified=?4,CarddavHomeUrl=?5,CaldavHomeUrl=?6,ServerUrl=?7 WHERE Id=?8";
                        cmd.Parameters.AddWithValue("1", appType);
                        cmd.Parameters.AddWithValue("2", mAcct.Text);
                        cmd.Parameters.AddWithValue("3", mPass.Text);
                        cmd.Parameters.AddWithValue("4", 1);
                        cmd.Parameters.AddWithValue("5", client.detectCardHome);
                        cmd.Parameters.AddWithValue("6", client.detectCalendarHome);
                        cmd.Parameters.AddWithValue("7", client.serverUrl);
                        cmd.Parameters.AddWithValue("8", openId);
                    }
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    SqliteCommand cmd = new SqliteCommand(dbcon);
                    if (appType == "Google")
                    {
                        cmd.CommandText = "INSERT INTO Accounts(Type,Account,Password,AccessToken,RefreshToken,Verified,CarddavHomeUrl,CaldavHomeUrl,ServerUrl) VALUES(?1,?2,?3,?4,?5,?6,?7,?8,?9)";
                        cmd.Parameters.AddWithValue("1", appType);
                        cmd.Parameters.AddWithValue("2", mAcct.Text);
                        cmd.Parameters.AddWithValue("3", mPass.Text);
                        cmd.Parameters.AddWithValue("4", accessToken);
                        cmd.Parameters.AddWithValue("5", refreshToken);
                        cmd.Parameters.AddWithValue("6", 1);
                        cmd.Parameters.AddWithValue("7", client.detectAddressbook);
                        cmd.Parameters.AddWithValue("8", "");
                        cmd.Parameters.AddWithValue("9", client.serverUrl);
                    }
                    else
                    {
                        cmd.CommandText = "INSERT INTO Accounts(Type,Account,Password,Verified,CarddavHomeUrl,CaldavHomeUrl,ServerUrl) VALUES(?1,?2,?3,?4,?5,?6,?7)";
                        cmd.Parameters.AddWithValue("1", appType);
                        cmd.Parameters.AddWithValue("2", mAcct.Text);
                        cmd.Parameters.AddWithValue("3", mPass.Text);
                        cmd.Parameters.AddWithValue("4", 1);
                        cmd.Parameters.AddWithValue("5", client.detectCardHome);
                        cmd.Parameters.AddWithValue("6", client.detectCalendarHome);
                        cmd.Parameters.AddWithValue("7", client.serverUrl);
                    }

                    // The new row id is read with last_insert_rowid on the same open connection,
                    // because SQLite tracks it per connection. Storing it in openId makes the next
                    // save an UPDATE instead of a second INSERT.
                    if (cmd.ExecuteNonQuery() == 1)
                    {
                        cmd.CommandText = "SELECT last_insert_rowid()";
                        using (SqliteDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var t = MyGetString(Resource.String.msg_add_acct);
                                PushLog(t + " (" + r[0] + ")", false);
                                // SQLite returns integers as 64-bit values, hence the cast to
                                // long.
                                openId = (long)r[0];
                            }
                        }
                    }
                }
                // Reached only when no exception occurred, so a failed save leaves the button
                // enabled for another try.
                bSave.Enabled = false;
            }
            catch (Exception ex)
            {
                PushLog(ex.Message, true);
            }
            dbcon.Close();
        }

        /// <summary>
        /// Validates the input, then either starts the Google sign-in or runs discovery for iCloud
        /// or web.de. An account without @ stops here with a toast.
        /// </summary>
        private void BTest_Click(object sender, System.EventArgs e)
        {
            if (!mAcct.Text.Contains("@"))
            {
                PushLog(Resources.GetString(Resource.String.error_missingatsymbol), true);
                return;
            }

            // Only iCloud requires a dash in the password; other services skip this check.
            if (appType == "iCloud" &&
                !mPass.Text.Contains("-"))
            {
                // app specific passwords have this structure: xxxx-xxxx-xxxx-xxxx
                PushLog(Resources.GetString(Resource.String.error_missingdash), true);
                return;
            }

            // Google hands the address, plus the row id when editing, to the Oauth2 activity and
            // closes this screen.
            if (appType == "Google")
            {
                var intent = new Intent(this, typeof(Oauth2));
                intent.PutExtra("Email", mAcct.Text);
                if (openId >= 0L)
                {
                    intent.PutExtra("OpenId", openId);
                }
                StartActivity(intent);
                Finish();
            }
            else
            {
                // Configures the client with the account and password. Any appType other than
                // iCloud or web.de leaves a at false and reports a failure.
                client.InitSettings("", mAcct.Text, mPass.Text, "", "");

                bool a = false;

                if (appType == "iCloud")
                {
                    a = client.AutoDiscoveryIcloud(0);
                }
                else if (appType == "web.de")
                {
                    a = client.AutoDiscoveryWebDe(0);
                }
                // On success the discovered contacts, calendars and tasks are logged as name =>
                // value. The inputs are then locked so the saved data matches what was tested, and
                // save is enabled.
                if (a)
                {
                    PushLog(Resources.GetString(Resource.String.test_done), false);
                    foreach (KeyValuePair<string, string> x in client.autoDiscoveredContacts)
                    {
                        PushLog(x.Key + " => " + x.Value, false);
                    }
                    foreach (KeyValuePair<string, string> y in client.autoDiscoveredCalendars)
                    {
                        PushLog(y.Key + " => " + y.Value, false);
                    }
                    foreach (KeyValuePair<string, string> z in client.autoDiscoveredTasks)
                    {
                        PushLog(z.Key + " => " + z.Value, false);
                    }

                    bTest.Enabled = false;
                    bSave.Enabled = true;

                    mAcct.Enabled = false;
                    mPass.Enabled = false;
                }
                else
                {
                    // On failure the server response and the last error are added to the log;
                    // PushLog skips either one if it is empty.
                    PushLog(Resources.GetString(Resource.String.test_fail), false);
                    PushLog(client.responseLog, false);
                    PushLog(client.lastError, false);
                }
            }
        }

        /// <summary>
        /// Clears both fields and returns to the untested state. The password field stays disabled
        /// for Google, since it signs in without one.
        /// </summary>
        private void BReset_Click(object sender, System.EventArgs e)
        {
            mPass.Text = "";
            mAcct.Text = "";
            bSave.Enabled = false;
            bTest.Enabled = true;
            mAcct.Enabled = true;
            if (appType == "Google")
            {
                mPass.Enabled = false;
            }
            else
            {
                mPass.Enabled = true;
            }
        }
    }
}
