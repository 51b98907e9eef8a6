// net48's string.Concat takes no spans: the two-span form the add-in calls.
namespace Polyfills;

internal static class StringConcatSpan
{
    extension(string)
    {
        public static string Concat(System.ReadOnlySpan<char> first, System.ReadOnlySpan<char> second)
            => first.ToString() + second.ToString();
    }
}
