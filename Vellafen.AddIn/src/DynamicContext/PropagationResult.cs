using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Outcome of a property write propagated to referencing documents: the
/// documents written, failed and skipped, the search coverage, and the
/// documents changed and saved.
/// </summary>
internal sealed record PropagationResult(
    bool Success,
    string Scope,
    string? Configuration,
    bool Saved,
    int PropertiesWritten,
    int DocumentsWritten,
    IReadOnlyList<PropagatedDocument>? Documents,
    IReadOnlyList<PropagatedDocument>? DocumentsFailed,
    IReadOnlyList<SkippedRow>? Skipped,
    PropagationCoverage? Coverage,
    string? Message,
    [property: JsonPropertyName("changedDocuments")] IReadOnlyList<string>? ChangedDocuments,
    [property: JsonPropertyName("savedDocuments")] IReadOnlyList<string>? SavedDocuments)
{
    /// <summary>
    /// Serializes with the shared wire options so naming and null handling match the other replies;
    /// the two explicit names above override that policy.
    /// </summary>
    internal string ToJson() => JsonSerializer.Serialize(this, DocumentGraphWire.Options);
}
