using System;
using System.Collections.Generic;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The two ledgers of things a drawing run did not do: the required ones, which hold the drawing back,
/// and the optional ones, which only say so.
/// </summary>
internal static class SkipLedger
{
    /// <summary>
    /// Records one entry in the ledger it belongs to, once. An entry already in the optional ledger
    /// that turns out required moves to the required one; one already required stays there.
    /// </summary>
    public static void Record(List<string> required, List<string> optional, bool isRequired, string entry)
    {
        if (required.Contains(entry, StringComparer.Ordinal)) return;
        if (isRequired)
        {
            optional.RemoveAll(other => string.Equals(other, entry, StringComparison.Ordinal));
            required.Add(entry);
        }
        else if (!optional.Contains(entry, StringComparer.Ordinal))
        {
            optional.Add(entry);
        }
    }
}
