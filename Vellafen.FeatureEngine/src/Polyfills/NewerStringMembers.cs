// string.Replace with a StringComparison (newer than net48), which neither the Polyfill package nor
// a served package gives.
namespace Polyfills;

public static class NewerStringMembers
{
    /// <summary>Replaces every occurrence of <paramref name="oldValue"/>, compared as <paramref name="comparison"/> says.</summary>
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        ArgumentNullException.ThrowIfNull(oldValue);
        if (oldValue.Length == 0) throw new ArgumentException("The value to replace is empty.", nameof(oldValue));
        var result = new System.Text.StringBuilder(text.Length);
        var start = 0;
        int found;
        while ((found = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(text, start, found - start).Append(newValue);
            start = found + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }
}
