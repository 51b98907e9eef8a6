/*
 * Builds the texts the drawing review says. Each one pairs a resource code, an English transcript
 * and a JObject of arguments. Most texts carry only the file name, through Named. The recreation
 * text adds the reference, the count text adds the number attached, and the missing-model text
 * adds the model. Review transcripts come from DrawingReviewTranscript.Said, and when a model is
 * missing they are followed by WithoutItsModel.
 */
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Qa;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What the assistant says about a review, spoken once and rendered and heard from the same wording.</summary>
/// <remarks>Every answer carries its resource code and arguments.</remarks>
internal static class DrawingReviewAnswer
{
  /// <summary>
  /// The arms are checked in order. A null precedent, or a Recreated one whose Reference is null,
  /// falls through to the plain "drawings.reviewed" text. Only a Recreated precedent with a
  /// reference passes that reference as an argument.
  /// </summary>
  public static LocalizedText Reviewed(string fileName, ReferencePrecedent? precedent) => precedent switch
  {
    { Reference: { } reference, Relation: ReferenceRelation.Recreated } => new("drawings.reviewedRecreation", DrawingReviewTranscript.Said(fileName, precedent),
      new JObject { ["fileName"] = fileName, ["reference"] = reference }),
    { Relation: ReferenceRelation.Reconfigured } => Named("drawings.reviewedEditedReference", DrawingReviewTranscript.Said(fileName, precedent), fileName),
    { Relation: ReferenceRelation.ExactCopy } => Named("drawings.reviewedReference", DrawingReviewTranscript.Said(fileName, precedent), fileName),
    _ => Named("drawings.reviewed", DrawingReviewTranscript.Said(fileName, precedent), fileName),
  };

  /// <summary>The review, followed by the line about the model when the drawing's model could not be found.</summary>
  /// <param name="missingModel">The model the sheet draws that was not found, or nothing when it was.</param>
  public static LocalizedText Reviewed(string fileName, ReferencePrecedent? precedent, string? missingModel) =>
    missingModel is not null
      ? Reviewed(fileName, precedent).FollowedBy([WithoutItsModel(fileName, missingModel)])
      : Reviewed(fileName, precedent);

  /// <summary>
  /// The same count fills both the transcript and the "count" argument, so with 3 attached both say
  /// 3.
  /// </summary>
  public static LocalizedText OneAtATime(int attached) => new(
    "drawings.reviewOneAtATime",
    $"{attached} drawings are attached. Attach the one drawing you want reviewed and ask again.",
    new JObject { ["count"] = attached });

  /// <summary>
  /// Both the file name and the model go into the arguments, so the localized text can name each
  /// one just as the transcript does.
  /// </summary>
  public static LocalizedText WithoutItsModel(string fileName, string model) => new(
    "drawings.reviewedWithoutModel",
    $"{fileName} draws {model}, which was not attached and is not where the drawing looks for it, so only the " +
    $"sheet was checked: nothing on it was compared with the part. Attach {model} with the drawing to review it " +
    "against the part.",
    new JObject { ["fileName"] = fileName, ["model"] = model });

  public static LocalizedText DrawingChanged(string fileName) => Named("drawings.reviewDrawingChanged",
    $"{fileName} changed while I was reading it, so I gave no verdict on it. Ask again to review it as it is now.", fileName);

  public static LocalizedText NamesakeOpen(string fileName) => Named("drawings.reviewNamesakeOpen",
    $"Another {fileName} is open in SolidWorks and it is not the same as the attached copy, so SolidWorks cannot open the attachment next to it. " +
    "Close the open one and ask again, or ask me to review the open one.", fileName);

  public static LocalizedText NotOpened(string fileName) => Named("drawings.reviewNotOpened",
    $"SolidWorks could not open {fileName}, so it was not reviewed.", fileName);

  /// <summary>
  /// Used by every text whose only argument is the file name. The transcript is passed through
  /// unchanged.
  /// </summary>
  private static LocalizedText Named(string code, string transcript, string fileName) =>
    new(code, transcript, new JObject { ["fileName"] = fileName });
}
