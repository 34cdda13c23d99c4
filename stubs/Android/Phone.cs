// Stand-in for Android: the phone itself. It runs the app's activities, its UI thread's queue and
// its resources, and is driven by taps from the launcher (stubs/Device) or from tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// The thread that calls Start is the UI thread. Posts (Handler, RunOnUiThread from other
    /// threads, starting and finishing activities) are queued and run after each command; Wait
    /// runs them until no background work is left.
    /// </summary>
    public static class Phone
    {
        private class Job
        {
            public int Generation;
            public long Due;
            public long Seq;
            public Action Action;
        }

        private static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        private static readonly object gate = new object();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly List<Job> posts = new List<Job>();
        private static readonly List<System.Threading.Thread> workers = new List<System.Threading.Thread>();
        private static readonly List<Activity> stack = new List<Activity>();
        private static readonly List<AlertDialog> dialogs = new List<AlertDialog>();
        private static readonly List<string> messages = new List<string>();
        // Each Start is a new generation; posts from an earlier one are dropped.
        private static int generation;
        [ThreadStatic]
        private static int workerGeneration;
        private static long seq;
        private static System.Threading.Thread uiThread;
        private static string resources;
        // The app's Resource class: kind (String, Layout, Id, Drawable) to name to id.
        private static Dictionary<string, Dictionary<string, int>> ids;
        private static Dictionary<string, string> strings;

        public static Activity Current
        {
            get { return stack.Count == 0 ? null : stack[stack.Count - 1]; }
        }

        public static string DataFolder { get; private set; }

        /// <summary>
        /// Toasts, dialogs and log lines, in order, as printed. Lock the list to read it while
        /// background work runs.
        /// </summary>
        public static List<string> Messages
        {
            get { return messages; }
        }

        /// <summary>
        /// Stops any running app (its activities are destroyed, its background work waited for),
        /// makes dataFolder the phone's data folder and HOME, reads the resources (by default the
        /// Resources folder beside the app's assembly) and starts the activity marked
        /// MainLauncher. Under Mono, Environment.GetFolderPath(Personal), where the app keeps its
        /// database, stays the HOME that the process started with.
        /// </summary>
        public static void Start(string dataFolder, string resourceFolder = null)
        {
            foreach (Activity a in stack.AsEnumerable().Reverse().ToList())
            {
                a.Destroy();
            }
            stack.Clear();
            dialogs.Clear();
            // Background work of the old app ends first, so it can't write into the new data folder.
            List<System.Threading.Thread> running;
            lock (gate)
            {
                running = workers.ToList();
            }
            foreach (System.Threading.Thread t in running)
            {
                t.Join();
            }
            lock (gate)
            {
                posts.Clear();
                workers.Clear();
                generation++;
            }
            lock (messages)
            {
                messages.Clear();
            }
            uiThread = System.Threading.Thread.CurrentThread;

            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("HOME", DataFolder);

            Type main = FindLauncher();
            // CodeBase is where the assembly was built to, also when a test runner shadow-copies it.
            resources = resourceFolder ?? Path.Combine(Path.GetDirectoryName(new Uri(main.Assembly.CodeBase).LocalPath), "Resources");
            ReadResources(main.Assembly);
            Launch(new Intent(null, main));
            Settle(false);
        }

        public static void Tap(string idName)
        {
            Shown(Find<View>(idName)).Tap();
            Settle(false);
        }

        public static void Type(string idName, string text)
        {
            EditText t = Shown(Find<EditText>(idName));
            if (t.Enabled)
            {
                t.Text = text;
            }
            Settle(false);
        }

        public static void Item(int n)
        {
            ShownList().ClickItem(n, false);
            Settle(false);
        }

        public static void LongItem(int n)
        {
            ShownList().ClickItem(n, true);
            Settle(false);
        }

        /// <summary>
        /// Taps the checkBox1 of row n of the list on show.
        /// </summary>
        public static void Check(int n)
        {
            Shown(ShownList().Rows[n].FindViewById<CheckBox>(ResId("Id", "checkBox1"))).Tap();
            Settle(false);
        }

        /// <summary>
        /// Closes the dialog on show, or else presses the back key of the current activity.
        /// </summary>
        public static void Back()
        {
            if (dialogs.Count > 0)
            {
                dialogs.RemoveAt(dialogs.Count - 1);
            }
            else
            {
                Running().OnBackPressed();
            }
            Settle(false);
        }

        public static void Dialog(string buttonText)
        {
            AlertDialog d = dialogs.LastOrDefault();
            if (d == null)
            {
                throw new InvalidOperationException("no dialog on show");
            }
            AlertDialog.DialogButton b = d.Buttons.FirstOrDefault(x => x.Text == buttonText);
            if (b == null)
            {
                throw new InvalidOperationException("the dialog has no button " + buttonText);
            }
            dialogs.Remove(d);
            if (b.Handler != null)
            {
                b.Handler(d, new DialogClickEventArgs());
            }
            Settle(false);
        }

        /// <summary>
        /// Runs posts, delayed ones as soon as possible, until no background thread or task is
        /// running and no post is left.
        /// </summary>
        public static void Wait()
        {
            Settle(true);
        }

        /// <summary>
        /// The current activity and each visible view: its id name, type and state (text, checked,
        /// image, disabled), the list's rows, and the dialog on show.
        /// </summary>
        public static string Screen()
        {
            Activity a = Current;
            if (a == null)
            {
                return "(the app has ended)\n";
            }
            var sb = new StringBuilder();
            sb.AppendLine("== " + a.GetType().Name + (a.Title == null ? "" : ": " + a.Title) + " ==");
            if (a.Content != null)
            {
                foreach (View v in ShownViews(a.Content).Where(Printed))
                {
                    sb.AppendLine("  " + Line(v).Replace("\n", "\n    "));
                    if (v is ListView)
                    {
                        List<View> rows = ((ListView)v).Rows;
                        for (int i = 0; i < rows.Count; i++)
                        {
                            sb.AppendLine("    [" + i + "] " + string.Join("  ", ShownViews(rows[i]).Where(Printed).Select(x => Line(x).Replace("\n| ", " / "))));
                        }
                    }
                }
            }
            foreach (AlertDialog d in dialogs)
            {
                sb.AppendLine("  dialog: " + d.Describe());
            }
            return sb.ToString();
        }

        /// <summary>
        /// The view with that id in the current screen, shown or not.
        /// </summary>
        public static T Find<T>(string idName) where T : View
        {
            return Running().FindViewById<T>(ResId("Id", idName));
        }

        /// <summary>
        /// The ListView on show, if any.
        /// </summary>
        public static ListView List
        {
            get { return Current == null || Current.Content == null ? null : ShownViews(Current.Content).OfType<ListView>().FirstOrDefault(); }
        }

        internal static void Message(string text)
        {
            lock (messages)
            {
                messages.Add(text);
            }
        }

        internal static void ShowDialog(AlertDialog d)
        {
            dialogs.Add(d);
            Message("dialog: " + d.Describe());
        }

        internal static void Post(Action action, long delayMillis)
        {
            lock (gate)
            {
                posts.Add(new Job
                {
                    Generation = workerGeneration != 0 ? workerGeneration : generation,
                    Due = clock.ElapsedMilliseconds + delayMillis,
                    Seq = seq++,
                    Action = action,
                });
            }
        }

        internal static void RunOnUiThread(Action action)
        {
            if (System.Threading.Thread.CurrentThread == uiThread)
            {
                action();
            }
            else
            {
                Post(action, 0);
            }
        }

        /// <summary>
        /// Runs body on a background thread, counted as running work until it ends. An exception
        /// it throws is thrown again on the UI thread.
        /// </summary>
        internal static System.Threading.Thread StartWorker(Action body)
        {
            int gen = generation;
            System.Threading.Thread t = null;
            t = new System.Threading.Thread(() =>
            {
                workerGeneration = gen;
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    Post(() => { throw new InvalidOperationException("background work failed: " + e.Message, e); }, 0);
                }
                finally
                {
                    lock (gate)
                    {
                        workers.Remove(t);
                    }
                }
            });
            t.IsBackground = true;
            lock (gate)
            {
                workers.Add(t);
            }
            t.Start();
            return t;
        }

        internal static void Launch(Intent intent)
        {
            var a = (Activity)Activator.CreateInstance(intent.Component);
            a.Intent = intent;
            var attr = (ActivityAttribute)intent.Component.GetCustomAttributes(typeof(ActivityAttribute), false).FirstOrDefault();
            if (attr != null && attr.Label != null)
            {
                a.Title = Text(attr.Label);
            }
            stack.Add(a);
            a.Create();
        }

        internal static void Finish(Activity a)
        {
            int i = stack.IndexOf(a);
            if (i < 0)
            {
                return;
            }
            stack.RemoveAt(i);
            dialogs.RemoveAll(d => d.Owner == a);
            a.Destroy();
            if (i == stack.Count && stack.Count > 0)
            {
                Current.Resume();
            }
        }

        internal static string ResName(string kind, int id)
        {
            Dictionary<string, int> names;
            if (ids.TryGetValue(kind, out names))
            {
                foreach (KeyValuePair<string, int> n in names)
                {
                    if (n.Value == id)
                    {
                        return n.Key;
                    }
                }
            }
            throw new InvalidOperationException(string.Format("no {0} resource 0x{1:x8}", kind, id));
        }

        internal static int ResId(string kind, string name)
        {
            Dictionary<string, int> names;
            int id;
            if (ids.TryGetValue(kind, out names) && names.TryGetValue(name, out id))
            {
                return id;
            }
            throw new InvalidOperationException("no " + kind + " resource " + name);
        }

        internal static string GetString(int id)
        {
            return StringNamed(ResName("String", id));
        }

        /// <summary>
        /// The drawable's name, once its file is found in Resources/drawable.
        /// </summary>
        internal static string DrawableName(int id)
        {
            string name = ResName("Drawable", id);
            if (Directory.GetFiles(Path.Combine(resources, "drawable"), name + ".*").Length == 0)
            {
                throw new FileNotFoundException("no drawable " + name + " in " + resources);
            }
            return name;
        }

        /// <summary>
        /// Builds a view for each element of Resources/layout/NAME.axml, with its android:id,
        /// android:text (literal or @string/NAME) and android:visibility.
        /// </summary>
        internal static View Inflate(Context context, int layoutId)
        {
            string file = Path.Combine(resources, "layout", ResName("Layout", layoutId) + ".axml");
            return Build(context, XDocument.Load(file).Root);
        }

        private static View Build(Context context, XElement e)
        {
            string tag = e.Name.LocalName;
            View v;
            switch (tag.Substring(tag.LastIndexOf('.') + 1))
            {
                case "TextView": v = new TextView(context); break;
                case "Button": v = new Button(context); break;
                case "EditText": v = new EditText(context); break;
                case "CheckBox": v = new CheckBox(context); break;
                case "ImageView": v = new ImageView(context); break;
                case "ImageButton": v = new ImageButton(context); break;
                case "ListView": v = new ListView(context); break;
                case "Toolbar": v = new Android.Support.V7.Widget.Toolbar(context); break;
                case "FloatingActionButton": v = new Android.Support.Design.Widget.FloatingActionButton(context); break;
                default: v = e.HasElements ? new ViewGroup(context) : new View(context); break;
            }
            string id = (string)e.Attribute(android + "id");
            if (id != null)
            {
                v.IdName = id.Substring(id.IndexOf('/') + 1);
                v.Id = ResId("Id", v.IdName);
            }
            string text = (string)e.Attribute(android + "text");
            if (text != null && v is TextView)
            {
                ((TextView)v).Text = Text(text);
            }
            string visibility = (string)e.Attribute(android + "visibility");
            if (visibility == "gone")
            {
                v.Visibility = ViewStates.Gone;
            }
            foreach (XElement child in e.Elements())
            {
                ((ViewGroup)v).Add(Build(context, child));
            }
            return v;
        }

        private static string Text(string value)
        {
            return value.StartsWith("@string/") ? StringNamed(value.Substring("@string/".Length)) : value;
        }

        private static string StringNamed(string name)
        {
            string s;
            if (!strings.TryGetValue(name, out s))
            {
                throw new InvalidOperationException("no string " + name + " in " + Path.Combine(resources, "values"));
            }
            return s;
        }

        /// <summary>
        /// The Resource class of the app's assembly, and every string in Resources/values/*.xml,
        /// with Android's backslash escapes undone.
        /// </summary>
        private static void ReadResources(Assembly app)
        {
            Type resource = app.GetTypes().First(t => t.Name == "Resource" && !t.IsNested);
            ids = resource.GetNestedTypes().ToDictionary(t => t.Name,
                t => t.GetFields(BindingFlags.Public | BindingFlags.Static).ToDictionary(f => f.Name, f => (int)f.GetValue(null)));
            strings = new Dictionary<string, string>();
            foreach (string file in Directory.GetFiles(Path.Combine(resources, "values"), "*.xml"))
            {
                foreach (XElement s in XDocument.Load(file).Root.Elements("string"))
                {
                    strings[(string)s.Attribute("name")] = Regex.Replace(s.Value, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
                }
            }
        }

        /// <summary>
        /// The MainLauncher activity among the loaded assemblies that use this one, or else in
        /// ex_cloud_synchronizer.dll from the base folder.
        /// </summary>
        private static Type FindLauncher()
        {
            Type t = Launcher(AppDomain.CurrentDomain.GetAssemblies()) ?? Launcher(new[] { Assembly.Load("ex_cloud_synchronizer") });
            if (t == null)
            {
                throw new InvalidOperationException("no activity with MainLauncher = true");
            }
            return t;
        }

        private static Type Launcher(IEnumerable<Assembly> assemblies)
        {
            return assemblies.Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(n => n.Name == "Mono.Android"))
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(x => x.MainLauncher));
        }

        private static Activity Running()
        {
            if (Current == null)
            {
                throw new InvalidOperationException("the app has ended");
            }
            return Current;
        }

        private static T Shown<T>(T v) where T : View
        {
            if (dialogs.Count > 0)
            {
                throw new InvalidOperationException("a dialog is on show");
            }
            if (!v.Shown)
            {
                throw new InvalidOperationException((v.IdName ?? v.GetType().Name) + " is not on show");
            }
            return v;
        }

        private static ListView ShownList()
        {
            ListView l = List;
            if (l == null)
            {
                throw new InvalidOperationException("no list on show");
            }
            return Shown(l);
        }

        private static IEnumerable<View> ShownViews(View v)
        {
            if (v.Visibility != ViewStates.Visible)
            {
                yield break;
            }
            yield return v;
            if (v is ViewGroup)
            {
                foreach (View c in ((ViewGroup)v).Children.SelectMany(ShownViews))
                {
                    yield return c;
                }
            }
        }

        // Views with an id, and widgets without one; plain layouts are left out.
        private static bool Printed(View v)
        {
            return v.IdName != null || (v.GetType() != typeof(View) && v.GetType() != typeof(ViewGroup));
        }

        private static string Line(View v)
        {
            return (v.IdName == null ? "" : v.IdName + ": ") + v.Describe();
        }

        /// <summary>
        /// Runs the queue: posts that are due, or all of them while waiting, then draws the lists
        /// on show, until nothing is due or, while waiting, nothing is left.
        /// </summary>
        private static void Settle(bool wait)
        {
            while (true)
            {
                while (RunOne(wait))
                {
                    if (wait && Busy())
                    {
                        System.Threading.Thread.Sleep(2);
                    }
                }
                if (Current != null && Current.Content != null)
                {
                    foreach (ListView l in ShownViews(Current.Content).OfType<ListView>().ToList())
                    {
                        l.Render();
                    }
                }
                lock (gate)
                {
                    long now = clock.ElapsedMilliseconds;
                    if (wait ? posts.Count == 0 && workers.Count == 0 : !posts.Any(j => j.Due <= now))
                    {
                        return;
                    }
                }
                if (wait)
                {
                    System.Threading.Thread.Sleep(2);
                }
            }
        }

        private static bool RunOne(bool early)
        {
            Job job;
            lock (gate)
            {
                posts.RemoveAll(j => j.Generation != generation);
                long now = clock.ElapsedMilliseconds;
                job = posts.Where(j => early || j.Due <= now).OrderBy(j => j.Due).ThenBy(j => j.Seq).FirstOrDefault();
                if (job == null)
                {
                    return false;
                }
                posts.Remove(job);
            }
            job.Action();
            return true;
        }

        private static bool Busy()
        {
            lock (gate)
            {
                return workers.Count > 0;
            }
        }
    }
}
