using System;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Remembers the last model selection that was non-empty. A SolidWorks side panel steals focus when it opens, which clears the live selection;
/// without this, "mark this model" typed into the panel would intermittently find nothing selected. The snapshot is scoped to the document it
/// was taken on and expires, so a stale selection never drifts onto a different model.
/// </summary>
public sealed class SelectionSnapshotStore
{
    public static readonly TimeSpan RecentWindow = TimeSpan.FromSeconds(90);
    private readonly object _lock = new();
    private string _documentKey = string.Empty;
    private List<SelectionIdentity> _lastNonEmpty = new();
    private DateTimeOffset _lastNonEmptyAt = DateTimeOffset.MinValue;

    public void Update(string? documentKey, IReadOnlyList<SelectionIdentity> identities)
    {
        // An empty selection clears the snapshot rather than being stored, so only a non-empty
        // selection is ever remembered.
        if (identities is null || identities.Count == 0)
        {
            Invalidate();
            return;
        }

        lock (_lock)
        {
            _documentKey = documentKey ?? string.Empty;
            // Copy the list so later changes to the caller's collection cannot alter the snapshot.
            _lastNonEmpty = new List<SelectionIdentity>(identities);
            _lastNonEmptyAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Drop the snapshot (document changed or was closed).</summary>
    public void Invalidate()
    {
        lock (_lock)
        {
            // The document key is kept, but an empty list alone makes every lookup return null.
            _lastNonEmpty = new List<SelectionIdentity>();
            _lastNonEmptyAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>The last non-empty selection for this document, or null when there is none recent enough to trust.</summary>
    public IReadOnlyList<SelectionIdentity>? TryGetRecent(string? documentKey, out TimeSpan age)
    {
        lock (_lock)
        {
            age = TimeSpan.Zero;
            // A null or empty key never matches, even when the snapshot was stored under an empty
            // key; keys compare case-insensitively.
            if (string.IsNullOrEmpty(documentKey) || !string.Equals(documentKey, _documentKey, StringComparison.OrdinalIgnoreCase) ||
                _lastNonEmpty.Count == 0)
            {
                return null;
            }

            // Age is set even when the snapshot is too old, so the caller can see how stale it
            // was; for example 95 seconds against the 90-second window returns null with age 95s.
            age = DateTimeOffset.UtcNow - _lastNonEmptyAt;
            return age > RecentWindow ? null : _lastNonEmpty;
        }
    }
}
