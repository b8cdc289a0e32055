namespace BuildCorpusEditor;

internal static class StringExtensions
{
    // string.Contains(string, StringComparison) is missing from net48.
    public static bool Contains(this string text, string value, StringComparison comparison)
    {
        return text.IndexOf(value, comparison) >= 0;
    }
}
