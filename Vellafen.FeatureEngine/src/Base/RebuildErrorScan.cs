namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// The result of walking a document's feature tree for diagnostics, with the walk's own
/// incompleteness carried alongside the findings rather than swallowed.
/// </summary>
public readonly record struct RebuildErrorScan(
    IReadOnlyList<RebuildDiagnostic> Diagnostics,
    bool Truncated,
    ComReadLog? Unread)
{
    /// <summary>A scan that never reached the document — distinct from a document with nothing wrong in it.</summary>
    public static RebuildErrorScan NotTaken { get; } = new(Array.Empty<RebuildDiagnostic>(), Truncated: false, Unread: null);

    /// <summary>How many diagnostics were found.</summary>
    public int Count => Diagnostics.Count;

    /// <summary>True when the walk covered the whole tree, so the absence of a diagnostic is evidence rather than an artefact of stopping early.</summary>
    public bool Complete => !Truncated;

    /// <summary>Text for a report envelope when the walk did not reach the whole tree, or null when it did.</summary>
    public string? IncompletenessNote
    {
        get
        {
            // A complete walk needs no note, even if some reads failed.
            if (!Truncated) return null;
            var unread = Unread;
            // Failed reads are reported when any were logged; otherwise the walk is assumed to
            // have stopped at the 4000-entry cap.
            return unread is { Any: true }
                ? FeatureEngineErrors.ReadsFailed("The post-rebuild feature-error scan", unread.Notes)
                : FeatureEngineErrors.ScanStoppedAtCap("The post-rebuild feature-error scan", FeatureTreeErrorWalk.DefaultMaxVisited);
        }
    }
}
