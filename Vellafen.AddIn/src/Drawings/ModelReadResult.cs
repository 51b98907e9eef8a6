using System;
using System.Collections.Concurrent;
using System.IO;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What reading a model's context came to: its summary, or why there is none.</summary>
public sealed class ModelReadResult
{
    private ModelReadResult(ModelContextSummary? summary, string? failure, NamesakeRefusal? heldBy)
    {
        Summary = summary;
        Failure = failure;
        HeldBy = heldBy;
    }

    /// <summary>The model's summary; null when the read failed.</summary>
    public ModelContextSummary? Summary { get; }

    /// <summary>Why the model was not read; null when it was.</summary>
    public string? Failure { get; }

    /// <summary>Another open document holding the model's file name, when that is what stopped the read.</summary>
    public NamesakeRefusal? HeldBy { get; }

    public static ModelReadResult Ok(ModelContextSummary summary) =>
        new(summary ?? throw new ArgumentNullException(nameof(summary)), null, null);

    public static ModelReadResult Failed(string failure) => new(null, failure, null);

    public static ModelReadResult Held(NamesakeRefusal heldBy) => new(null, heldBy.Clause, heldBy);
}

/// <summary>
/// The model summaries read in this session, by path and configuration (null for the whole model). An entry
/// stands while the file on disk is unchanged: a file written since the read is read again.
/// </summary>
internal static class ModelContextCache
{
    private static readonly ConcurrentDictionary<string, (DateTime Written, ModelContextSummary Summary)> Entries =
        new(StringComparer.OrdinalIgnoreCase);

    public static ModelContextSummary? TryGet(string modelPath, string? configuration)
    {
        if (!Entries.TryGetValue(KeyOf(modelPath, configuration), out var entry)) return null;
        return entry.Written == WrittenAt(modelPath) ? entry.Summary : null;
    }

    public static void Store(string modelPath, ModelContextSummary summary, string? configuration) =>
        Entries[KeyOf(modelPath, configuration)] = (WrittenAt(modelPath), summary);

    private static string KeyOf(string modelPath, string? configuration) =>
        Path.GetFullPath(modelPath) + "|" + (configuration ?? "");

    private static DateTime WrittenAt(string modelPath) =>
        File.Exists(modelPath) ? File.GetLastWriteTimeUtc(modelPath) : DateTime.MinValue;
}
