// net48 has no IReadOnlySet<T>: this public interface stands in for it across every part,
// and ToReadOnlySet() is the one conversion from a HashSet, frozen or immutable set to it.
namespace System.Collections.Generic
{
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
        bool IsSubsetOf(IEnumerable<T> other);
        bool IsSupersetOf(IEnumerable<T> other);
        bool Overlaps(IEnumerable<T> other);
        bool SetEquals(IEnumerable<T> other);
    }

    public static class ReadOnlySetConversion
    {
        public static IReadOnlySet<T> ToReadOnlySet<T>(this ISet<T> set) => new View<T>(set);

        private sealed class View<T>(ISet<T> set) : IReadOnlySet<T>
        {
            public int Count => set.Count;
            public bool Contains(T item) => set.Contains(item);
            public bool IsSubsetOf(IEnumerable<T> other) => set.IsSubsetOf(other);
            public bool IsSupersetOf(IEnumerable<T> other) => set.IsSupersetOf(other);
            public bool Overlaps(IEnumerable<T> other) => set.Overlaps(other);
            public bool SetEquals(IEnumerable<T> other) => set.SetEquals(other);
            public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();
        }
    }
}
