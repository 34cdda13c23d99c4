// Stand-in for Android: the Java types (Java.Lang, Java.IO) that the app calls.
using System;

namespace Java.Lang
{
    /// <summary>
    /// Boxes a .NET value, with the string and bool conversions the app uses.
    /// </summary>
    public class Object
    {
        private readonly object value;

        protected Object()
        {
        }

        private Object(object value)
        {
            this.value = value;
        }

        public static implicit operator Object(string s)
        {
            return s == null ? null : new Object(s);
        }

        public static implicit operator Object(bool b)
        {
            return new Object(b);
        }

        public static explicit operator string(Object o)
        {
            return o == null ? null : (string)o.value;
        }

        public static explicit operator bool(Object o)
        {
            return (bool)o.value;
        }
    }

    /// <summary>
    /// A background thread; the phone counts it as running work until it ends.
    /// </summary>
    public class Thread
    {
        private readonly Action runnable;
        private System.Threading.Thread thread;

        public Thread(Action runnable)
        {
            this.runnable = runnable;
        }

        public void Start()
        {
            thread = Android.App.Phone.StartWorker(runnable);
        }

        public bool IsAlive
        {
            get { return thread != null && thread.IsAlive; }
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; private set; }
    }
}
