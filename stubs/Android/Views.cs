// Stand-in for Android: Android.Views (View, ViewGroup, LayoutInflater, the window's display).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Gone = 8,
    }

    /// <summary>
    /// A view keeps its id, visibility and enabled state, and raises Click when tapped.
    /// </summary>
    public class View
    {
        public View(Context context)
        {
            Enabled = true;
        }

        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public event EventHandler Click;

        // The name of the id in the app's Resource.Id, when the layout gave one.
        internal string IdName { get; set; }
        internal ViewGroup ParentGroup { get; set; }

        /// <summary>
        /// Fails when no view here has the id, rather than answering null.
        /// </summary>
        public T FindViewById<T>(int id) where T : View
        {
            View v = Find(id);
            if (v == null)
            {
                throw new InvalidOperationException("no view " + Phone.ResName("Id", id) + " here");
            }
            return (T)v;
        }

        internal virtual View Find(int id)
        {
            return Id == id ? this : null;
        }

        /// <summary>
        /// True when this view and every view around it are visible.
        /// </summary>
        internal bool Shown
        {
            get
            {
                for (View v = this; v != null; v = v.ParentGroup)
                {
                    if (v.Visibility != ViewStates.Visible)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// A disabled view ignores taps.
        /// </summary>
        internal virtual void Tap()
        {
            if (Enabled && Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The view as the screen prints it: its type, then its state.
        /// </summary>
        internal string Describe()
        {
            return GetType().Name + (Enabled ? "" : " (disabled)") + State();
        }

        internal virtual string State()
        {
            return "";
        }
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        internal void Add(View child)
        {
            child.ParentGroup = this;
            Children.Add(child);
        }

        internal override View Find(int id)
        {
            return base.Find(id) ?? Children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
        }
    }

    public class LayoutInflater
    {
        private readonly Context context;

        internal LayoutInflater(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Builds the views of Resources/layout/NAME.axml; with a root, they are added to it and
        /// the root is returned.
        /// </summary>
        public View Inflate(int resource, ViewGroup root)
        {
            View v = Phone.Inflate(context, resource);
            if (root == null)
            {
                return v;
            }
            root.Add(v);
            return root;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    internal class WindowManager : IWindowManager
    {
        public Display DefaultDisplay
        {
            get { return new Display(); }
        }
    }

    /// <summary>
    /// A screen 1080 pixels wide.
    /// </summary>
    public class Display
    {
        public void GetMetrics(DisplayMetrics outMetrics)
        {
            outMetrics.WidthPixels = 1080;
        }
    }
}
