using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>A review that gave no verdict, with what to say about it.</summary>
public sealed class DrawingReviewRefused : Exception
{
  /// <summary>
  /// The message is the transcript, so a log shows the same words the user was told.
  /// </summary>
  public DrawingReviewRefused(LocalizedText said) : base(said.Transcript) => Said = said;
  /// <summary>What to say, spoken from the same wording the transcript is made of.</summary>
  public LocalizedText Said { get; }
}
