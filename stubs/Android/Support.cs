// Stand-in for Android: the support libraries (Android.Support.V7.App, Android.Support.V7.Widget,
// Android.Support.Design.Widget).
using System;
using Android.Content;
using Android.Views;

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity
    {
        public ActionBar SupportActionBar { get; private set; }

        /// <summary>
        /// The toolbar becomes the action bar and shows the activity's title unless it has one.
        /// </summary>
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            SupportActionBar = new ActionBar();
            if (toolbar.Title == null)
            {
                toolbar.Title = Title;
            }
        }
    }

    public class ActionBar
    {
        internal ActionBar()
        {
        }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
        }

        public void SetHomeButtonEnabled(bool enabled)
        {
        }
    }
}

namespace Android.Support.V7.Widget
{
    /// <summary>
    /// A tap on the toolbar is a tap on its navigation button.
    /// </summary>
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public event EventHandler<NavigationClickEventArgs> NavigationClick;

        internal override void Tap()
        {
            if (NavigationClick != null)
            {
                NavigationClick(this, new NavigationClickEventArgs());
            }
        }

        internal override string State()
        {
            return (Title == null ? "" : " \"" + Title + "\"") + (Subtitle == null ? "" : " \"" + Subtitle + "\"");
        }

        public class NavigationClickEventArgs : EventArgs
        {
        }
    }
}

namespace Android.Support.Design.Widget
{
    public class FloatingActionButton : Android.Widget.ImageButton
    {
        public FloatingActionButton(Context context) : base(context)
        {
        }
    }
}
