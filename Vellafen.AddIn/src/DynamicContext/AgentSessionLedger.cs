// AgentSessionLedger.cs
// -----------------------------------------------------------------------------
// What this session has and has not put on the disk, as the ledger has recorded
// it.
//
// Every model-mutating native call that succeeded adds an entry to
// `ChangesNotWrittenToDisk`. Only a successful `save_or_export` that wrote the
// document rather than an export clears it: the unattributed entries, and those
// recorded against the saved document or the path the save wrote.
//
// Read alongside `OpenDocumentSaveState`, which reports the open documents that
// hold unsaved work.
// -----------------------------------------------------------------------------
namespace Vellafen.AddIn.Core.DynamicContext;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Core.SolidWorksAutomation;

/// <summary>
/// One successful model change that no save has written yet: the document it was
/// made in, the feature the result named (if any) and the tool that made it.
/// </summary>
public sealed record UnwrittenChange(string Document, string Feature, string ToolName);

/// <summary>
/// What the disk would be missing if the process ended this instant.
/// </summary>
public readonly record struct UnsavedWork
{
    /// <summary>
    /// Takes the three values in the order Deconstruct hands them back, so a value can be taken
    /// apart and rebuilt without changing it.
    /// </summary>
    public UnsavedWork(
        IReadOnlyList<UnsavedDocument> Documents,
        IReadOnlyList<UnwrittenChange> ChangesSinceTheLastWrite,
        bool CouldNotBeRead = false)
    {
        this.Documents = Documents;
        this.ChangesSinceTheLastWrite = ChangesSinceTheLastWrite;
        this.CouldNotBeRead = CouldNotBeRead;
    }

    /// The open model documents carrying unsaved work.
    public IReadOnlyList<UnsavedDocument> Documents { get; init; }

    /// The model work since the last save that wrote the open session.
    public IReadOnlyList<UnwrittenChange> ChangesSinceTheLastWrite { get; init; }

    /// True when the walk stopped and `Documents` is therefore not the whole picture.
    public bool CouldNotBeRead { get; init; }

    public bool Any
    {
        // A read that did not finish counts as unsaved work even when both lists are empty. Null
        // lists count as empty, so a default value reports nothing.
        get { return CouldNotBeRead || (Documents?.Count > 0) || (ChangesSinceTheLastWrite?.Count > 0); }
    }

    public void Deconstruct(
        out IReadOnlyList<UnsavedDocument> Documents,
        out IReadOnlyList<UnwrittenChange> ChangesSinceTheLastWrite,
        out bool CouldNotBeRead)
    {
        Documents = this.Documents;
        ChangesSinceTheLastWrite = this.ChangesSinceTheLastWrite;
        CouldNotBeRead = this.CouldNotBeRead;
    }
}

/// Records unwritten model changes and reads back what is still unsaved.
internal static class UnsavedMutationGate
{
    // The one key `NoteSuccessfulNativeCall` lifts out of a result.
    private const string FeatureNameKey = "featureName";
    
    /// Called for every model-mutating native call that succeeded.
    internal static void NoteSuccessfulNativeCall(
        LoopExecutionContext ctx, string toolName, JsonElement root, string document)
    {
        // A save is checked before the mutation filter, so its result clears entries and never
        // adds one, whatever the registry says about it.
        if (string.Equals(toolName, "save_or_export", StringComparison.OrdinalIgnoreCase))
        {
            /* An export writes another file rather than the open model, so it clears
               nothing; only a save of the document clears the ledger. */
            if (!WroteAnExportRatherThanTheDocument(root))
                ForgetWhatTheSaveWrote(ctx, document, SavedPathIn(root));
            // An export returns here too, so it is never recorded as a model change itself.
            return;
        }

        if (!AgentToolRegistry.IsModelMutating(toolName))
            return;

        // A result with no usable feature name is still recorded, with a null Feature, so the
        // finding can report it by tool name instead.
        ctx.Ledger.ChangesNotWrittenToDisk.Add(new UnwrittenChange(document, FeatureNamed(root), toolName));
    }

    /// A save clears the changes blamed on no document, and those recorded against
    /// the document it was asked to save or the path it reports having written.
    private static void ForgetWhatTheSaveWrote(
        LoopExecutionContext ctx, string savedDocument, string savedPath)
    {
        // Entries with no document cannot be matched to any save, so any document save clears them
        // all rather than letting them linger.
        ctx.Ledger.ForgetUnattributedUnwrittenChanges();
        // Both the requested document and the reported path are tried, because an entry may be
        // keyed by either one. OfType drops whichever is null, for example when the result carries
        // no savedPath.
        foreach (var saved in new[] { savedDocument, savedPath }.OfType<string>())
            ctx.Ledger.ForgetUnwrittenChangesIn(saved);
    }

    private static string SavedPathIn(JsonElement root) =>
        root.TryGetProperty("savedPath", out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;

    /// <summary>
    /// Only a JSON true counts. A missing property, false or a string such as "true" is read as a
    /// save of the document.
    /// </summary>
    private static bool WroteAnExportRatherThanTheDocument(JsonElement root) =>
        root.TryGetProperty("exported", out var e) && e.ValueKind == JsonValueKind.True;

    /// The feature name a result reports, or null when it names none.
    private static string FeatureNamed(JsonElement root) =>
        root.TryGetProperty(FeatureNameKey, out var p) && p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 0 } s
            ? s
            : null;

    /// The common shape: read the open documents, publish what the ledger is keeping.
    internal static UnsavedWork Of(LoopExecutionContext ctx, OpenDocumentSaveState open)
    {
        // The check repeats in Read because Of is also called directly with a state already read.
        // Without it, an unfinished walk would be reported while nothing had changed.
        if (!ctx.Ledger.ModelChanges.Any)
            return default; // nothing has changed, so nothing is missed

        // The ledger list is copied, so later additions or clears do not alter a value already
        // handed out.
        return new UnsavedWork(open.Documents, ctx.Ledger.ChangesNotWrittenToDisk.ToList(),
            !open.WalkCompleted);
    }

    /// Reads the open documents only when the session has changed the model.
    internal static UnsavedWork Read(LoopExecutionContext ctx, Func<OpenDocumentSaveState> open)
    {
        // This returns before calling open, so the walk over the open documents only happens after
        // the session has changed the model.
        if (!ctx.Ledger.ModelChanges.Any)
            return default; // nothing has changed, so the walk that answers this is skipped outright

        return Of(ctx, open());
    }

    /// The changes that never reached the disk, or null once they all have.
    internal static HostFinding ChangesNotWrittenFinding(IReadOnlyList<UnwrittenChange> changes) =>
        changes.Count == 0
            ? null
            : new HostFinding(HostFindingKinds.NotWritten)
              {
                  // Distinct feature names of the changes that reported one.
                  Names = changes
                      .Select(change => change.Feature)
                      .OfType<string>()
                      .Distinct(StringComparer.OrdinalIgnoreCase)
                      .ToList(),
                  // The changes that named no feature are reported by the tool that made them.
                  Activities = HostFinding.ActivitiesOf(
                      changes.Where(change => change.Feature == null).Select(change => change.ToolName)),
              };
}
