namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Names what the agent's own probes report about the open-document set, so the cost of
/// leaving finished parts open is visible where it is produced.
/// </summary>
/// <remarks>
/// Every write re-solves the whole open-document set, so past a few open parts that
/// re-solve is most of the cost of a write. The reachable answer is the agent's: report
/// the open-document count and say what it costs, so finished parts get closed.
/// </remarks>
internal static class OpenDocumentCrowding
{
    /// <summary>
    /// The open-document count at which every call starts costing several times more.
    /// </summary>
    internal const int WhereEveryCallStartsCostingSixTimesMore = 24;

    /// <summary>
    /// The notice given once the open-document count reaches the boundary, or null below it.
    /// </summary>
    internal static string? NoticeFor(int openDocuments)
    {
        // The boundary is inclusive: at 23 open documents there is no notice, at 24 there is.
        if (openDocuments >= WhereEveryCallStartsCostingSixTimesMore)
        {
            // The text names the close_document and open_document tools, so renaming either tool
            // means changing this message.
            return $"{openDocuments} documents are open. Past " +
                   $"{WhereEveryCallStartsCostingSixTimesMore} SolidWorks " +
                   "re-solves across the whole open set on every write, and the same call costs " +
                   "about six times what it cost below that: measured on one build, " +
                   "create_sketch went from 320 ms to 2,500 ms and add_mate from 250 ms to " +
                   "5,000 ms, on documents that had not grown. Call close_document on the " +
                   "parts you have saved and inserted — the assembly keeps its reference, and " +
                   "open_document brings one back in a single call if you need to edit it again.";
        }

        return null;
    }
}
