using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings;

internal static class DrawingQaStandard
{
    /// <summary>
    /// The standard a QA pass verifies the drawing against. The plan owns it
    /// when it was arranged from the defaults; an arrangement placed over the
    /// company standard is checked against the standard it was taken from,
    /// because the defaults are not what the drawing is being built to. A
    /// drawing can never be judged against a standard other than the one it
    /// was written for.
    /// </summary>
    public static async Task<CompanyDrawingStandard> OfAsync(
        DrawingPlan plan, Func<DrawingChatScope?> chatScope, Func<CancellationToken, Task<CompanyDrawingStandard>> active, Func<string, DrawingDocumentModel?> recordOf, CancellationToken ct)
    {
        // An arrangement made from the defaults is checked against the built-in standard it names,
        // without asking the chat or the active standard.
        if (plan?.Meta is { ArrangedByDefaults: true })
            return CompanyDrawingStandard.BuiltIn(plan.Meta.Standard);

        // The chat's standard is used only when its id matches the plan's id exactly; any other
        // case, including a null plan, falls back to the active standard.
        var standard = plan is not null && chatScope() is { } chat && string.Equals(chat.StandardId, plan.Meta.StandardId, StringComparison.Ordinal)
            ? chat.Standard : await active(ct).ConfigureAwait(false);

        return ReadFromItsRecord(plan, standard, recordOf);
    }

    public static DrawingDocumentModel? RecordOf(DrawingPlan plan, DrawingChatScope? chat, ReferenceRecordCache cache, string fingerprint)
    {
        // A null plan is rejected here, although the standard lookup above accepts one.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(cache);
        // A replica holds the record the standard was named from.
        if (chat is not null && string.Equals(chat.StandardId, plan.Meta.StandardId, StringComparison.Ordinal))
            return new ReplicaStore(chat.ReplicaRoot).ReplicaOf(chat.StandardId, fingerprint)?.Reference;

        // A record held in the session is the same read the standard was
        // taken from; otherwise the stored copy is used.
        return cache.Held(fingerprint)?.Document
               ?? new ReplicaStore().ReplicaOf(plan.Meta.StandardId!, fingerprint)?.Reference;
    }

    private static CompanyDrawingStandard? ReadFromItsRecord(
        DrawingPlan? plan, CompanyDrawingStandard? standard, Func<string, DrawingDocumentModel?> recordOf)
    {
        // Only a plan taken from exactly one reference record is re-read; with zero or several
        // fingerprints the standard is returned as resolved.
        if (standard is null || plan?.Meta.SourceReferenceFingerprints is not [var fingerprint])
            return standard;

        // What QA checks is the record the standard was taken from, exactly as
        // on the way in: read and arranged elsewhere, they would differ from what it was written against.
        return Recorded(ServerReadings.Over(standard, fingerprint, ReferenceReadings.HeldFor(plan.Meta.StandardId), new List<ServerReadingUse>()), fingerprint, recordOf);
    }

    private static CompanyDrawingStandard? Recorded(CompanyDrawingStandard? standard, string fingerprint, Func<string, DrawingDocumentModel?> recordOf)
    {
        // The same judgment the plan was made with, so QA checks the layout it
        // passed.
        if (!RecordReadingsPolicy.IsEnabled() || recordOf(fingerprint) is not { } record) return standard;
        // Record readings apply only while the policy is enabled and a record exists for the
        // fingerprint; otherwise the server-read standard stands.
        return RecordReadings.Over(standard, fingerprint, record).Standard;
    }
}
