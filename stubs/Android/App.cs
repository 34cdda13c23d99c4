// Stand-in for Android: Android.App (Activity, its attribute, AlertDialog).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// Activities take their views from Phone.Inflate and send finishing and cross-thread UI work
    /// through Phone's queue; dialogs stay in Phone's list until a button is chosen.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    /// <summary>
    /// One screen. The phone calls OnCreate and OnResume when it starts the activity, OnResume
    /// again when the activity above it finishes, and OnDestroy when it finishes itself.
    /// </summary>
    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public string Title { get; set; }

        internal View Content { get; private set; }

        public LayoutInflater LayoutInflater
        {
            get { return new LayoutInflater(this); }
        }

        public IWindowManager WindowManager
        {
            get { return new WindowManager(); }
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void SetContentView(int layoutResID)
        {
            Content = Phone.Inflate(this, layoutResID);
        }

        public void SetContentView(View view)
        {
            Content = view;
        }

        public T FindViewById<T>(int id) where T : View
        {
            // With no content view this stub throws, where Android's FindViewById gives null.
            if (Content == null)
            {
                throw new InvalidOperationException(GetType().Name + " has no content view");
            }
            return Content.FindViewById<T>(id);
        }

        /// <summary>
        /// The activity leaves once the current UI work is done.
        /// </summary>
        public void Finish()
        {
            Phone.Post(() => Phone.Finish(this), 0);
        }

        public void RunOnUiThread(Action action)
        {
            Phone.RunOnUiThread(action);
        }

        internal void Create()
        {
            OnCreate(null);
            OnResume();
        }

        internal void Resume()
        {
            OnResume();
        }

        internal void Destroy()
        {
            OnDestroy();
        }
    }

    /// <summary>
    /// A dialog with a title and up to three buttons; the phone shows it until one of them is
    /// tapped or back is pressed.
    /// </summary>
    public class AlertDialog
    {
        internal class DialogButton
        {
            public string Text;
            public EventHandler<DialogClickEventArgs> Handler;
        }

        internal readonly List<DialogButton> Buttons = new List<DialogButton>();
        internal Context Owner;
        internal string Title;

        public void Show()
        {
            Phone.ShowDialog(this);
        }

        internal string Describe()
        {
            return Title + string.Concat(Buttons.Select(b => " [" + b.Text + "]"));
        }

        public class Builder
        {
            private readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context)
            {
                dialog.Owner = context;
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                // Each Set...Button call adds one more button in call order; Android keeps one
                // button of each kind, and a second call replaces the first.
                return Button(text, handler);
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                return Button(text, handler);
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                return Button(text, handler);
            }

            private Builder Button(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Buttons.Add(new DialogButton { Text = text, Handler = handler });
                return this;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }
}
