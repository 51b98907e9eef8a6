namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One document's entry in the document_graph listing.
/// </summary>
internal sealed record DocumentRow(string Document, string Title, string DocumentType, bool Open, bool ReadOnly,
                                   bool Missing);

/// <summary>
/// A saved assembly reference the reader could not enter, with the reason.
/// </summary>
internal sealed record UnreadableRow(string Document, string Because);

/// <summary>
/// A session document that would not produce an identity, with the reason it was skipped.
/// </summary>
internal sealed record SkippedRow(string Document, string Reason);
