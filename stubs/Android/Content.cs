// Stand-in for Android: Android.Content (Context, Intent, the content resolver and its values),
// Android.Content.Res, Android.Content.PM, Android.Net.Uri and Android.Database.ICursor.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;

namespace Android.Content
{
    public class Context
    {
        public Res.Resources Resources
        {
            get { return new Res.Resources(); }
        }

        public ContentResolver ContentResolver
        {
            get { return new ContentResolver(); }
        }

        /// <summary>
        /// The phone's storage for exported files: a folder under the data folder, made when asked
        /// for.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            string dir = Path.Combine(Phone.DataFolder, "external", type ?? "");
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }

        /// <summary>
        /// The activity is created once the current UI work is done.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            Phone.Post(() => Phone.Launch(intent), 0);
        }
    }

    public class Intent
    {
        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        internal Type Component { get; private set; }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, long value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            object v;
            return extras.TryGetValue(name, out v) ? v as string : null;
        }

        public long GetLongExtra(string name, long defaultValue)
        {
            object v;
            return extras.TryGetValue(name, out v) && v is long ? (long)v : defaultValue;
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    public class ContentValues
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void Put(string key, string value)
        {
            Values[key] = value;
        }

        public void Put(string key, long value)
        {
            Values[key] = value;
        }

        public void Put(string key, byte[] value)
        {
            Values[key] = value;
        }
    }

    public static class ContentUris
    {
        /// <summary>
        /// The number at the end of the uri, or -1 when it ends otherwise.
        /// </summary>
        public static long ParseId(Android.Net.Uri contentUri)
        {
            string s = contentUri.ToString();
            long id;
            return long.TryParse(s.Substring(s.LastIndexOf('/') + 1), out id) ? id : -1;
        }
    }

    /// <summary>
    /// Hands each call to the contacts provider, the only provider the app uses.
    /// </summary>
    public class ContentResolver
    {
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            return Android.Provider.ContactsProvider.Query(uri, projection, selection, selectionArgs, sortOrder);
        }

        public Android.Net.Uri Insert(Android.Net.Uri url, ContentValues values)
        {
            return Android.Provider.ContactsProvider.Insert(url, values);
        }

        public int Delete(Android.Net.Uri url, string where, string[] selectionArgs)
        {
            return Android.Provider.ContactsProvider.Delete(url, where, selectionArgs);
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// Strings come from the app's Resources/values, through the app's Resource class.
    /// </summary>
    public class Resources
    {
        public string GetString(int id)
        {
            return Phone.GetString(id);
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1,
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string uri;

        private Uri(string uri)
        {
            this.uri = uri;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return uri;
        }
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        int Count { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        string[] GetColumnNames();
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        void Close();
    }
}
