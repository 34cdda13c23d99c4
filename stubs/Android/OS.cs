// Stand-in for Android: Android.OS (Bundle, Build, Handler, AsyncTask), Android.Util (Log,
// DisplayMetrics), Android.Graphics (Bitmap, BitmapFactory).
using System;
using Android.App;

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Build
    {
        /// <summary>
        /// The phone's model name; the app shows it as the phone's own account.
        /// </summary>
        public static string Model
        {
            get { return "Stand-in Phone"; }
        }
    }

    /// <summary>
    /// Posts work to the UI thread's queue, which the phone runs after each command.
    /// </summary>
    public class Handler
    {
        public bool PostDelayed(Action action, long delayMillis)
        {
            Phone.Post(action, delayMillis);
            return true;
        }
    }

    /// <summary>
    /// DoInBackground runs on a worker thread, OnPostExecute then on the UI thread.
    /// </summary>
    public abstract class AsyncTask : Java.Lang.Object
    {
        protected abstract Java.Lang.Object DoInBackground(params Java.Lang.Object[] @params);

        protected virtual void OnPostExecute(Java.Lang.Object result)
        {
        }

        public AsyncTask Execute(params Java.Lang.Object[] @params)
        {
            Phone.StartWorker(() =>
            {
                Java.Lang.Object result = DoInBackground(@params);
                Phone.Post(() => OnPostExecute(result), 0);
            });
            return this;
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public int WidthPixels { get; set; }
    }

    /// <summary>
    /// Log lines go to the phone's messages.
    /// </summary>
    public static class Log
    {
        public static void Info(string tag, string msg)
        {
            Phone.Message("log I/" + tag + ": " + msg);
        }
    }
}

namespace Android.Graphics
{
    /// <summary>
    /// An image, known by the drawable it was made from.
    /// </summary>
    public class Bitmap
    {
        internal Bitmap(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            return new Bitmap(Phone.DrawableName(id));
        }
    }
}
