// net48's MatchCollection is not an IEnumerable<Match>: this lets a query flatten the matches of
// several patterns as newer frameworks do.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Polyfills;

internal static class MatchCollectionEnumeration
{
    public static IEnumerable<Match> SelectMany<TSource>(this IEnumerable<TSource> source, System.Func<TSource, MatchCollection> selector)
    {
        foreach (var item in source)
            foreach (Match match in selector(item))
                yield return match;
    }

    public static bool Any(this MatchCollection matches, System.Func<Match, bool> predicate)
    {
        foreach (Match match in matches)
            if (predicate(match))
                return true;
        return false;
    }

    public static IEnumerable<Match> Concat(this IEnumerable<Match> first, MatchCollection second)
    {
        foreach (var match in first)
            yield return match;
        foreach (Match match in second)
            yield return match;
    }
}
