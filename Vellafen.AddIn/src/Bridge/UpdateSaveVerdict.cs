using System.Collections.Generic;
using Vellafen.AddIn.Core.SolidWorksAutomation;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What an update's save step established. <c>Proceed</c> is the whole decision: a full save lets
/// SolidWorks close (a complete save, not a partial flush, so there is nothing unsaved inside it),
/// while anything less holds it open. The other fields say which documents were named and where
/// the recovery copies went, for the prompt and the post-update notice.
/// </summary>
internal sealed record UpdateSaveVerdict(
    bool Proceed,
    int UnsavedCount,
    OpenDocumentSaveReport Saved,
    IReadOnlyList<NotSavedDocument> NotSaved,
    bool Certain)
{
    /// <summary>
    /// This comes straight from the save report, so it is whatever folder the save step recorded.
    /// </summary>
    internal string RecoveryFolder => Saved.RecoveryFolder;
}
