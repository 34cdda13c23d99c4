// Stand-in for Android: the Picasso image library (Square.Picasso). Into sets the view's image to
// the file or drawable loaded; resizing is left to the screen.
using System.IO;
using Android.App;
using Android.Content;
using Android.Widget;

namespace Square.Picasso
{
    public class Picasso
    {
        public static Picasso With(Context context)
        {
            return new Picasso();
        }

        public RequestCreator Load(string path)
        {
            return new RequestCreator(path.StartsWith("file://") ? path.Substring("file://".Length) : path, true);
        }

        public RequestCreator Load(int resourceId)
        {
            return new RequestCreator(Phone.DrawableName(resourceId), false);
        }
    }

    public class RequestCreator
    {
        private readonly string image;
        private readonly bool file;

        internal RequestCreator(string image, bool file)
        {
            this.image = image;
            this.file = file;
        }

        public RequestCreator Resize(int targetWidth, int targetHeight)
        {
            return this;
        }

        public RequestCreator CenterCrop()
        {
            return this;
        }

        /// <summary>
        /// A file that can't be read leaves the view's image as it was.
        /// </summary>
        public void Into(ImageView target)
        {
            if (!file || File.Exists(image))
            {
                target.Image = image;
            }
        }
    }
}
