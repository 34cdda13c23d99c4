// Written by hand beside the resources it names, as the Android build would generate it: one
// constant for each drawable, id, layout, string and style under Resources/.
namespace ex_cloud_synchronizer
{
	public partial class Resource
	{
		public partial class Drawable
		{
			public const int calendar = 0x7f020000;
			public const int card = 0x7f020001;
			public const int device = 0x7f020002;
			public const int folder = 0x7f020003;
			public const int google = 0x7f020004;
			public const int google_auth_button = 0x7f020005;
			public const int head = 0x7f020006;
			public const int icloud = 0x7f020007;
			public const int icloudMailZZ = 0x7f020008;
			public const int icloudMailZZss = 0x7f020009;
			public const int testicon = 0x7f02000a;
		}

		public partial class Id
		{
			public const int checkBox1 = 0x7f080000;
			public const int imageView1 = 0x7f080001;
			public const int textView1 = 0x7f080002;
			public const int textView2 = 0x7f080003;
			public const int textView3 = 0x7f080004;
			public const int toolbar = 0x7f080005;
			public const int editText1 = 0x7f080006;
			public const int editText2 = 0x7f080007;
			public const int button4 = 0x7f080008;
			public const int button6 = 0x7f080009;
			public const int button3 = 0x7f08000a;
			public const int button5 = 0x7f08000b;
			public const int hinttext = 0x7f08000c;
			public const int testLog = 0x7f08000d;
			public const int bartext = 0x7f08000e;
			public const int ck_all = 0x7f08000f;
			public const int b_download = 0x7f080010;
			public const int b_delete = 0x7f080011;
			public const int b_export = 0x7f080012;
			public const int b_done = 0x7f080013;
			public const int listView1 = 0x7f080014;
			public const int fab = 0x7f080015;
		}

		public partial class Layout
		{
			public const int SDFileRow = 0x7f030000;
			public const int activity_account = 0x7f030001;
			public const int activity_main = 0x7f030002;
		}

		public partial class String
		{
			public const int app_name = 0x7f060000;
			public const int iCloud = 0x7f060001;
			public const int iCloudMail = 0x7f060002;
			public const int accounts = 0x7f060003;
			public const int addressbook = 0x7f060004;
			public const int calendar = 0x7f060005;
			public const int Contacts = 0x7f060006;
			public const int Events = 0x7f060007;
			public const int choose_webdav = 0x7f060008;
			public const int remote_folders = 0x7f060009;
			public const int browse_contacts = 0x7f06000a;
			public const int browse_remote = 0x7f06000b;
			public const int browse_local_cache = 0x7f06000c;
			public const int sync_selected_root = 0x7f06000d;
			public const int sync_selected_desc = 0x7f06000e;
			public const int title_add_acct = 0x7f06000f;
			public const int title_edit_acct = 0x7f060010;
			public const int acct_heading = 0x7f060011;
			public const int test = 0x7f060012;
			public const int save = 0x7f060013;
			public const int reset = 0x7f060014;
			public const int test_done = 0x7f060015;
			public const int test_fail = 0x7f060016;
			public const int msg_add_acct = 0x7f060017;
			public const int error_missingatsymbol = 0x7f060018;
			public const int error_missingdash = 0x7f060019;
			public const int scanqr = 0x7f06001a;
			public const int scanqr_hint = 0x7f06001b;
			public const int contact_note = 0x7f06001c;
			public const int uptoken = 0x7f06001d;
			public const int edit = 0x7f06001e;
			public const int delete = 0x7f06001f;
			public const int cancel = 0x7f060020;
			public const int all = 0x7f060021;
			public const int done = 0x7f060022;
			public const int download = 0x7f060023;
			public const int export = 0x7f060024;
		}

		public partial class Style
		{
			public const int AppTheme = 0x7f070000;
			public const int AppTheme_NoActionBar = 0x7f070001;
		}
	}
}
