using Vellafen.Drawings.Model;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The placed candidates, the standard they were resolved against, and any unused reference the user offered.</summary>
/// <remarks>
/// The references were cut from the chat once and travel with the message, but the resolution — which standard,
/// which stored reference, which model each sits beside — is recomputed on every use. A drawing attached before a
/// standard is selected still answers questions about that standard.
/// </remarks>
public sealed record ReplicaCandidates(string? StandardId, IReadOnlyList<ReplicaNotice> Withdrawn,
    IReadOnlyList<ReplicaCandidate> Models, IReadOnlyList<UnusedReference> Unused, UnreferencedBecause UnreferencedBecause)
{
    /// <summary>Placed drawings with nothing to be recreated from — in the chat or in the active standard.</summary>
    public IReadOnlyList<string> Unreferenced =>
        Models.Where(model => model.Stored == null).Select(model => model.ModelPath).ToList();

    /// <summary>What the chat answers with first: the chat candidates win, the chat's own standard included.</summary>
    /// <remarks>
    /// A model merely held by both is recreated from the chat's, quietly because every pairing already says so. A
    /// model the chat could not read is a change to the attachment — it states the recreation it carries on.
    /// </remarks>
    public static ReplicaCandidates ChatFirst(ReplicaCandidates inChat, ReplicaCandidates active, IReadOnlySet<string> chatHolds)
    {
        // Only models the chat holds are swapped for the chat's candidate; the active standard's
        // list decides which models appear and in what order.
        var models = active.Models.Select(model => chatHolds.Contains(model.ModelPath) ? inChat.Of(model.ModelPath) : model);

        // An offered reference stays unused only when both resolutions left it unused, compared
        // without regard to case; one the active standard placed drops out.
        var unused = inChat.Unused.Where(unused => active.Unused.Any(there =>
            string.Equals(there.Reference, unused.Reference, StringComparison.OrdinalIgnoreCase)));

        // The chat's standard wins when it has one; withdrawals from both sides are kept, the
        // chat's first.
        return new ReplicaCandidates(inChat.StandardId ?? active.StandardId,
            [.. inChat.Withdrawn, .. active.Withdrawn], [.. models], [.. unused], inChat.UnreferencedBecause);
    }

    /// <summary>
    /// Single throws when the chat resolution has no candidate for the path, or has more than one
    /// that differ only by case, so every path in chatHolds must sit in inChat.Models exactly once.
    /// </summary>
    private ReplicaCandidate Of(string modelPath) =>
        Models.Single(model => string.Equals(model.ModelPath, modelPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>The placed drawings together with the copy of each that would be recreated.</summary>
    public IReadOnlyList<(string ModelPath, StoredReplica Stored)> Recreatable =>
        [.. Models.SelectMany(model => model.Stored is { } stored
            ? new[] { (model.ModelPath, stored) }
            : Array.Empty<(string, StoredReplica)>())];
}
