namespace Vellafen.AddIn.Core.DynamicContext;


/// <summary>
/// Where each call of a run stood, as observed — one visit per document the run navigated to, each
/// named by the first call that reports working in it.
/// </summary>
/// <remarks>
/// A navigation that did not succeed opens no visit and renames nothing.
/// </remarks>
internal sealed class BatchDocumentVisits {
    /// <summary>
    /// The index of the current visit.
    /// </summary>
    internal int Current => _documents.Count - 1;

    /// <summary>
    /// The visit list is never empty, because it starts with one unnamed slot, so Current is always
    /// at least 0.
    /// </summary>
    internal void Note(string toolName, string resultJson) {
        var document = BuildDocuments.DocumentWorkedIn(toolName, resultJson);
        if (BedrockToolAgentRunner.NavigatesDocuments(toolName)) {
            // A successful navigation opens a new visit on what it found; a failed one opens nothing.
            if (ToolResultJson.TryReadSuccess(resultJson, out var succeeded, out _) && succeeded)
                _documents.Add(document);
            return;
        }
        // The first call that names its document names the current visit.
        if (document != null && _documents[Current] == null)
            _documents[Current] = document;
    }

    /// <summary>
    /// Whether a call recorded at <paramref name="visit"/> ran on the document the run is working in
    /// now.
    /// </summary>
    /// <remarks>
    /// When either visit is unnamed, the call belongs to the current document exactly when its visit
    /// <i>is</i> the current one.
    /// </remarks>
    internal bool IsTheCurrentDocument(int visit) {
        var earlier = _documents[visit];
        var current = _documents[Current];
        // Two named visits are compared by document, so returning to an earlier document counts as
        // current again.
        return earlier is not null && current is not null
            ? earlier.NamesTheSameDocumentAs(current)
            : visit == Current;
    }

    // One slot per visit, born unnamed.
    private readonly List<BuildDocument> _documents = [null];
}
