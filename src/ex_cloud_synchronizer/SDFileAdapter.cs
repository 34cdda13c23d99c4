/*
 * Fills the rows of a list whose items sit on levels 0 to 3, and caches remote entry photos as
 * image files under MainActivity.PhotoPath. GetView picks icons and texts by level, masks
 * addresses and URLs when censorship is on, and starts a ThumbGen task for each level-3 row whose
 * photo is an http or https URL. ThumbGen downloads in the background, names the file with a .jpg
 * or .png suffix taken from the response content type, and loads it into the row's ImageView only
 * if that view is still tagged with the same task. Checkbox changes update each item's IsChecked
 * flag and the shared count on context.sfl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Square.Picasso;

namespace ex_cloud_synchronizer
{
    /// <summary>
    /// Downloads one row's photo in the background. Execute takes, in this order, the item URL
    /// (used as the cache file name), the photo URL, the account and the password.
    /// </summary>
    public class ThumbGen : AsyncTask
    {

        private ImageView img;
        private string path;
        MainActivity context;

        public ThumbGen(MainActivity c, ImageView i)
        {
            context = c;
            img = i;
            // The row's image belongs to the newest task started for it.
            img.Tag = this;
            path = "";
        }

        /// <summary>
        /// True when file resolves inside folder. The trailing separator is added so that
        /// /photos2/a does not pass as inside /photos. Paths are made full first, which resolves ..
        /// segments, so /photos/../a fails. An empty folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(file).StartsWith(baseDir, StringComparison.Ordinal);
        }

        protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] @params)
        {
            // Heavy work goes here.
            var urlid = (string)@params[0];
            var urlvalue = (string)@params[1];
            var acct = (string)@params[2];
            var password = (string)@params[3];
            string url = "";
            string realFname = "";

            try

            {
                // The item URL becomes the cache file name, and a name that would resolve outside
                // PhotoPath is refused.
                realFname = Path.Combine(context.PhotoPath, urlid);
                if (!IsInsideFolder(context.PhotoPath, realFname))
                {
                    return false;
                }
                // A cached .jpg wins over a .png, and either one skips the download.
                if (File.Exists(realFname + ".jpg"))
                {
                    path = realFname + ".jpg";
                    return true;
                }
                if (File.Exists(realFname + ".png"))
                {
                    path = realFname + ".png";
                    return true;
                }
                var req = (HttpWebRequest)WebRequest.Create(urlvalue);
                var uri = new Uri(urlvalue);
                // Credentials are sent only for iCloud accounts and only to hosts ending in
                // icloud.com.
                if (context.appType == "iCloud" &&
                    uri.Host.EndsWith("icloud.com"))
                {
                    // add credentials for photos access on iCloud
                    req.PreAuthenticate = true;
                    req.Credentials = new NetworkCredential(acct, password);
                }
                var res = req.GetResponse();
                var stream = res.GetResponseStream();

                byte[] bytes;
                using (BinaryReader br = new BinaryReader(stream))
                {
                    // Reads at most 512 KiB (524288 bytes) of the response; anything beyond that
                    // is not stored.
                    bytes = br.ReadBytes(1024 * 512);
                    br.Close();
                }
                stream.Close();
                res.Close();

                // Writes to the bare name first and renames the file once the content type is
                // known.
                var writeStream = new FileStream(realFname, FileMode.Create);
                var binaryWriter = new BinaryWriter(writeStream);

                try
                {
                    binaryWriter.Write(bytes);
                }
                finally
                {
                    writeStream.Close();
                    binaryWriter.Close();
                    // The finally block renames even when the write throws. For a content type
                    // other than JPEG or PNG the suffix stays empty, so the .jpg and .png lookups
                    // above will not find that file on later binds.
                    string suffix = "";
                    if (res.ContentType == "image/jpeg")
                    {
                        suffix = ".jpg";
                    }
                    else if (res.ContentType == "image/png")
                    {
                        suffix = ".png";
                    }
                    File.Move(realFname, realFname + suffix);
                    if (File.Exists(realFname + suffix))
                    {
                        url = realFname + suffix;
                    }
                }

                path = url;

            }
            catch (Exception e)
            {
                // Any failure, whether network or file, reports false, so the row gets the default
                // head image.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on the UI thread after DoInBackground. A failed download or a closing activity
        /// shows head_logo. A photo is loaded only while a file exists at path and sfl.level is
        /// still 3; otherwise head_logo is shown.
        /// </summary>
        protected override void OnPostExecute(Java.Lang.Object result)
        {
            // Executes on UI thread
            // A row bound again since this task started keeps what it shows now.
            if (img.Tag != this)
            {
                return;
            }
            bool b = (bool)result;
            if (!b || context.destroying == true)
            {
                img.SetImageBitmap(context.head_logo);
                return;
            }
            if (img != null &&
                path != "" &&
                File.Exists(path) &&
                context.sfl.level == 3)
            {
                Picasso.With(context).Load("file://" + path).Resize(96, 96).CenterCrop().Into(img);
                return;
            }
            img.SetImageBitmap(context.head_logo);
        }
    }


    /// <summary>
    /// List adapter over items. GetItemId is just the position, and the checkbox handler looks
    /// items up by that same position.
    /// </summary>
    public class SDFileAdapter : BaseAdapter<SDFileItem>
    {
        public List<SDFileItem> items = new List<SDFileItem>();
        private MainActivity context;
        /// <summary>
        /// When true, CensorString masks account names, URLs and the URLs of unnamed entries in the
        /// rows.
        /// </summary>
        public bool censorship = false;

        public SDFileAdapter(MainActivity context, List<SDFileItem> items, int vt)
        {
            this.context = context;
            this.items = items;
        }

        public string CensorString(string s, int visible)
        {
            if (!censorship)
            {
                return s;
            }
            string r = "";
            int asterix = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (i >= visible && i < (s.Length - visible))
                {
                    if (asterix < 10)
                    {
                        r += "*";
                    }
                    asterix++;
                }
                else
                {
                    r += s[i];
                }
            }
            return r;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or TB is reached, then prints up to two
        /// decimals in the current culture. For example, 1536 gives "1.5 KB" and 0 gives "0 B".
        /// </summary>
        public string GetReadableSize(long sz)
        {
            string[] scales = { "B", "KB", "MB", "GB", "TB" };
            double v = sz;
            int i = 0;
            for (; v >= 1024 && i < scales.Length - 1; i++, v /= 1024) { }
            string res = string.Format("{0:0.##} {1}", v, scales[i]);
            return res;
        }

        /// <summary>
        /// Reads the value as milliseconds since the Unix epoch in UTC and returns it as local
        /// time.
        /// </summary>
        public static DateTime JavaTimeStampToDateTime(double javaTimeStamp)
        {
            // Java timestamp is milliseconds past epoch
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddMilliseconds(javaTimeStamp).ToLocalTime();
            return dtDateTime;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override SDFileItem this[int position]
        {
            get { return items[position]; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// Same containment check as ThumbGen.IsInsideFolder.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(file).StartsWith(baseDir, StringComparison.Ordinal);
        }

        /// <summary>
        /// Synchronous form of ThumbGen's download. It returns an empty string for a name outside
        /// PhotoPath, the cached .jpg or .png path when one exists, and otherwise downloads the
        /// photo and returns the new file's path. It has no catch, so network and file errors reach
        /// the caller.
        /// </summary>
        public string GrabUrl(string davname, string urivalue, string acct, string password)
        {
            byte[] bytes;
            string url = "";
            string realFname = "";
            realFname = Path.Combine(context.PhotoPath, davname);
            if (!IsInsideFolder(context.PhotoPath, realFname))
            {
                return url;
            }
            if (File.Exists(realFname + ".jpg"))
            {
                return realFname + ".jpg";
            }
            if (File.Exists(realFname + ".png"))
            {
                return realFname + ".png";
            }
            var req = (HttpWebRequest)WebRequest.Create(urivalue);
            var uri = new Uri(urivalue);
            if (context.appType == "iCloud" &&
                uri.Host.EndsWith("icloud.com"))
            {
                // add credentials for photos access on iCloud
                req.PreAuthenticate = true;
                req.Credentials = new NetworkCredential(acct, password);
            }
            var res = req.GetResponse();
            var stream = res.GetResponseStream();
            using (BinaryReader br = new BinaryReader(stream))
            {
                bytes = br.ReadBytes(1024 * 512);
                br.Close();
            }
            stream.Close();
            res.Close();
            var writeStream = new FileStream(realFname, FileMode.Create);
            var binaryWriter = new BinaryWriter(writeStream);
            try
            {
                binaryWriter.Write(bytes);
            }
            finally
            {
                writeStream.Close();
                binaryWriter.Close();
                string suffix = "";
                if (res.ContentType == "image/jpeg")
                {
                    suffix = ".jpg";
                }
                else if (res.ContentType == "image/png")
                {
                    suffix = ".png";
                }
                File.Move(realFname, realFname + suffix);
                if (File.Exists(realFname + suffix))
                {
                    url = realFname + suffix;
                }
            }
            return url;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            SDFileItem item = items[position];
            View view = convertView;
            // Recycled views keep their old texts, image and checkbox state, so everything is
            // reset below before the level-specific code fills it.
            if (view == null) // no view to re-use, create new
                view = context.LayoutInflater.Inflate(Resource.Layout.SDFileRow, null);
            TextView t1t = view.FindViewById<TextView>(Resource.Id.textView1);
            TextView t2t = view.FindViewById<TextView>(Resource.Id.textView2);
            TextView t3t = view.FindViewById<TextView>(Resource.Id.textView3);
            ImageView imgv = view.FindViewById<ImageView>(Resource.Id.imageView1);
            CheckBox ck = view.FindViewById<CheckBox>(Resource.Id.checkBox1);

            t3t.Visibility = Android.Views.ViewStates.Visible;
            ck.Visibility = Android.Views.ViewStates.Gone;

            t1t.Text = "";
            t2t.Text = "";
            t3t.Text = "";
            // Clearing the tag makes any ThumbGen still running for the previous row's photo drop
            // its result.
            imgv.Tag = null;

            // Levels 0 and 1 pick an icon by name: the device's own entry, a Google or other
            // account at level 0, and Contacts or Events at level 1.
            if (item.Level == 0 ||
                item.Level == 1)
            {
                if (item.IsFolder)
                {
                    string x = context.MyGetString(Resource.String.Contacts);
                    string y = context.MyGetString(Resource.String.Events);
                    if (item.Level == 0 &&
                        item.ItemName == context.deviceName)
                    {
                        imgv.SetImageBitmap(context.device_logo);
                    }
                    else if (item.Level == 0)
                    {
                        if (item.ItemDesc == "Google")
                        {
                            imgv.SetImageBitmap(context.google_logo);
                        }
                        else
                        {
                            imgv.SetImageBitmap(context.icloud_logo);
                        }
                    }
                    else if (item.Level == 1 &&
                        item.ItemName == x)
                    {
                        imgv.SetImageBitmap(context.card_logo);
                    }
                    else if (item.Level == 1 &&
                        item.ItemName == y)
                    {
                        imgv.SetImageBitmap(context.cal_logo);
                    }
                    else
                    {
                        imgv.SetImageBitmap(null);
                    }


                    // Level-0 names containing @ and level-1 descriptions containing :// are
                    // masked; see CensorString.
                    if (item.Level == 0 &&
                        item.ItemName.Contains("@"))
                    {
                        t1t.Text = CensorString(item.ItemName, 4);
                    }
                    else
                    {
                        t1t.Text = item.ItemName;
                    }

                    if (item.Level == 1 &&
                        item.ItemDesc.Contains("://"))
                    {
                        t2t.Text = CensorString(item.ItemDesc, 8);
                    }
                    else
                    {
                        t2t.Text = item.ItemDesc;
                    }

                    t3t.Text = "";
                }
            }
            else if (item.Level == 2)
            {

                if (item.IsFolder)
                {
                    imgv.SetImageBitmap(context.folder_logo);

                    // At level 2 the name is masked, keeping 8 characters at each end, whenever
                    // the description contains a slash.
                    if (item.ItemDesc.Contains("/"))
                    {
                        t1t.Text = CensorString(item.ItemName, 8);
                    }
                    else
                    {
                        t1t.Text = item.ItemName;
                    }

                    if (item.ItemDesc.Contains("://"))
                    {
                        t2t.Text = CensorString(item.ItemDesc, 8);
                    }
                    else
                    {
                        t2t.Text = item.ItemDesc;
                    }

                    t3t.Text = "";

                }
            }
            else if (item.Level == 3)
            {
                // Level-3 entries: http or https photos go through ThumbGen, other non-empty photo
                // strings are loaded by Picasso directly, and an empty one shows head_logo.
                // Entries without a name show their URL with 4 characters kept at each end.
                imgv.SetImageBitmap(null);
                if (item.ItemPhoto != "")
                {
                    string photoPath = item.ItemPhoto;
                    if (photoPath.StartsWith("https://") ||
                        photoPath.StartsWith("http://"))
                    {
                        // Each bind of a remote photo starts a new ThumbGen; only the newest
                        // one aimed at a recycled ImageView sets its image.
                        new ThumbGen(context, imgv).Execute(item.ItemUrl, photoPath, context.sfl.m_account, context.sfl.m_password);
                    }
                    else
                    {
                        Picasso.With(context).Load(item.ItemPhoto).Resize(96, 96).CenterCrop().Into(imgv);
                    }
                }
                else
                {
                    imgv.SetImageBitmap(context.head_logo);
                }

                if (item.ItemName != "")
                {
                    t1t.Text = item.ItemName;
                }
                else
                {
                    t1t.Text = CensorString(item.ItemUrl, 4);
                }

                if (context.sfl.showCheckBox)
                {
                    ck.Visibility = Android.Views.ViewStates.Visible;
                }
                // The position is stored in the checkbox text so Ck_CheckedChange can find the
                // item.
                ck.Text = position.ToString();

                // The handler is detached while Checked is restored from the item, so that change
                // does not count as a user toggle. Removing it first also keeps it from being
                // attached twice to a recycled checkbox.
                ck.CheckedChange -= Ck_CheckedChange;

                if (item.IsChecked)
                {
                    ck.Checked = true;
                }
                else
                {
                    ck.Checked = false;
                }

                ck.CheckedChange += Ck_CheckedChange;
            }

            // Empty second and third lines are collapsed so the row shrinks.
            if (t2t.Text == "")
            {
                t2t.Visibility = Android.Views.ViewStates.Gone;
            }
            else
            {
                t2t.Visibility = Android.Views.ViewStates.Visible;
            }

            if (t3t.Text == "")
            {
                t3t.Visibility = Android.Views.ViewStates.Gone;
            }
            else
            {
                t3t.Visibility = Android.Views.ViewStates.Visible;
            }

            return view;
        }

        /// <summary>
        /// Flips the item's own IsChecked rather than reading the event value, and keeps
        /// sfl.ck_count in step. The three-button bar is shown while the count is above zero.
        /// </summary>
        private void Ck_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            CheckBox ck = (CheckBox)sender;
            var idx = Convert.ToInt32(ck.Text);
            SDFileItem t = items[idx];

            if (!t.IsChecked)
            {
                context.sfl.ck_count++;
                t.IsChecked = true;
            }
            else
            {
                context.sfl.ck_count--;
                t.IsChecked = false;
            }

            if (context.sfl.ck_count > 0)
            {
                context.sfl.SetShow3Buttons(true);
            }
            else
            {
                context.sfl.SetShow3Buttons(false);
            }
        }
    }
}
