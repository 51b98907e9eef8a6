using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Core.Drawings;
namespace Vellafen.AddIn.Core.SolidWorksAutomation;
/// <summary>One open document's saving outcome, named rather than positional.</summary>
/// <param name="Name">Stored as a string, never the COM object, so no COM reference outlives the call</param>
/// <param name="SavedTo">Where the copy went; null when nothing was saved</param>
/// <param name="Failure">Null means the document saved where it was asked to</param>
public readonly record struct DocumentSaveOutcome(
    string Name,
    string? SavedTo,
    DocumentSaveFailure? Failure)
{
    /// <summary>True when the document saved where it was asked to.</summary>
    public bool Saved => Failure == null;
}
/// <summary>One document that did not save, named rather than positional.</summary>
public readonly record struct NotSavedDocument(
    string Name,
    DocumentSaveFailure Reason);
/// <summary>
/// Report rows are strings and counts — no COM wrapper from the open-document
/// enumeration survives the call.
/// </summary>
public sealed record OpenDocumentSaveReport(IReadOnlyList<DocumentSaveOutcome> Documents)
{
    /// <summary>Count of documents that saved where they were asked to; 0 over an empty list.</summary>
    public int SavedCount => Documents.Count(d => d.Saved);

    /// <summary>Count of documents that did not save where they were asked to; 0 over an empty list.</summary>
    public int FailedCount => Documents.Count(d => !d.Saved);

    /// <summary>Empty over an empty list; never includes a document that saved cleanly.</summary>
    public IReadOnlyList<NotSavedDocument> Failures
        => Documents
            .Where(d => d.Failure.HasValue)
            .Select(d => new NotSavedDocument(d.Name, d.Failure.GetValueOrDefault()))
            .ToList();

    /// <summary>
    /// Reads off the outcomes rather than being stored alongside them, so a result can never
    /// advertise a folder that holds nothing it saved.
    /// </summary>
    public string? RecoveryFolder
        => Documents.FirstOrDefault(d => d.SavedTo != null && d.Saved).SavedTo is { } saved
            ? Path.GetDirectoryName(saved)
            : null;
}
