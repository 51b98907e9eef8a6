namespace Vellafen.AddIn.Core.Bridge;

using Vellafen.Drawings.Contracts.Standard;
using Newtonsoft.Json.Linq;

/// <summary>
/// The co-authoring turn's answer as the turn carries it from panel to worker: the owner's
/// choice for pages saying a part type the catalog does not cover, stamped into the engine's
/// own payload so everything around the turn carries it unchanged. The shape is a shipped
/// standard's family, or a new one's reference id.
/// </summary>
internal static class DrawingStandardAnswerWire {
  /// <summary>
  /// These keys are the wire contract with the panel; renaming one silently turns every stamped
  /// answer into no answer.
  /// </summary>
  private const string AnswerKey = "standardAnswer";
  private const string FamilyKey = "family";
  private const string ReferenceIdKey = "referenceId";

  /// <summary>
  /// A null answer removes any earlier stamp, so a reused payload never carries a stale answer
  /// forward.
  /// </summary>
  public static void Stamp(JObject payload, DrawingStandardAnswer? answer) {
    if (answer is null) {
      payload.Remove(AnswerKey);
    } else {
      payload[AnswerKey] = new JObject {
          ["partType"] = answer.PartType,
          [FamilyKey] = answer.Family,
          [ReferenceIdKey] = answer.ReferenceId,
      };
    }
  }

  /// The turn's asking: what its payload says, with nothing unanswered.
  public static DrawingStandardAsking AskingOf(JObject? payload) =>
      new(Of(payload), UnansweredPartTypes.None);

  /// The turn's answer, or null when none came — or none came truthfully: a malformed answer
  /// (a family outside the vocabulary, a route that is not a safe id, an answer for no part
  /// type) is no answer, not a route the add could trust.
  public static DrawingStandardAnswer? Of(JObject? payload) {
    // A missing answer object, or a part type that is absent or empty, reads as no answer before
    // family or route are checked.
    if (payload?[AnswerKey] is not JObject json
        || json["partType"]?.ToString() is not { Length: > 0 } partType) {
      return null;
    }
    return Answered(
        partType, json[FamilyKey]?.ToString(), json[ReferenceIdKey]?.ToString());
  }

  /// The shape gate: a known family wins, otherwise a safe reference id, alongside the part
  /// type it answers.
  private static DrawingStandardAnswer? Answered(string partType, string? family, string? referenceId) =>
      StandardFamilies.Known(family)
          ? new DrawingStandardAnswer(partType, Family: family)
          : ArtifactIds.IsSafe(referenceId)
              ? new DrawingStandardAnswer(partType, Family: null, ReferenceId: referenceId)
              : null;
}
