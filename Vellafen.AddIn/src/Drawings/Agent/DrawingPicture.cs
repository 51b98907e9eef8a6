namespace Vellafen.AddIn.Core.Drawings.Agent;

/// One image of the drawing for the agent to look at. <see cref="Png"/> is that image; when there
/// is no image, <see cref="NotInFront"/> says why.
internal sealed record DrawingPicture(byte[]? Png, string? NotInFront)
{
  /// One image on its own, with no note.
  public static DrawingPicture Of(byte[] png) => new(png, null);

  /// No image, only the note saying why.
  public static DrawingPicture Behind(string notInFront) => new(null, notInFront);
}
