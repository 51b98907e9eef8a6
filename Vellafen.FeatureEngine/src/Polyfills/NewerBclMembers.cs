// Members newer than net48 that neither the Polyfill package nor a served package gives.
namespace Polyfills;

public static class NewerBclMembers
{
    extension(Math)
    {
        public static double Cbrt(double value) => value < 0 ? -Math.Pow(-value, 1.0 / 3.0) : Math.Pow(value, 1.0 / 3.0);
    }

    extension(double)
    {
        public static double Pi => Math.PI;

        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

        public static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

        public static bool IsInteger(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && Math.Floor(value) == value;
    }

    extension(TimeSpan)
    {
        public static TimeSpan operator *(TimeSpan span, double factor) => TimeSpan.FromTicks((long)Math.Round(span.Ticks * factor));

        public static TimeSpan operator *(double factor, TimeSpan span) => TimeSpan.FromTicks((long)Math.Round(span.Ticks * factor));
    }

    extension(System.Net.Http.HttpMethod)
    {
        public static System.Net.Http.HttpMethod Patch => new("PATCH");
    }

    extension(System.IO.Path)
    {
        /// <summary>A drive-rooted or UNC path on Windows, or one rooted at '/' elsewhere; never one relative to a current drive or directory.</summary>
        public static bool IsPathFullyQualified(string path) =>
            path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
            || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            || (System.IO.Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal));
    }

    extension(string)
    {
        public static string Concat(ReadOnlySpan<char> first, ReadOnlySpan<char> second, ReadOnlySpan<char> third) =>
            first.ToString() + second.ToString() + third.ToString();

        public static string Create(IFormatProvider? provider,
            [System.Runtime.CompilerServices.InterpolatedStringHandlerArgument(nameof(provider))]
            ref ProviderInterpolatedStringHandler handler) => handler.ToStringAndClear();
    }

    extension(Task)
    {
        public static Task Delay(TimeSpan delay, TimeProvider timeProvider, CancellationToken cancellationToken = default) =>
            timeProvider.Delay(delay, cancellationToken);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    // A MatchCollection is an IEnumerable<Match> from .NET Core 2.0 on; on net48 it is only an IEnumerable.
    extension(System.Text.RegularExpressions.MatchCollection matches)
    {
        public IEnumerable<TResult> Select<TResult>(Func<System.Text.RegularExpressions.Match, TResult> selector) =>
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Text.RegularExpressions.Match>(matches), selector);
    }

    extension<TKey, TValue>(System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> dictionary)
    {
        /// <summary>Removes the entry only while the key still maps to the given value.</summary>
        public bool TryRemove(KeyValuePair<TKey, TValue> item) =>
            ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
    }
}
