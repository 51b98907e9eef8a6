// SearchValues (newer than net48), which neither the Polyfill package nor a served package gives:
// the members the add-in calls.
namespace System.Buffers
{
    public static class SearchValues
    {
        public static SearchValues<char> Create(string values) => new(values);
    }

    /// <summary>A fixed set of values a span is searched for.</summary>
    public sealed class SearchValues<T> where T : IEquatable<T>
    {
        private readonly HashSet<T> _values;

        internal SearchValues(IEnumerable<T> values) => _values = new HashSet<T>(values);

        public bool Contains(T value) => _values.Contains(value);
    }
}

namespace Polyfills
{
    public static class SearchValuesSpanMembers
    {
        /// <summary>The index of the first item not in <paramref name="values"/>, or -1 when every item is.</summary>
        public static int IndexOfAnyExcept<T>(this ReadOnlySpan<T> span, System.Buffers.SearchValues<T> values) where T : IEquatable<T>
        {
            for (var i = 0; i < span.Length; i++)
            {
                if (!values.Contains(span[i])) return i;
            }
            return -1;
        }
    }
}
