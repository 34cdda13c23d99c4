/*
 * Drives a four-level browser over sync accounts and their contents, filling the items list that
 * the main activity displays. GetFiles reads the level field and runs one branch: saved accounts
 * from the SQLite Accounts table, the address book and calendar choices, remote collections or
 * local contact groups, then individual contacts or cards. Each branch first calls ResetLevel,
 * which clears the selection state of that level and those below and sets buttons and title bar.
 * Fields such as m_account, m_selected_webdav and m_group_id carry choices between levels, so
 * callers set them before raising level and calling GetFiles again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using Android.Provider;
using Android.Database;
using static Android.Provider.ContactsContract.RawContacts;
using static Android.Provider.ContactsContract.Data;
using static Android.Provider.ContactsContract;
using Android.Content;
using static Android.Provider.ContactsContract.CommonDataKinds;
using static Android.App.Assist.AssistStructure;
using CardDav;
using CardDav.Card;
using static ex_cloud_synchronizer.MainActivity;
using Android.Content.PM;
using System.Linq;
using static Android.Icu.Text.Transliterator;
using static Android.Media.TV.TvContract;
using Java.Net;
using Java.Security;
using System.Net.Http;
using System.Text;
using Android.Media;
using Android.Runtime;

namespace ex_cloud_synchronizer
{
	/// <summary>
	/// One row of the browser list; the same shape serves accounts, collections, groups, contacts
	/// and remote cards, with unused fields left empty or zero.
	/// </summary>
	public class SDFileItem
	{
		public string ItemName { get; set; }
		public string ItemPass { get; set; }
		public string ItemDesc { get; set; }
		public string ItemUrl { get; set; }
		public string ItemCardHome { get; set; }
		public string ItemCalHome { get; set; }
		public string ItemPhoto { get; set; }
		public string ItemTag { get; set; }
		public string ItemAccessToken { get; set; }
		public string ItemRefreshToken { get; set; }
		public long ItemSize { get; set; }
		public long ItemDate { get; set; }
		public long Id { get; set; }
		public int Level { get; set; }
		public bool IsFolder { get; set; }
		public bool IsChecked { get; set; }
		/// <summary>
		/// Positional order differs from property order: url is third, tag fourth, and desc comes
		/// after photo, so callers pass the account type or a subtitle in the desc slot. The token
		/// arguments default to empty, and IsChecked always starts false.
		/// </summary>
		public SDFileItem(string name, string pass, string url, string tag, long size, long date, bool folder, long id, int level,
			string card, string cal, string photo, string desc, string at = "", string rt = "")
		{
			this.ItemName = name;
			this.ItemPass = pass;
			this.ItemUrl = url;
			this.ItemTag = tag;
			this.ItemSize = size;
			this.ItemDate = date;
			this.IsFolder = folder;
			this.Id = id;
			this.Level = level;
			this.ItemCardHome = card;
			this.ItemCalHome = cal;
			this.IsChecked = false;
			this.ItemPhoto = photo;
			this.ItemDesc = desc;
			this.ItemAccessToken = at;
			this.ItemRefreshToken = rt;
		}
	}
	
	public class SDFileLister
	{
		/// <summary>
		/// showCheckBox mirrors the selection mode set by SetShowCheckBox; ck_count is zeroed on
		/// every ResetLevel.
		/// </summary>
		public bool showCheckBox;
		public int ck_count;
		private MainActivity context;
		public List<SDFileItem> items = new List<SDFileItem>();
		/// <summary>
		/// Maps a vCard UID to a local contact group id, stored as a string, gathered while listing
		/// CardDAV cards at level 3; the first mapping for a UID wins. ResetLevel clears it for
		/// levels 0 to 2 but not 3, so it survives the reset that precedes its filling.
		/// </summary>
		public Dictionary<string, string> uid2groupid = new Dictionary<string, string>();
		public string m_account = "";
		public string m_password = "";
		public string m_accesstoken = "";
		public string m_refreshtoken = "";
		public string m_server_url = "";
		public string m_card_home = "";
		public string m_cal_home = "";
		/// <summary>
		/// -1 means no group filter: level 3 then lists every contact, otherwise only contacts
		/// whose data1 rows match this id.
		/// </summary>
		public long m_group_id = -1;
		/// <summary>
		/// Compared against "contact", "carddav" and "caldav" to choose the branch at levels 2 and
		/// 3 and which action buttons appear.
		/// </summary>
		public string m_selected_webdav = "";
		public string m_selected_folder = "";

		public string parent_directory = "";
		public string working_directory = "";
		
		/// <summary>
		/// Current depth, 0 to 3, read by GetFiles to choose what to list and by SetUiStatus.
		/// </summary>
		public int level;
		/// <summary>
		/// Replaced with a new DAV instance on every level 2 or level 3 listing.
		/// </summary>
		public DAV client;

		public string last_error = "";

		public SDFileLister(MainActivity context)
		{
			this.context = context;
		}

		/// <summary>
		/// Both branches untick the select-all box, so entering or leaving selection mode always
		/// starts with nothing selected; the done button and the action buttons follow the same
		/// visibility.
		/// </summary>
		public void SetShowCheckBox(bool t)
		{
			showCheckBox = t;
			if (t == false)
			{
				context.ck_all.Visibility = Android.Views.ViewStates.Gone;
				context.ck_all.Checked = false;
				context.b_done.Visibility = Android.Views.ViewStates.Gone;
				SetShow3Buttons(t);
			}
			else
			{
				context.ck_all.Visibility = Android.Views.ViewStates.Visible;
				context.ck_all.Checked = false;
				context.b_done.Visibility = Android.Views.ViewStates.Visible;
				SetShow3Buttons(t);
			}
		}

		public void SetShow3Buttons(bool t)
		{
			if (t == true)
			{
				// Only "contact" and "carddav" reveal buttons; for any other selection, such as
				// "caldav", a true argument leaves the current visibility unchanged.
				if (m_selected_webdav == "contact")
				{
					context.b_download.Visibility = Android.Views.ViewStates.Gone;
					context.b_delete.Visibility = Android.Views.ViewStates.Visible;
					context.b_export.Visibility = Android.Views.ViewStates.Visible;
				}
				else if (m_selected_webdav == "carddav")
				{
					context.b_delete.Visibility = Android.Views.ViewStates.Gone;
					context.b_download.Visibility = Android.Views.ViewStates.Visible;
					context.b_export.Visibility = Android.Views.ViewStates.Visible;
				}
			}
			else
			{
				context.b_delete.Visibility = Android.Views.ViewStates.Gone;
				context.b_download.Visibility = Android.Views.ViewStates.Gone;
				context.b_export.Visibility = Android.Views.ViewStates.Gone;
			}
		}

		/// <summary>
		/// Each level wipes the choices made at that level and below while keeping those that led
		/// there: level 1 keeps the account credentials, level 2 also keeps the chosen collection
		/// type, and level 3 keeps everything, including uid2groupid.
		/// </summary>
		public void ResetLevel(int lv)
		{
			ck_count = 0;
			
			if (lv == 0)
			{
				uid2groupid.Clear();
				m_accesstoken = "";
				m_refreshtoken = "";
				m_account = "";
				m_password = "";
				m_server_url = "";
				m_card_home = "";
				m_cal_home = "";
				m_selected_webdav = "";
				m_selected_folder = "";
				m_group_id = -1;
				// The floating button is shown only on the account list.
				context.fab.Visibility = Android.Views.ViewStates.Visible;
				SetShowCheckBox(false);
				SetShow3Buttons(false);
				context.bartext.Text = context.MyGetString(Resource.String.accounts);
			}
			else if (lv == 1)
			{
				uid2groupid.Clear();
				context.fab.Visibility = Android.Views.ViewStates.Gone;
				SetShowCheckBox(false);
				SetShow3Buttons(false);
				m_selected_webdav = "";
				m_selected_folder = "";
				m_group_id = -1;
				context.bartext.Text = context.MyGetString(Resource.String.choose_webdav);
				
			}
			else if (lv == 2)
			{
				uid2groupid.Clear();
				context.fab.Visibility = Android.Views.ViewStates.Gone;
				SetShowCheckBox(false);
				SetShow3Buttons(false);
				m_selected_folder = "";
				m_group_id = -1;
				context.bartext.Text = context.MyGetString(Resource.String.remote_folders);
			}
			else if (lv == 3)
			{
				context.fab.Visibility = Android.Views.ViewStates.Gone;
				SetShowCheckBox(false);
				SetShow3Buttons(false);
				// The title changes only when no background job is set in zip_thread.
				if (context.zip_thread == null)
				{
					if (m_selected_webdav == "contact")
					{
						context.bartext.Text = context.MyGetString(Resource.String.browse_contacts);
					}
					else if (m_selected_webdav == "carddav")
					{
						context.bartext.Text = context.MyGetString(Resource.String.browse_remote);
					}
					else
					{
						context.bartext.Text = context.MyGetString(Resource.String.browse_local_cache);
					}
				}
			}
		}

		/// <summary>
		/// Opens and closes the shared connection around one parameterized delete; returns true
		/// whenever ExecuteNonQuery raised no exception, even if no row had that Id, and logs the
		/// message otherwise.
		/// </summary>
		public bool DeleteItemById(long id)
		{
			bool ret = false;
			context.dbcon.Open();
			try
			{
                SqliteCommand dbcmd = new SqliteCommand(context.dbcon);
                dbcmd.CommandText = "DELETE FROM Accounts WHERE Id=?1";
                dbcmd.Parameters.AddWithValue("1", id);
                dbcmd.ExecuteNonQuery();
				ret = true;
            }
			catch (Exception e)
			{
				context.PushLog(e.Message, true);
            }
			context.dbcon.Close();
			return ret;
		}
		/// <summary>
		/// Yields an empty string both when the cursor lacks the column and when the stored value
		/// is null, so callers never receive null.
		/// </summary>
		public string GetColumnStringSafe(ICursor cursor, string col)
		{
			string ret = "";
			int col_id = cursor.GetColumnIndex(col);
			if (col_id != -1)
			{
				ret = cursor.GetString(col_id);
			}
			if (ret == null)
			{
				return "";
			}
			return ret;
        }
		/// <summary>
		/// Returns -1 when the column is missing, which callers treat as no value; a stored -1
		/// reads the same.
		/// </summary>
		public long GetColumnLongSafe(ICursor cursor, string col)
		{
			long ret = -1;
			int col_id = cursor.GetColumnIndex(col);
			if (col_id != -1)
			{
				ret = cursor.GetLong(col_id);
			}
			return ret;
        }
		/// <summary>
		/// Decodes a base64 vCard photo into a file under PhotoPath named after davname and returns
		/// its path, or empty. The text before the first colon of photoLine holds parameters split
		/// on semicolons and uppercased, so "PHOTO;ENCODING=b;TYPE=JPEG" yields keys ENCODING=B and
		/// TYPE=JPEG. A file is written only when an ENCODING=B, ENCODING=BASE64 or BASE64 key is
		/// present.
		/// </summary>
		public string WritePhoto(string photoData, string photoLine, string davname)
		{
			string retpath = "";
            if (photoData != "" && photoLine != "" && photoData.Length > 0)
            {
                Dictionary<string, string> prop = new Dictionary<string, string>();
                string[] photolines = photoLine.Split(':');
                var headerParams = photolines[0].Split(';');
                string[] headersSplit = new string[8];
                // Only the first eight parameters are considered, index 0 included; index 0 is the
                // property name and is never added as a key.
                for (int i = 0; i < headerParams.Length; i++)
                {
                    if (i == 8)
                    {
                        break;
                    }
                    headersSplit[i] = headerParams[i].ToUpper();
                    if (i > 0)
                    {
                        if (!prop.ContainsKey(headersSplit[i]))
                        {
                            prop.Add(headersSplit[i], "");
                        }
                    }
                }
                if (prop.ContainsKey("ENCODING=B") || prop.ContainsKey("ENCODING=BASE64") || prop.ContainsKey("BASE64"))
                {
					try
					{
						byte[] filedata = System.Convert.FromBase64String(photoData);
                        //Android stores a photo per contact
                        retpath = System.IO.Path.Combine(context.PhotoPath, davname);
						// JPEG and any unlisted type get .jpg, PNG gets .png.
						if (prop.ContainsKey("TYPE=JPEG"))
						{
							retpath += ".jpg";
						}
						else if (prop.ContainsKey("TYPE=PNG"))
						{
							retpath += ".png";
						}
						else
						{
							retpath += ".jpg";
						}
						// Resolves PhotoPath, or the current directory when it is empty, to a full
						// path with a trailing separator, then returns empty for any target whose
						// full path does not start with it, such as a davname containing ../
						// segments.
						string photoBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(context.PhotoPath) ? "." : context.PhotoPath);
						if (!photoBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
						{
							photoBase += System.IO.Path.DirectorySeparatorChar;
						}
						if (!System.IO.Path.GetFullPath(retpath).StartsWith(photoBase, StringComparison.Ordinal))
						{
							return "";
						}
						// An existing file is returned as it is, so repeated listings do not
						// rewrite it; CreateNew below would throw on an existing file.
						if (System.IO.File.Exists(retpath))
						{
							return retpath;
						}
						FileStream writeStream = new FileStream(retpath, FileMode.CreateNew);
						writeStream.Write(filedata, 0, filedata.Length);
						writeStream.Flush();
						writeStream.Close();
					}
					catch (System.Exception)
					{
						// Bad base64 or a write error gives an empty path, which callers treat as
						// no picture.
						retpath = "";
					}
				}
			}
			return retpath;

		}

		/// <summary>
		/// Rebuilds items for the current level, then hands off: during a background CardDAV sync
		/// at level 3 it posts "Done" through SetUiStatus, otherwise it calls OnSDFilesReady.
		/// Errors inside a branch are logged and leave a partial list; the result is always true.
		/// </summary>
		public bool GetFiles(string path = "")
		{
			try
			{
				CardDavResponse response = null;

				items.Clear();
				
				if (level == 0)
				{
					ResetLevel(level);
					context.dbcon.Open();
					try
					{
						SqliteCommand dbcmd = new SqliteCommand(context.dbcon);
						// Columns are read by position: 0 Id, 1 account type (shown as description
						// and compared with Google), 2 name, 3 password, 5 card home, 6 calendar
						// home, 7 server URL; Google rows also pass 9 and 10 as access and refresh
						// tokens.
						dbcmd.CommandText = "SELECT * FROM Accounts WHERE 1 ORDER BY Account ASC";
						using (var reader = dbcmd.ExecuteReader())
						{
							while (reader.Read())
							{
								if ((string)reader[1] == "Google")
								{
									items.Add(new SDFileItem((string)reader[2], (string)reader[3], (string)reader[7], "", 0, 0, true, (long)reader[0], level,
										(string)reader[5], (string)reader[6], "", (string)reader[1],(string)reader[9], (string)reader[10]));
								}
								else
								{
									items.Add(new SDFileItem((string)reader[2], (string)reader[3], (string)reader[7], "", 0, 0, true, (long)reader[0], level,
										(string)reader[5], (string)reader[6], "", (string)reader[1]));
								}
                            }
						}

						// The device itself is always appended after the saved accounts, with Id 0
						// and description Device.
						items.Add(new SDFileItem(context.deviceName, "", "", "", 0, 0, true, 0, level, "", "", "", "Device"));
					}
					catch (Exception e)
					{
						context.PushLog(e.Message, true);
					}
					context.dbcon.Close();
				}
				else if (level == 1)
				{
					try
					{
						string firstLine = context.MyGetString(Resource.String.addressbook);
						string secondLine = context.MyGetString(Resource.String.calendar);

						ResetLevel(level);

						// appRestriction 0 offers both entries, 1 only the address book, 2 only
						// the calendar. Device entries carry no URL; remote ones carry the
						// account's card or calendar home in both the URL and description slots,
						// except Google's address book, whose description is a fixed well-known
						// CardDAV address.
						if (this.m_account == context.deviceName)
						{
							if (context.appRestriction == 0 || context.appRestriction == 1)
							{
								items.Add(new SDFileItem(firstLine, "", "", "", 0, 0, true, 0, level, "", "", "", ""));
							}
							if (context.appRestriction == 0 || context.appRestriction == 2)
							{
								items.Add(new SDFileItem(secondLine, "", "", "", 0, 0, true, 0, level, "", "", "", ""));
							}
						}
						else
						{
							if (context.appRestriction == 0 || context.appRestriction == 1)
							{
								if (context.appType == "Google")
								{
									items.Add(new SDFileItem(firstLine, "", this.m_card_home, "", 0, 0, true, 0, level, "", "", "", "https://www.googleapis.com/.well-known/carddav"));
								}
								else
								{
									items.Add(new SDFileItem(firstLine, "", this.m_card_home, "", 0, 0, true, 0, level, "", "", "", this.m_card_home));
								}
                            }
							if (context.appRestriction == 0 || context.appRestriction == 2)
							{
								items.Add(new SDFileItem(secondLine, "", this.m_cal_home, "", 0, 0, true, 0, level, "", "", "", this.m_cal_home));
							}
						}
					}
					catch (Exception e)
					{
						context.PushLog(e.Message, true);
					}
				}
				else if (level == 2)
				{
					try
					{
						ResetLevel(level);
						string _url = "";
						this.client = new DAV();
						if (this.m_selected_webdav == "carddav")
						{
							if (context.appType == "Google")
							{
								// For Google the token pair is passed where other services pass
								// account and password. A CTAG request answering with the 401
								// marker shows a message and refreshes the token; a non-empty new
								// token replaces m_accesstoken for later calls, and this level
								// lists a single default entry at m_card_home.
								this.client.InitSettings(this.m_server_url, this.m_accesstoken, this.m_refreshtoken, this.m_card_home, this.m_cal_home);
								string vtagreturn = "";
								if (client.GetCTAG(ref vtagreturn,this.m_card_home) == "google_auth_error:401")
								{
									context.MessageBox(context.uptoken,true);
									string pw = client.UTL_refresh_gmail_access_token();
									if (pw != "")
									{
										this.m_accesstoken = pw;
									}
                                }
								items.Add(new SDFileItem("default", "", this.m_card_home, "", 0, 0, true, 0, level, "", "", "", this.m_card_home));
                            }
							else
							{
								// Other services start with an empty server URL and rely on
								// autodiscovery; mode 1 requests address books, and
								// autoDiscoveredContacts maps each collection name to its href.
								this.client.InitSettings("", this.m_account, this.m_password, this.m_card_home, this.m_cal_home);
								if (context.appType == "iCloud")
								{
									client.AutoDiscoveryIcloud(1);
								}
                                else if (context.appType == "web.de")
                                {
									client.AutoDiscoveryWebDe(1);
								}
								foreach (KeyValuePair<string, string> item in client.autoDiscoveredContacts)
								{
									System.Uri uri = new System.Uri(client.detectCardHome);
									string host = uri.Scheme + "://" + uri.Host + ":" + uri.Port.ToString();
									if (item.Value.StartsWith("http"))
									{
										_url = item.Value;
									}
									else
									{
										_url = host + item.Value;
									}
									items.Add(new SDFileItem(item.Key, "", _url, "", 0, 0, true, 0, level, "", "", "", _url));
								}
							}
						}
                        else if (this.m_selected_webdav == "caldav")
                        {
							// Same flow for calendars: mode 2 fills autoDiscoveredCalendars, and
							// relative hrefs are resolved against detectCalendarHome.
							this.client.InitSettings("", this.m_account, this.m_password, this.m_card_home, this.m_cal_home);
							if (context.appType == "iCloud")
							{
								client.AutoDiscoveryIcloud(2);
							}
                            else if (context.appType == "web.de")
                            {
								client.AutoDiscoveryWebDe(2);
							}
							foreach (KeyValuePair<string, string> item in client.autoDiscoveredCalendars)
							{
								System.Uri uri = new System.Uri(client.detectCalendarHome);
								string host = uri.Scheme + "://" + uri.Host + ":" + uri.Port.ToString();
								if (item.Value.StartsWith("http"))
								{
									_url = item.Value;
								}
								else
								{
									_url = host + item.Value;
								}
								items.Add(new SDFileItem(item.Key, "", _url, "", 0, 0, true, 0, level, "", "", "", _url));
							}

                        }
                        else if (this.m_selected_webdav == "contact")
						{
							// The first entry is tagged -1, the value m_group_id uses for no group
							// filter; each device group that qualifies follows, with its id as tag
							// and its account_name as description.
							long group_id = -1;
							string _name = context.MyGetString(Resource.String.sync_selected_root);
							string _desc = context.MyGetString(Resource.String.sync_selected_desc);
							items.Add(new SDFileItem(_name, "", "", "-1", 0, 0, true, 0, level, "", "", "", _desc));
							System.Text.StringBuilder sb = new System.Text.StringBuilder();
							ICursor cursor = context.ContentResolver.Query(Android.Provider.ContactsContract.Groups.ContentUri, null, null, null, "title ASC");
							if (cursor != null && cursor.Count > 0)
							{
								cursor.MoveToFirst();
								do
								{
									string rc = "";
									string account = "";
									string photo = "";
									string title = ""; 
									bool add_flag = true;
									group_id = GetColumnLongSafe(cursor, Android.Provider.ContactsContract.Groups.InterfaceConsts.Id);
									title = GetColumnStringSafe(cursor, Android.Provider.ContactsContract.Groups.InterfaceConsts.Title);
									if (group_id != -1)
									{
										// Child Group Member Count
										sb.Clear();
										// Looks for Data rows whose data1 equals the group id and
										// whose mimetype_id is 11; a group is listed only when at
										// least one such row exists, so add_flag false means list
										// it.
										sb.AppendFormat("data1={0} AND mimetype_id={1}", group_id, 11);
										ICursor childcursor = context.ContentResolver.Query(Android.Provider.ContactsContract.Data.ContentUri, null, sb.ToString(), null, null);
										if (childcursor != null && childcursor.Count > 0)
										{
											add_flag = false;
										}
										if (childcursor != null)
										{
											childcursor.Close();
										}
									}
									if (add_flag == false)
									{
										// Walks every column of the group row to pick up
										// account_name for the description.
										foreach (var cname in cursor.GetColumnNames())
										{
											string rs = GetColumnStringSafe(cursor, cname);
											if (rs != null && rs != "")
											{
												rc += "\r\n"+ cname + ": "+ rs;
											}
											if (cname == "account_name")
											{
												account = rs;
											}
										}
										
										items.Add(new SDFileItem(title, "", "", group_id.ToString(), 0, 0, true, 0, level, "", "", "", account));
									}
								}
								while (cursor.MoveToNext());
							}
							if (cursor != null)
							{
								cursor.Close();
							}
						}
					}
					catch (Exception e)
					{
						context.PushLog(e.Message, true);
					}
				}
				else if (level == 3) //Addressbook level
				{
					try
					{
						ResetLevel(level);
						if (this.m_selected_webdav == "contact")
						{
							// Walks all contacts sorted by display name. contact_id only checks
							// that the contact's Id column exists; contact_rc_id is the raw
							// contact used to look up its Data rows.
							long contact_id = -1;
							long child_group_id = -1;
							long contact_rc_id = -1;
							System.Text.StringBuilder sb = new System.Text.StringBuilder();
							ICursor cursor = context.ContentResolver.Query(Android.Provider.ContactsContract.Contacts.ContentUri, null, null, null, "display_name ASC");
							if (cursor != null && cursor.Count > 0)
							{
								cursor.MoveToFirst();
								do
								{
									string index = "";
									string name = "";
									string photo = "";
									string title = "";
									index = GetColumnStringSafe(cursor, Android.Provider.ContactsContract.Contacts.InterfaceConsts.Id);
									name = GetColumnStringSafe(cursor, Android.Provider.ContactsContract.Contacts.InterfaceConsts.DisplayName);
									title = GetColumnStringSafe(cursor, "title");
									contact_id = GetColumnLongSafe(cursor, Android.Provider.ContactsContract.Contacts.InterfaceConsts.Id);
									contact_rc_id = GetColumnLongSafe(cursor, Android.Provider.ContactsContract.Contacts.InterfaceConsts.NameRawContactId);
									if (contact_id != -1)
									{
										try
										{
											//Group Member Contacts
											sb.Clear();
											// Each mimetype_id 11 Data row of the raw contact has
											// its data1 compared with m_group_id; with m_group_id
											// -1 every row passes.
											sb.AppendFormat("raw_contact_id={0} AND mimetype_id={1}", contact_rc_id, "11");
											ICursor childcursor = context.ContentResolver.Query(Android.Provider.ContactsContract.Data.ContentUri, null, sb.ToString(), null, null);
											if (childcursor != null && childcursor.Count > 0)
											{
												childcursor.MoveToFirst();
												do
												{
													child_group_id = GetColumnLongSafe(childcursor, "data1");
													if ((child_group_id != -1 && child_group_id == m_group_id) || m_group_id == -1)
													{
                                                        //fetch thumb photo
                                                        sb.Clear();
                                                        // The thumbnail URI comes from the raw contact's
                                                        // mimetype_id 10 row; photo stays empty when there
                                                        // is none.
                                                        sb.AppendFormat("raw_contact_id={0} AND mimetype_id={1}", contact_rc_id, "10");
                                                        ICursor thumbcursor = context.ContentResolver.Query(Android.Provider.ContactsContract.Data.ContentUri, null, sb.ToString(), null, null);
                                                        if (thumbcursor != null && thumbcursor.Count > 0)
                                                        {
                                                            thumbcursor.MoveToFirst();
                                                            photo = GetColumnStringSafe(thumbcursor, "photo_thumb_uri");
                                                        }
                                                        if (thumbcursor != null)
                                                        {
                                                            thumbcursor.Close();
                                                        }
                                                        items.Add(new SDFileItem(name, "", "", index, 0, 0, true, 0, level, "", "", photo, title));
														// One row a contact, however many groups it is in.
														break;
													}
													
												}
												while (childcursor.MoveToNext());
											}
											else if (m_group_id == -1)
											{
                                                //fetch thumb photo
                                                sb.Clear();
                                                // A contact without any mimetype_id 11 rows is still
                                                // listed when no group filter is set, using the same
                                                // thumbnail lookup.
                                                sb.AppendFormat("raw_contact_id={0} AND mimetype_id={1}", contact_rc_id, "10");
                                                ICursor thumbcursor = context.ContentResolver.Query(Android.Provider.ContactsContract.Data.ContentUri, null, sb.ToString(), null, null);
                                                if (thumbcursor != null && thumbcursor.Count > 0)
                                                {
                                                    thumbcursor.MoveToFirst();
                                                    photo = GetColumnStringSafe(thumbcursor, "photo_thumb_uri");
                                                }
                                                if (thumbcursor != null)
                                                {
                                                    thumbcursor.Close();
                                                }
                                                items.Add(new SDFileItem(name, "", "", index, 0, 0, true, 0, level, "", "", photo, title));
                                            }
											if (childcursor != null)
											{
												childcursor.Close();
											}
										}
										catch (Exception e)
										{
											context.PushLog(e.Message, true);
										}
										// Skips the rest of the loop body; the do-while condition
										// still advances the cursor.
										continue;
									}
									
								}
								while (cursor.MoveToNext());
							}
							if (cursor != null)
							{
								cursor.Close();
							}
						}
						else //server level
						{
                            // The remote branch covers both carddav and caldav: clientMode 0 is
                            // used for cards, clientMode 1 together with davmode 1 for calendars.
                            this.client = new DAV();
							if (this.context.appType == "Google")
							{
								this.client.InitSettings(this.m_server_url, this.m_accesstoken, this.m_refreshtoken, this.m_card_home, this.m_cal_home);
							}
							else
							{
								this.client.InitSettings(this.m_server_url, this.m_account, this.m_password, this.m_card_home, this.m_cal_home);
							}
							if (this.m_selected_webdav == "carddav")
							{
								this.client.clientMode = 0;
							}
							else if (this.m_selected_webdav == "caldav")
							{
								this.client.clientMode = 1;
								this.client.davmode = 1;
							}
							// Progress markers reach zip_status only during a background CardDAV
							// sync at level 3; otherwise SetUiStatus does nothing.
							SetUiStatus("SS1");
							response = this.client.Get("");
							SetUiStatus("SS2");
							if (this.context.appType == "web.de" && response != null)
							{
								// For web.de, GetVCard is first called for every card with
								// TwoStepGetMode 1, then GetVCardMulti once; the mode becomes 2
								// for the per-card GetVCard calls below only when that returns
								// true.
								int count = 0;
                                this.client.TwoStepGetMode = 1;
                                foreach (CardElement card in response.Cards)
                                {
                                    count++;
                                    //get card properties
                                    client.GetVCard(card.DavName);
                                }
                                if (count > 0)
                                {
                                    if (client.GetVCardMulti())
                                    {
										this.client.TwoStepGetMode = 2;
                                    }
                                }
                            }
							
							if (response != null)
							{
								if (response.Cards.Count > 0)
								{
									int count = 0;
									SetUiStatus("SS3");
									foreach (CardElement card in response.Cards)
									{
										// Address book cards go through vCard parsing below; any
										// other entry, such as a calendar item, is listed directly
										// with its modification time as subtitle.
										if (this.m_selected_webdav == "carddav")
										{
											count++;
											// Progress reads as count/total, for example 3/40 for
											// the third of forty cards.
											SetUiStatus(count.ToString() + "/" + response.Cards.Count.ToString());
											string _picture = "";
											vCard vc = null;
											// web.de cards lacking content are fetched one by one;
											// iCloud and Google cards are parsed from the content
											// already in the listing response.
											if (context.appType == "web.de" && card.vcalcontent == null)
											{
												vc = client.GetVCard(card.DavName);
											}
											else if (context.appType == "iCloud" || context.appType == "Google")
											{
                                                vc = new vCard();
												StringReader sr = new StringReader(card.vcalcontent);
												vc.Parse(sr);
                                            }
											Dictionary<string, string> prop = vc.ContactItem;
                                            if (context.appType == "Google")
                                            {
                                                if (prop.ContainsKey("PHOTODATA") && prop.ContainsKey("PHOTOPARA"))
                                                {
                                                    _picture = WritePhoto(prop["PHOTODATA"], prop["PHOTOPARA"], card.DavName);
                                                }
												if (_picture != "")
												{
													_picture = "file://" + _picture;
												}
											}
											else //icloud and webde
                                            {
                                                if (prop.ContainsKey("PHOTODATA"))
                                                {
                                                    _picture = prop["PHOTODATA"];
                                                }
                                            }
											// Cards without X-ADDRESSBOOKSERVER-KIND are ordinary
											// contacts and become list rows; cards with it are
											// never listed and only feed group data.
											if (!prop.ContainsKey("X-ADDRESSBOOKSERVER-KIND"))
											{
												//address_book contact
												if (context.appType == "web.de")
													//insert vcard and groups
												{
													// web.de listings may lack name, content or email;
													// each gap is filled from the parsed vCard only when
													// it is empty.
													if (prop.ContainsKey("FullName") && card.Fullname == "")
													{
														//correct name in filename
														card.Fullname = prop["FullName"];
													}

													if (card.vcalcontent == null && vc.vCardSourceDL != "")
													{
														//get missing vcard from individ request
														card.vcalcontent = vc.vCardSourceDL;
													}
                                                    //Correct email
													if (prop.ContainsKey("Email1Address") && card.Email == "")
													{
														card.Email = prop["Email1Address"];
													}
													// Only the first comma-separated category is used,
													// so "Work, Friends" gives Work. The local group is
													// looked up by title and created with contactNote
													// when missing, then the card's UID is mapped to its
													// id.
													if (prop.ContainsKey("Categories") && prop["Categories"] != "")
													{
														string usegroup = prop["Categories"];
														if (usegroup.Contains(","))
														{
															string[] ga = usegroup.Split(',');
															if (ga.Length > 1)
                                                            {
                                                                usegroup = ga[0].Trim();
                                                            }
														}
														long tmp_id = context.AC_GetExistingGroup(context.ContentResolver, usegroup);
														if (tmp_id == -1)
														{
                                                            tmp_id = context.AC_InsertGroup(context.ContentResolver, usegroup, context.contactNote);
                                                        }


														if (tmp_id != -1 && prop.ContainsKey("UID"))
														{
															if (!this.uid2groupid.ContainsKey(prop["UID"]))
															{
                                                                this.uid2groupid.Add(prop["UID"], tmp_id.ToString());
                                                            }
														}
													}
                                                }
												// Size is the vCard text length, URL the DavName and
												// tag the eTag; the subtitle is the company name
												// when present, otherwise the email.
												if (prop.ContainsKey("CompanyName"))
												{
													items.Add(new SDFileItem(card.Fullname, "", card.DavName, card.eTag, card.vcalcontent.Length, 0, false, 0, level, "", "", _picture, prop["CompanyName"]));
												}
                                                else
                                                {
                                                    items.Add(new SDFileItem(card.Fullname, "", card.DavName, card.eTag, card.vcalcontent.Length, 0, false, 0, level, "", "", _picture, card.Email));
                                                }
                                            }
											else
											{
												// A named group card gets a local group found or
												// created under that name, and every member UID is
												// mapped to it. Members are read from consecutive
												// keys AddressBookMember0, 1, 2 and so on, stopping
												// at the first missing index, so members 0 to 2 end
												// the loop at i = 3.
												if (prop.ContainsKey("FullName") && prop["FullName"] != "" && 
													prop["X-ADDRESSBOOKSERVER-KIND"] == "group")
												{
													long id = context.AC_GetExistingGroup(context.ContentResolver, prop["FullName"]);
													if (id == -1)
													{
														id = context.AC_InsertGroup(context.ContentResolver, prop["FullName"],context.contactNote);
                                                    }

													if (id != -1)
                                                    {
                                                        int i = 0;
                                                        while (true)
                                                        {
                                                            string addressbookMember = "AddressBookMember"+i.ToString();
                                                            if (prop.ContainsKey(addressbookMember))
                                                            {
                                                                if (!this.uid2groupid.ContainsKey(prop[addressbookMember]))
                                                                {
                                                                    this.uid2groupid.Add(prop[addressbookMember], id.ToString());
                                                                }
                                                            }
                                                            else
                                                            {
                                                                break;
                                                            }
                                                            i++;
                                                        }
                                                    }
												}
											}
										}
										else
											items.Add(new SDFileItem(card.Fullname, "", card.DavName, card.eTag, card.vcalcontent.Length, 0, false, 0, level, "", "", "", card.Modified.ToString()));
									}
								}
                            }
						}
					}
					catch (Exception e)
					{
                        context.PushLog(e.Message, true);
					}
				}
				// A background CardDAV sync gets a Done status instead of a list refresh.
				if (level == 3 && this.m_selected_webdav == "carddav" && context.zip_thread != null)
				{
					SetUiStatus("Done");
				}
				else
				{
					context.OnSDFilesReady("");
				}
				
			}
			catch (System.Exception)
			{
				// Any error escaping the branches is swallowed; true is returned either way.
				return true;
			}
			return true;
		}
		/// <summary>
		/// Writes a status only when a background job exists at level 3 with carddav selected; the
		/// same test decides the final hand-off in GetFiles.
		/// </summary>
		private void SetUiStatus(string st)
		{
			if (level == 3 && this.m_selected_webdav == "carddav" && context.zip_thread != null)
			{
				context.zip_status = st;
            }
		}
	}
}
