using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Decides, from the documents actually open, whether the install may stop SolidWorks.
/// </summary>
/// <remarks>
/// This is a separate decision from whether the update installed: it answers "may SolidWorks,
/// which is holding the add-in's files open, be stopped to overwrite them?" When the user asked
/// for it, the open documents are saved first with Save All, and the update is held while any
/// document is still unsaved afterwards.
/// </remarks>
internal static class UpdateSaveGate
{
	/// <summary>
	/// Long enough for SolidWorks to write normally.
	/// </summary>
	internal static readonly TimeSpan SaveBudget = TimeSpan.FromMinutes(2);

	/// <summary>
	/// Shared empty report for verdicts where no save ran; nothing in this class mutates it, so one
	/// instance serves every call.
	/// </summary>
	private static readonly OpenDocumentSaveReport NothingSaved =
		new(Array.Empty<DocumentSaveOutcome>());

	/// <summary>
	/// Decides whether the update may proceed, saving the open documents first when the user asked
	/// for it. Every SolidWorks call is dispatched to the SolidWorks thread through
	/// <see cref="ISolidWorksThreadDispatcher"/>.
	/// </summary>
	/// <param name="saveFirst">Whether the user asked for the open documents to be saved first.</param>
	/// <param name="read">How the open set is counted.</param>
	/// <param name="save">Save All, reporting every outcome.</param>
	/// <param name="solidWorksThread">Where COM is legal, and where it is given up on.</param>
	/// <param name="saveBudget">How long Save All may run before the update gives up on it.</param>
	internal static UpdateSaveVerdict Decide(
		bool saveFirst,
		Func<OpenDocumentSaveState> read,
		Func<OpenDocumentSaveReport> save,
		ISolidWorksThreadDispatcher solidWorksThread,
		TimeSpan saveBudget)
	{
		// Counted once up front; every verdict reports this figure.
		var before = UnsavedWorkRequest.Inspect(read, solidWorksThread, OpenDocumentSaveState.ReadBudget);

		// The user chose to update without saving, so the count is logged and the update goes ahead.
		if (!saveFirst)
		{
			// Logged as a warning because these documents may lose changes when SolidWorks is
			// stopped; the verdict still proceeds.
			Logger.Warn($"[Update] the user chose to update without saving {before.Count} unsaved document(s).");
			return Proceeding(before, NothingSaved);
		}

		// A definite reading with nothing unsaved: there is nothing to save.
		if (before.Certain && before.Count == 0)
		{
			// Only a certain zero skips the save: an uncertain count of zero still goes through
			// Save All, since the reading may have missed documents.
			return Proceeding(before, NothingSaved);
		}

		// Null here means the save timed out or threw, not that it ran and found nothing.
		var saved = TrySave(save, solidWorksThread, saveBudget);
		if (saved is null)
		{
			// It never says what wouldn't save, so everything open may still be sitting unsaved.
			return Held(before, NothingSaved, Unconfirmed(before.Documents), false);
		}

		// Count once more: a document the save did not write, or one opened meanwhile, is still unsaved.
		var after = UnsavedWorkRequest.Inspect(read, solidWorksThread, OpenDocumentSaveState.ReadBudget);
		// Proceeding needs both a certain reading and a zero count; an uncertain zero still holds
		// the update.
		if (after.Certain && after.Count == 0)
		{
			return Proceeding(before, saved);
		}

		// What is left dirty, once the save has had its go at it: the documents it could not
		// write, plus any the second count named that the save never reported on.
		var unsaved = saved.Failures;
		// Names compare case-insensitively, so the same document reported by the save and by the
		// second count with different casing is listed once.
		var named = new HashSet<string>(
			unsaved.Select(unsavedDocument => unsavedDocument.Name),
			StringComparer.OrdinalIgnoreCase);
		// A document the second count names but the save never reported on is listed as SaveFailed
		// rather than Unconfirmed.
		var beyond = after.Documents
			.Where(name => !named.Contains(name))
			.Select(name => new NotSavedDocument(name, DocumentSaveFailure.SaveFailed));

		// Certainty comes from the second count alone; the verdict is held whenever that count is
		// nonzero or uncertain.
		return Held(before, saved, unsaved.Concat(beyond).ToList(), after.Certain);
	}

	/// <summary>Run Save All, budgeted; a budget spent is the same as a save that never ran.</summary>
	private static OpenDocumentSaveReport? TrySave(
		Func<OpenDocumentSaveReport> save,
		ISolidWorksThreadDispatcher solidWorksThread,
		TimeSpan budget)
	{
		try
		{
			// The save runs on the SolidWorks thread; a timeout abandons the wait but cannot be
			// assumed to stop the save itself.
			var attempt = solidWorksThread.TryInvoke(save, budget);

			if (attempt.TimedOut)
			{
				Logger.Warn(
					$"[Update] SolidWorks did not finish saving within {budget.TotalSeconds:F0}s, " +
					"so it is left open.");
				// A timed-out save is treated like a failed one: the caller reports every document
				// as unconfirmed.
				return null;
			}

			return attempt.Value;
		}
		catch (Exception error)
		{
			// Any exception, including one from the dispatcher, becomes a null result so the
			// update is held rather than crashing the install path.
			Logger.Error("[Update] saving the open documents before the update failed", error);
			return null;
		}
	}

	/// <summary>Every named document, reported as unconfirmed.</summary>
	private static IReadOnlyList<NotSavedDocument> Unconfirmed(IReadOnlyList<string> documents) =>
		documents
			.Select(name => new NotSavedDocument(name, DocumentSaveFailure.Unconfirmed))
			.ToList();

	/// <summary>
	/// Proceeding always reports Certain true and an empty NotSaved list, whatever the second count
	/// said.
	/// </summary>
	private static UpdateSaveVerdict Proceeding(
		UnsavedWorkReport before,
		OpenDocumentSaveReport saved) =>
		new(
			Proceed: true,
			UnsavedCount: before.Count,
			Saved: saved,
			NotSaved: Array.Empty<NotSavedDocument>(),
			Certain: true);

	/// <summary>
	/// UnsavedDocumentCount is always the first count, even when the list of unsaved documents
	/// comes from the second.
	/// </summary>
	private static UpdateSaveVerdict Held(
		UnsavedWorkReport before,
		OpenDocumentSaveReport saved,
		IReadOnlyList<NotSavedDocument> notSaved,
		bool certain) =>
		new(
			Proceed: false,
			UnsavedCount: before.Count,
			Saved: saved,
			NotSaved: notSaved,
			Certain: certain);
}
