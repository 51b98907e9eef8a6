using System;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What closeDoc can truthfully report about a close, read back from the live session instead of
/// assumed from the call it made. <c>ISldWorks.CloseDoc</c> does not report what it did.
/// </summary>
/// <param name="Outcome">How the close resolved once the session had been asked for its document list.</param>
/// <param name="UnverifiedReason">
/// Why closedAs could not be read back; empty unless <paramref name="Outcome"/> is
/// <see cref="DocumentCloseOutcome.Unverified"/>.
/// </param>
internal readonly record struct DocumentCloseReadback(
  DocumentCloseOutcome Outcome,
  string? UnverifiedReason) {

  /// <summary>
  /// The close's outcome, read back from the session's own document list rather than assumed
  /// from the call that asked for the close. A document list that cannot be read leaves the close
  /// unverified. ReleaseComObject is NEVER called on any enumerated document.
  /// </summary>
  /// <param name="app">The running SolidWorks session whose document list is read back.</param>
  /// <param name="closedAs">The document's canonical full path; empty when the close was untitled.</param>
  internal static DocumentCloseReadback After(ISldWorks app, string closedAs) {
    object[]? remaining;
    try {
      // GetDocuments can return a non-array when nothing is open, so a zero document count is read
      // as an empty session; any other non-array result stays null and leaves the close
      // unverified.
      remaining = app.GetDocuments() as object[] ?? (app.GetDocumentCount() == 0 ? Array.Empty<object>() : null);
    } catch (Exception ex) {
      // A throwing document-list read proves nothing either way, so it reports Unverified instead
      // of guessing Closed or StillOpen.
      return new DocumentCloseReadback(DocumentCloseOutcome.Unverified,
        $"ISldWorks.GetDocuments threw ({ex.Message})");
    }
    return Of(remaining, closedAs);
  }

  /// <summary>
  /// The close's outcome from the session's enumerated open-document entries. The comparison uses
  /// <see cref="OpenDocument.NameOf"/>; a failed name read leaves the close unverified rather than
  /// weakening the exact <paramref name="closedAs"/> comparison. ReleaseComObject is NEVER called on
  /// any of them: the caller owns this array.
  /// </summary>
  /// <param name="remaining">The session's open documents after the close; null when the document list itself could not be read.</param>
  /// <param name="closedAs">The document's canonical full path; empty when the close was untitled.</param>
  internal static DocumentCloseReadback Of(
    object?[]? remaining, string closedAs) {
    if (remaining is null) {
      return new DocumentCloseReadback(DocumentCloseOutcome.Unverified,
        "ISldWorks.GetDocuments returned no document list");
    }

    var nameReadFailures = 0;
    // Entries that are not IModelDoc2 are skipped silently; they neither match nor count as
    // name-read failures.
    foreach (var open in remaining.OfType<IModelDoc2>()) {
      string name;
      try {
        name = OpenDocument.NameOf(open);
      } catch (Exception ex) {
        nameReadFailures++;
        Logger.Debug($"[Probe] close_document readback: an open document's name did not read ({ex.Message})");
        continue;
      }
      // The first case-insensitive match decides the result, so a duplicate entry for the same
      // path is never examined.
      if (string.Equals(name, closedAs, StringComparison.OrdinalIgnoreCase)) {
        // A document still held resolves to LoadedAsReference when it has no window, otherwise
        // to StillOpen.
        return new DocumentCloseReadback(
          HasNoWindow(open) ? DocumentCloseOutcome.LoadedAsReference : DocumentCloseOutcome.StillOpen,
          "");
      }
    }
    // Failures only matter when no entry matched; one match outranks any number of unreadable
    // names. For example, 3 unreadable names and no match gives "3 of the documents still open…".
    if (nameReadFailures > 0) {
      // An open document whose every identity read failed cannot be ruled out as the one just
      // closed, so an absent match here would overclaim "Closed".
      return new DocumentCloseReadback(DocumentCloseOutcome.Unverified,
        $"{nameReadFailures} of the documents still open would not report a path or a title, so none of them can be "
        + "ruled out as the one just closed");
    }
    // Reaching here means every enumerated document gave a name and none equalled closedAs,
    // including an empty session.
    return new DocumentCloseReadback(DocumentCloseOutcome.Closed, "");
  }

  /// <summary>
  /// A document the session still holds but has no window for, read from <c>Visible</c>.
  /// An unreadable <c>Visible</c> presumes nothing. The caller must hold the COM wrapper.
  /// </summary>
  /// <param name="open">The open document whose window state is read; the caller owns the wrapper.</param>
  private static bool HasNoWindow(IModelDoc2 open) {
    try {
      return !open.Visible;
    } catch (Exception ex) {
      Logger.Debug($"[Probe] close_document readback: Visible failed ({ex.Message})");
      // An unreadable Visible is treated as having a window, so the match is reported as
      // StillOpen rather than LoadedAsReference.
      return false;
    }
  }

  /// <summary>
  /// The close_document reply JSON for a completed close, phrased from this readback.
  /// </summary>
  /// <param name="label">The caller's label for the close.</param>
  /// <param name="notices">
  /// Caveats appended to the message, one sentence each. Null or empty leaves the message untouched.
  /// </param>
  /// <param name="saved">
  /// The documents an explicit close request saved, for the JSON's savedDocuments array. Null or empty omits the
  /// array.
  /// </param>
  internal string ReplyJson(string label, System.Collections.Generic.IReadOnlyList<string>? notices = null,
      System.Collections.Generic.IReadOnlyList<string>? saved = null) {
    // An empty saved list becomes null so the serializer writes savedDocuments as null rather than
    // as an empty array.
    var reply = Reply(label) with {
      SavedDocuments = saved is { Count: > 0 } ? saved : null,
    };
    if (notices is { Count: > 0 }) {
      // Each notice gets a trailing period and is space-joined after the base message, so "Saved
      // A" becomes "… closed. Saved A.". A notice that already ends in a period gets a second one.
      reply = reply with {
        Message = string.Join(" ", [reply.Message, .. notices.Select(notice => notice + ".")])
      };
    }
    // Serialized with default options, not DocumentGraphWire.Options, so property names keep the
    // casing CloseDocumentReply declares.
    return System.Text.Json.JsonSerializer.Serialize(reply);
  }

  /// <summary>
  /// The typed close_document reply, before it is serialized. Only a verified close is done;
  /// a document still open or a close that could not be verified is not.
  /// </summary>
  /// <param name="label">The caller's label for the close.</param>
  private CloseDocumentReply Reply(string label)
    => Outcome switch {
      DocumentCloseOutcome.Closed => new CloseDocumentReply(true, $"Document '{label}' closed.", null),
      DocumentCloseOutcome.LoadedAsReference => new CloseDocumentReply(true,
        $"Closed the '{label}' window. SolidWorks keeps '{label}' loaded without a window "
        + "because an open assembly uses it as a component — that is how SolidWorks holds a "
        + "referenced part, not an open document to close again. The assembly reads the file on disk.", null),
      DocumentCloseOutcome.StillOpen => new CloseDocumentReply(false,
        $"Document '{label}' is still open after CloseDoc — it may have a modal prompt or an in-context reference holding it.", null),
      _ => new CloseDocumentReply(false,
        $"CloseDoc was called on '{label}' but the close could not be VERIFIED: {UnverifiedReason}. "
        + "Whether the document is still open is UNKNOWN — it may be held by a modal prompt or an in-context reference. "
        + "Do not assume a clean slate: activate_document lists every open document in its reply — "
        + "use it to see what is actually still open before opening or editing anything.",
        true),
    };
}
