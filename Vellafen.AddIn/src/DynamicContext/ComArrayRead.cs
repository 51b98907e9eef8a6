using System;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class ComArrayRead
{
    /// <summary>
    /// Returns null when the list could not be read, with the reason recorded in the tally, and an
    /// empty array when the read answered nothing.
    /// </summary>
    internal static object?[]? OrUnreadable(Func<object?> read, string key, ProbeReadTally tally)
    {
        object? raw;
        try
        {
            raw = read();
        }
        catch (Exception e)
        {
            // Surface the failure: an unreadable list is the honest reason an order check says "cannot say".
            tally.Miss(key, e.Message);
            return null;
        }

        if (raw is null)
        {
            return [];
        }

        if (raw is object?[] typed)
        {
            return typed;
        }

        // Any non-array answer counts as unreadable rather than as an empty list.
        tally.Miss(key, $"the read answered a {raw.GetType().Name}, which cannot be walked as a list");
        return null;
    }
}
