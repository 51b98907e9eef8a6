namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>
/// One labelled picture sent for a review — the sheet, or the chosen precedent.
/// </summary>
internal sealed record ReviewImage(string Label, byte[] Png);
