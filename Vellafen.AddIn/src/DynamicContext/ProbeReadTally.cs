using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The reads one probe could not make, counted per key, so the reply carries a single warning
/// instead of silently leaving values out. One tally belongs to one probe call.
/// </summary>
internal sealed class ProbeReadTally
{
    private readonly List<(string Key, string Reason)> _misses = new();

    /// <summary>How many reads were missed.</summary>
    internal int Count => _misses.Count;

    /// <summary>Records one read that could not be made.</summary>
    internal void Miss(string key, string reason) => _misses.Add((key, reason));

    /// <summary>
    /// Reads one value into <paramref name="row"/> under <paramref name="key"/>; a read that throws
    /// leaves the key out of the row and is recorded as a miss.
    /// </summary>
    internal void Read(IDictionary<string, object?> row, string key, Func<object?> read)
    {
        try
        {
            row[key] = read();
        }
        catch (Exception ex)
        {
            Miss(key, ex.Message);
        }
    }

    /// <summary>
    /// One sentence naming what could not be read of <paramref name="subject"/>, or null when every
    /// read answered.
    /// </summary>
    internal string? Warning(string subject)
    {
        if (_misses.Count == 0)
            return null;
        var byKey = _misses
            .GroupBy(miss => miss.Key, StringComparer.Ordinal)
            .Select(group => $"{group.Key} ×{group.Count()} ({group.First().Reason})");
        return $"{_misses.Count} read(s) of {subject} could not be made, so the values they would have given are missing: "
            + string.Join("; ", byKey) + ".";
    }
}
