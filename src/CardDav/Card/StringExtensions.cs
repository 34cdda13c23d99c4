namespace CardDav.Card
{
    /// <summary>
    /// string.Split(string) of newer frameworks, which vCard.cs calls and net48 lacks.
    /// </summary>
    internal static class StringExtensions
    {
        public static string[] Split(this string value, string separator)
        {
            return value.Split(new string[] { separator }, System.StringSplitOptions.None);
        }
    }
}
