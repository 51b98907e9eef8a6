using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// What one drawing tool hands back to the model: prose about the drawing, an error marker, and
/// an optional image that rides back with the tool result. The image is null except on the
/// result of `drawing.look`, so a refusal is a `DrawingsToolAnswer` with no image.
internal sealed record DrawingsToolAnswer(string Text, bool IsError)
{
  /// The image of the drawing the agent is to look at, when there is one.
  public ModelFile? Image { get; init; }

  /// Prose only — what every answer but `drawing.look`'s carries, and all a refusal is worth.
  public static DrawingsToolAnswer Of(string text) => new(text, false);

  /// The look's own answer carrying its image.
  public static DrawingsToolAnswer Pictured(string text, ModelFile image) =>
    new(text, false) { Image = image };

  /// A stable code followed by an optional human reason (`code: reason`, or just `code`).
  public static DrawingsToolAnswer Refused(string code, string? reason) =>
    new(reason is null ? code : $"{code}: {reason}", true);
}
