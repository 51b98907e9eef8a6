namespace Vellafen.AddIn.Core.Drawings.Agent;

/// What to tell the agent about a change that might still be on the drawing but was never
/// finished being checked or taken back.
///
/// Each returns the one text that says what is true and what to do — it names the file, says
/// whether the files on disk were saved, and gives the user the copy if one was kept. Every
/// return arrives as result text, never as an exception.
internal static class UnfinishedChange
{
  /// How long a kept copy of the drawing as it stood before the change is promised to stay there.
  private static string Lasting => $"for {7} days";

  private const string DoNotSave = "do not save it";

  private const string NothingMoreThisTurn =
    "Nothing more is changed this turn.";

  /// A group whose unchange did not finish. `saved` is whether the files on disk are saved:
  /// true, false, or null while that is not known. `kept` is the copy of the drawing as it stood
  /// before the change, or null when there is none.
  public static string OfGroup(string drawingPath, bool? saved, string? kept)
  {
    // Reads as one sentence, e.g. "'a.slddrw' holds a change this turn did not finish checking,
    // and it is not saved." followed by the way back.
    return $"{Holds(drawingPath)}, {SaveState(saved)}. {WayBack(saved is false, kept)}";
  }

  /// A group whose own undo did not finish — says which operation the undo belonged to.
  public static string OfUndo(string drawingPath, string group, string? kept)
  {
    var name = System.IO.Path.GetFileName(drawingPath);
    var ends = kept is null
      ? "."
      : $"; the drawing as it was before {group} is kept at {kept} {Lasting}.";
    // With no kept copy the sentence ends right after the group name; otherwise the copy path and
    // how long it lasts are appended.
    return $"The undo of {group} on '{name}' did not finish, so it may still hold {group}{ends}";
  }

  /// A copy of the drawing that was being saved beside it for editing did not finish. The
  /// drawing itself is unchanged on disk.
  public static string OfCopy(string drawingPath)
  {
    var name = System.IO.Path.GetFileName(drawingPath);
    return $"'{name}' is unchanged on disk, but the copy of it VELLAFEN was saving beside it to edit " +
      $"did not finish and may be partly written. {NothingMoreThisTurn}";
  }

  /// <summary>
  /// The closing sentence is repeated literally rather than taken from NothingMoreThisTurn, so both
  /// places must be edited together to keep the wording the same.
  /// </summary>
  public static string OnACopyNotReady(string said) => said + " Nothing more is changed this turn.";

  /// A write that stopped on its way out: `unfinished` is what may still hold a change, and the
  /// failure it stopped on is named.
  public static string StoppedOn(string unfinished, System.Exception failure)
  {
    // Only the exception's type name and message go into the text; no stack trace reaches the
    // agent.
    return $"{unfinished} {NothingMoreThisTurn} It stopped on {failure.GetType().Name}: {failure.Message}";
  }

  /// Refused after the change began to settle — the drawing on disk can still hold the change.
  public static string RefusedAfter(string drawingPath)
  {
    return Holds(drawingPath) + ". Nothing more is changed this turn.";
  }

  private static string Holds(string drawingPath)
  {
    var name = System.IO.Path.GetFileName(drawingPath);
    return $"'{name}' holds a change this turn did not finish checking";
  }

  /// <summary>
  /// Null means the save state is unknown, so the text hedges with "may" instead of claiming either
  /// way.
  /// </summary>
  private static string SaveState(bool? saved) =>
    saved is null ? "and it may be saved" :
    saved.Value ? "and it is saved" :
    "and it is not saved";

  /// <summary>
  /// Telling the user not to save is only given when the files are known to be unsaved; a null save
  /// state counts as not unsaved and gets no such advice.
  /// </summary>
  private static string WayBack(bool unsaved, string? kept) =>
    kept is not null
      ? unsaved ? $"{KeptAt(kept)}; to have the drawing back as it was, {DoNotSave} and open that copy."
      : $"{KeptAt(kept)}; to have the drawing back as it was, open that copy."
      : unsaved ? $"No copy from before the change could be kept; to keep the file as it was last saved, {DoNotSave}."
      : "No copy from before the change could be kept.";

  private static string KeptAt(string copy) => $"The copy taken before the change is kept at {copy} {Lasting}";
}
