// Stand-in for Android: empty types for the namespaces and types that the app's files name only in
// using lines.

namespace Android.App.Assist
{
    public class AssistStructure
    {
    }
}

namespace Android.Icu.Text
{
    public class Transliterator
    {
    }
}

namespace Android.Media.TV
{
    public static class TvContract
    {
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
    }
}

namespace Android.Runtime
{
    public static class JNIEnv
    {
    }
}

namespace Java.Net
{
    public class URL
    {
    }
}

namespace Java.Security
{
    public class MessageDigest
    {
    }
}
