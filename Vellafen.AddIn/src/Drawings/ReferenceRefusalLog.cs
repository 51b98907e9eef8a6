using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The learning pipeline's refusals, as log lines: every refusal code a stage met, with its count.
/// The vocabulary is VELLAFEN's codes and nothing a customer typed.
/// </summary>
internal static class ReferenceRefusalLog
{
    private const string NoRefusal = "none";

    /// <summary>
    /// One line per stage, always — including a stage that refused nothing — so "it refused nothing" is distinguishable from
    /// "the stage never ran".
    /// </summary>
    public static void Record(RefusalStage stage, IEnumerable<string> codes) => Logger.Info(Line(stage, codes));

    public static string Line(RefusalStage stage, IEnumerable<string> codes)
    {
        // Codes that are not refusals are dropped. Duplicates are counted, and the order is
        // ordinal so lines compare across runs: ["b","a","b"] gives "a:1,b:2".
        var counted = codes.Where(DrawingStandardUploadFailures.IsRefusal)
            .GroupBy(code => code, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => $"{group.Key}:{group.Count()}")
            .ToList();

        // The stage's enum name is lowercased, so Planning gives "stage=planning".
        return $"VELLAFEN_REFERENCE_REFUSALS stage={stage.ToString().ToLowerInvariant()} "
            + $"codes={(counted.Count == 0 ? NoRefusal : string.Join(',', counted))}";
    }
}
