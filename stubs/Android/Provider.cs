// Stand-in for Android: the contacts provider (Android.Provider.ContactsContract) on an SQLite file
// in the phone's data folder. Queries run the app's selections as SQL, as the real provider does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Database;
using Mono.Data.Sqlite;

namespace Android.Provider
{
    public static class ContactsContract
    {
        private const string Base = "content://com.android.contacts/";

        public static class Groups
        {
            public static Android.Net.Uri ContentUri
            {
                get { return Android.Net.Uri.Parse(Base + "groups"); }
            }

            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string Title = "title";
                public const string Notes = "notes";
            }
        }

        public static class Contacts
        {
            public static Android.Net.Uri ContentUri
            {
                get { return Android.Net.Uri.Parse(Base + "contacts"); }
            }

            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string DisplayName = "display_name";
                public const string NameRawContactId = "name_raw_contact_id";
            }
        }

        public static class RawContacts
        {
            public static Android.Net.Uri ContentUri
            {
                get { return Android.Net.Uri.Parse(Base + "raw_contacts"); }
            }

            public static class InterfaceConsts
            {
                public const string ContactId = "contact_id";
                public const string AccountName = "account_name";
                public const string AccountType = "account_type";
            }
        }

        public static class Data
        {
            public static Android.Net.Uri ContentUri
            {
                get { return Android.Net.Uri.Parse(Base + "data"); }
            }

            public static class InterfaceConsts
            {
                public const string RawContactId = "raw_contact_id";
                public const string ContactId = "contact_id";
                public const string Mimetype = "mimetype";
            }
        }

        public static class CommonDataKinds
        {
            public static class StructuredName
            {
                public const string ContentItemType = "vnd.android.cursor.item/name";
            }

            public static class Phone
            {
                public const string ContentItemType = "vnd.android.cursor.item/phone_v2";
            }

            public static class Email
            {
                public const string ContentItemType = "vnd.android.cursor.item/email_v2";
            }

            public static class Organization
            {
                public const string ContentItemType = "vnd.android.cursor.item/organization";
            }

            public static class Photo
            {
                public const string ContentItemType = "vnd.android.cursor.item/photo";
                public const string PhotoColumnId = "data15";
            }

            public static class GroupMembership
            {
                public const string ContentItemType = "vnd.android.cursor.item/group_membership";
            }
        }
    }

    /// <summary>
    /// contacts2.db in the data folder: groups, raw contacts and data rows, with views that add the
    /// contact id and mimetype to data rows and make one contact of each raw contact.
    /// </summary>
    internal static class ContactsProvider
    {
        private const string Base = "content://com.android.contacts/";
        private static readonly object gate = new object();

        // For each uri: the table written to and the table or view read from.
        private static readonly Dictionary<string, string[]> paths = new Dictionary<string, string[]>
        {
            { "groups", new[] { "groups_t", "groups_t" } },
            { "raw_contacts", new[] { "raw_contacts", "raw_contacts" } },
            { "data", new[] { "data_t", "view_data" } },
            { "contacts", new[] { "raw_contacts", "view_contacts" } },
        };

        // Mimetype ids follow the stock numbering: photo is 10, group membership 11.
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS mimetypes (_id INTEGER PRIMARY KEY AUTOINCREMENT, mimetype TEXT UNIQUE);
INSERT OR IGNORE INTO mimetypes (_id, mimetype) VALUES
 (1, 'vnd.android.cursor.item/email_v2'), (2, 'vnd.android.cursor.item/im'),
 (3, 'vnd.android.cursor.item/nickname'), (4, 'vnd.android.cursor.item/organization'),
 (5, 'vnd.android.cursor.item/phone_v2'), (6, 'vnd.android.cursor.item/sip_address'),
 (7, 'vnd.android.cursor.item/name'), (8, 'vnd.android.cursor.item/postal-address_v2'),
 (9, 'vnd.android.cursor.item/identity'), (10, 'vnd.android.cursor.item/photo'),
 (11, 'vnd.android.cursor.item/group_membership'), (12, 'vnd.android.cursor.item/note');
CREATE TABLE IF NOT EXISTS groups_t (_id INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT, notes TEXT,
 account_name TEXT, account_type TEXT);
CREATE TABLE IF NOT EXISTS raw_contacts (_id INTEGER PRIMARY KEY AUTOINCREMENT, contact_id INTEGER,
 account_name TEXT, account_type TEXT, display_name TEXT);
CREATE TABLE IF NOT EXISTS data_t (_id INTEGER PRIMARY KEY AUTOINCREMENT, raw_contact_id INTEGER,
 mimetype_id INTEGER, data1 TEXT, data2 TEXT, data3 TEXT, data4 TEXT, data5 TEXT, data6 TEXT,
 data7 TEXT, data8 TEXT, data9 TEXT, data10 TEXT, data11 TEXT, data12 TEXT, data13 TEXT,
 data14 TEXT, data15 BLOB, photo_thumb_uri TEXT);
CREATE VIEW IF NOT EXISTS view_data AS SELECT d._id AS _id, d.raw_contact_id AS raw_contact_id,
 r.contact_id AS contact_id, d.mimetype_id AS mimetype_id, m.mimetype AS mimetype, d.data1 AS data1,
 d.data2 AS data2, d.data3 AS data3, d.data4 AS data4, d.data5 AS data5, d.data6 AS data6,
 d.data7 AS data7, d.data8 AS data8, d.data9 AS data9, d.data10 AS data10, d.data11 AS data11,
 d.data12 AS data12, d.data13 AS data13, d.data14 AS data14, d.data15 AS data15,
 d.photo_thumb_uri AS photo_thumb_uri
 FROM data_t d JOIN raw_contacts r ON r._id = d.raw_contact_id JOIN mimetypes m ON m._id = d.mimetype_id;
CREATE VIEW IF NOT EXISTS view_contacts AS SELECT r.contact_id AS _id, r.display_name AS display_name,
 r._id AS name_raw_contact_id,
 (SELECT photo_thumb_uri FROM data_t WHERE raw_contact_id = r._id AND mimetype_id = 10) AS photo_thumb_uri
 FROM raw_contacts r;
CREATE TRIGGER IF NOT EXISTS raw_contact_added AFTER INSERT ON raw_contacts BEGIN
 UPDATE raw_contacts SET contact_id = NEW._id WHERE _id = NEW._id; END;
CREATE TRIGGER IF NOT EXISTS name_added AFTER INSERT ON data_t WHEN NEW.mimetype_id = 7 BEGIN
 UPDATE raw_contacts SET display_name = COALESCE(NEW.data1, TRIM(COALESCE(NEW.data2, '') || ' ' || COALESCE(NEW.data3, '')))
 WHERE _id = NEW.raw_contact_id; END;
CREATE TRIGGER IF NOT EXISTS raw_contact_deleted AFTER DELETE ON raw_contacts BEGIN
 DELETE FROM data_t WHERE raw_contact_id = OLD._id; END;";

        private static SqliteConnection Open()
        {
            string file = Path.Combine(Phone.DataFolder, "contacts2.db");
            bool fresh = !File.Exists(file);
            var con = new SqliteConnection(string.Format("Data Source = {0};", file));
            con.Open();
            if (fresh)
            {
                new SqliteCommand(Schema, con).ExecuteNonQuery();
            }
            return con;
        }

        private static string[] Table(Android.Net.Uri uri)
        {
            string path = uri.ToString().Substring(Base.Length);
            // Only these four exact paths are known here, so a uri ending in a row id, such as
            // contacts/5, throws. The Android provider accepts such uris.
            if (!paths.ContainsKey(path))
            {
                throw new ArgumentException("unknown uri " + uri);
            }
            return paths[path];
        }

        private static SqliteCommand Command(SqliteConnection con, string sql, string selection, string[] args)
        {
            var cmd = new SqliteCommand(con);
            cmd.CommandText = sql + (string.IsNullOrEmpty(selection) ? "" : " WHERE " + selection);
            foreach (string a in args ?? new string[0])
            {
                cmd.Parameters.Add(new SqliteParameter { Value = a });
            }
            return cmd;
        }

        public static ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] args, string sortOrder)
        {
            lock (gate)
            {
                using (SqliteConnection con = Open())
                {
                    string columns = projection == null ? "*" : string.Join(", ", projection);
                    SqliteCommand cmd = Command(con, "SELECT " + columns + " FROM " + Table(uri)[1], selection, args);
                    if (!string.IsNullOrEmpty(sortOrder))
                    {
                        cmd.CommandText += " ORDER BY " + sortOrder;
                    }
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        return new Cursor(r);
                    }
                }
            }
        }

        /// <summary>
        /// A mimetype value is stored as its id. A photo row's data15 is written to a file under
        /// the data folder, whose file:// uri becomes the row's photo_thumb_uri.
        /// </summary>
        public static Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values)
        {
            lock (gate)
            {
                using (SqliteConnection con = Open())
                {
                    // Inserting through the contacts uri adds a raw contact here. Android refuses
                    // inserts into aggregated contacts and throws instead.
                    string table = Table(uri)[0];
                    var cmd = new SqliteCommand(con);
                    var columns = new List<string>();
                    long mimetypeId = -1;
                    foreach (KeyValuePair<string, object> v in values.Values)
                    {
                        object value = v.Value;
                        if (v.Key == "mimetype")
                        {
                            mimetypeId = MimetypeId(con, (string)value);
                            columns.Add("mimetype_id");
                            value = mimetypeId;
                        }
                        else
                        {
                            columns.Add("\"" + v.Key + "\"");
                        }
                        cmd.Parameters.Add(new SqliteParameter { Value = value });
                    }
                    cmd.CommandText = columns.Count == 0 ? "INSERT INTO " + table + " DEFAULT VALUES"
                        : "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select(c => "?")) + ")";
                    cmd.ExecuteNonQuery();
                    long id = (long)new SqliteCommand("SELECT last_insert_rowid()", con).ExecuteScalar();

                    object photo;
                    if (table == "data_t" && mimetypeId == 10 && values.Values.TryGetValue("data15", out photo) && photo is byte[])
                    {
                        string dir = Path.Combine(Phone.DataFolder, "contact_photos");
                        Directory.CreateDirectory(dir);
                        string file = Path.Combine(dir, id + ".jpg");
                        File.WriteAllBytes(file, (byte[])photo);
                        var update = new SqliteCommand("UPDATE data_t SET photo_thumb_uri = ? WHERE _id = ?", con);
                        update.Parameters.Add(new SqliteParameter { Value = "file://" + file });
                        update.Parameters.Add(new SqliteParameter { Value = id });
                        update.ExecuteNonQuery();
                    }
                    return Android.Net.Uri.Parse(uri + "/" + id);
                }
            }
        }

        public static int Delete(Android.Net.Uri uri, string where, string[] args)
        {
            lock (gate)
            {
                using (SqliteConnection con = Open())
                {
                    string[] t = Table(uri);
                    SqliteCommand cmd = Command(con, "SELECT _id FROM " + t[1], where, args);
                    cmd.CommandText = "DELETE FROM " + t[0] + " WHERE _id IN (" + cmd.CommandText + ")";
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        private static long MimetypeId(SqliteConnection con, string mimetype)
        {
            var insert = new SqliteCommand("INSERT OR IGNORE INTO mimetypes (mimetype) VALUES (?)", con);
            insert.Parameters.Add(new SqliteParameter { Value = mimetype });
            insert.ExecuteNonQuery();
            var select = new SqliteCommand("SELECT _id FROM mimetypes WHERE mimetype = ?", con);
            select.Parameters.Add(new SqliteParameter { Value = mimetype });
            return (long)select.ExecuteScalar();
        }
    }

    /// <summary>
    /// The rows of one query, read into memory.
    /// </summary>
    internal class Cursor : ICursor
    {
        private readonly string[] names;
        private readonly List<object[]> rows = new List<object[]>();
        private int pos = -1;

        public Cursor(SqliteDataReader r)
        {
            names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                r.GetValues(row);
                rows.Add(row);
            }
        }

        public int Count
        {
            get { return rows.Count; }
        }

        public bool MoveToFirst()
        {
            pos = 0;
            return rows.Count > 0;
        }

        public bool MoveToNext()
        {
            if (pos < rows.Count)
            {
                pos++;
            }
            return pos < rows.Count;
        }

        public int GetColumnIndex(string columnName)
        {
            return Array.IndexOf(names, columnName);
        }

        public string[] GetColumnNames()
        {
            return names;
        }

        private object Get(int i)
        {
            // A read before MoveToFirst, or past the last row, throws ArgumentOutOfRangeException
            // from the list here. Android throws CursorIndexOutOfBoundsException.
            object v = rows[pos][i];
            return v is DBNull ? null : v;
        }

        public string GetString(int columnIndex)
        {
            object v = Get(columnIndex);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public long GetLong(int columnIndex)
        {
            object v = Get(columnIndex);
            return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Close does nothing in this stub, so reads after it still work. On Android, closing a
        /// cursor releases it and makes it invalid.
        /// </summary>
        public void Close()
        {
        }
    }
}
