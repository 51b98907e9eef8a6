namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Host→JS ask whether a written drawing may overwrite an existing .slddrw.
/// Single save when IsBatch=false: RequestId keys the panel's decision,
/// DrawingFileName is the existing drawing, ModelStem the saved model.
/// Bulk-save summary when IsBatch=true: Message carries the reason and
/// ExistingCount/TotalCount how many of the drawings already exist.
/// </summary>
internal sealed record DrawingConfirmOverwritePayload(string RequestId, string DrawingFileName, string ModelStem, bool IsBatch, string Message, int? ExistingCount = null, int? TotalCount = null);
