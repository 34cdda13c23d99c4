// Stand-in for Android: Android.Widget (text views, buttons, check boxes, images, the list view and
// its adapter, toasts).
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        private string text = "";

        public TextView(Context context) : base(context)
        {
        }

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; }
        }

        public void Append(string text)
        {
            Text += text;
        }

        /// <summary>
        /// Quoted on one line, or as lines below the view when it holds several.
        /// </summary>
        internal override string State()
        {
            if (text.TrimEnd('\n').Contains("\n"))
            {
                return "\n| " + text.TrimEnd('\n').Replace("\n", "\n| ");
            }
            return " \"" + text.TrimEnd('\n') + "\"";
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        private bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        /// <summary>
        /// A change, by a tap or by code, raises CheckedChange.
        /// </summary>
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                if (CheckedChange != null)
                {
                    CheckedChange(this, new CheckedChangeEventArgs());
                }
            }
        }

        /// <summary>
        /// A tap flips the state first, then raises Click.
        /// </summary>
        internal override void Tap()
        {
            if (!Enabled)
            {
                return;
            }
            Checked = !Checked;
            base.Tap();
        }

        internal override string State()
        {
            return (isChecked ? " [x]" : " [ ]") + base.State();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context)
        {
        }
    }

    /// <summary>
    /// Keeps the name of the image last set: a drawable's name or a file's path.
    /// </summary>
    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        internal string Image { get; set; }

        public void SetImageBitmap(Bitmap bm)
        {
            // Only the bitmap's name is kept in this stub and nothing is drawn, unlike Android,
            // where the view shows the bitmap's pixels.
            Image = bm == null ? null : bm.Name;
        }

        public void SetImageResource(int resId)
        {
            Image = Phone.DrawableName(resId);
        }

        internal override string State()
        {
            return " <" + (Image == null ? "" : System.IO.Path.GetFileName(Image)) + ">";
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context)
        {
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; private set; }
        }

        public class ItemLongClickEventArgs : EventArgs
        {
            public ItemLongClickEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; private set; }
        }
    }

    /// <summary>
    /// Shows its adapter's rows, made by the adapter's own GetView. Rows are made again, reusing
    /// the old row views, when the adapter is set or reports a change and the list is on show.
    /// </summary>
    public class ListView : AdapterView
    {
        private BaseAdapter adapter;
        private List<View> rows = new List<View>();
        private bool dirty;

        public ListView(Context context) : base(context)
        {
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

        public BaseAdapter Adapter
        {
            get { return adapter; }
            set
            {
                if (adapter != null)
                {
                    adapter.Changed -= Invalidate;
                }
                adapter = value;
                if (adapter != null)
                {
                    adapter.Changed += Invalidate;
                }
                dirty = true;
            }
        }

        private void Invalidate()
        {
            dirty = true;
        }

        internal List<View> Rows
        {
            get
            {
                // Rows are rebuilt here only when they are read after a change, not during layout
                // passes as on Android.
                Render();
                return rows;
            }
        }

        internal void Render()
        {
            if (!dirty)
            {
                return;
            }
            dirty = false;
            List<View> old = rows;
            rows = new List<View>();
            for (int i = 0; adapter != null && i < adapter.Count; i++)
            {
                // The row passed as convertView is always the old view at the same position, while
                // Android gives GetView whatever scrapped row view it has to recycle, from any
                // position.
                rows.Add(adapter.GetView(i, i < old.Count ? old[i] : null, this));
            }
        }

        internal void ClickItem(int position, bool longClick)
        {
            // A row that isn't there fails here.
            _ = Rows[position];
            if (longClick && ItemLongClick != null)
            {
                ItemLongClick(this, new ItemLongClickEventArgs(position));
            }
            else if (!longClick && ItemClick != null)
            {
                ItemClick(this, new ItemClickEventArgs(position));
            }
        }

        internal override string State()
        {
            return ", " + Rows.Count + " rows";
        }
    }

    public abstract class BaseAdapter
    {
        internal event Action Changed;

        public abstract int Count { get; }

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public void NotifyDataSetChanged()
        {
            if (Changed != null)
            {
                Changed();
            }
        }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    /// <summary>
    /// A shown toast goes to the phone's messages.
    /// </summary>
    public class Toast
    {
        private readonly string text;

        private Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // The context and duration are ignored in this stub, while Android uses the duration
            // to decide how long the toast stays on screen.
            return new Toast(text);
        }

        public void Show()
        {
            // Instead of appearing over the screen as on Android, the text goes, with a "toast: "
            // prefix, to the phone's message list.
            Phone.Message("toast: " + text);
        }
    }
}
