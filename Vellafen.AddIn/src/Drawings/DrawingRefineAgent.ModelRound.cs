using System.Security.Cryptography;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

public sealed partial class DrawingRefineAgent
{
	/// <summary>
	/// One model round: asks the model for its turn within the round's timeout while a
	/// heartbeat reports progress, and turns a timeout or a transport failure into a
	/// diagnostic instead of an exception.
	/// </summary>
	private async Task<(ModelTurnResponse? Turn, string? Error)> RequestModelTurnAsync(
		int roundNumber, Action<LocalizedText> onStep, List<ModelMessage> messages,
		string mode, RefineTools tools, RefineOutcome outcome, CancellationToken ct)
	{
		// The round's own source carries the timeout, so a timeout can be told apart from the
		// caller cancelling ct.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
		linked.CancelAfter(_roundTimeout);
		// The heartbeat gets its own source, not the timed one, so ending it in finally never
		// cancels the request and the request timing out never stops the heartbeat early.
		using var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(ct);
		var heartbeat = HeartbeatLoopAsync(roundNumber, onStep, _roundHeartbeat, linkedToken.Token);
		try
		{
			using var hop = UsageRequestContext.EnterModelHop(HopOfRound(roundNumber));
			var reply = await _bedrock.CompleteTurnAsync(
				BuildRequest(messages, mode, tools), linked.Token).ConfigureAwait(false);
			return (reply, null);
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			outcome.Halt = new RefineHalt(RefineHaltKind.TimedOut, 0);
			outcome.Diagnostics.Add(
				$"refine round {roundNumber} timed out after {_roundTimeout.TotalSeconds:0}s " +
				"— the model did not respond in time");
			Logger.Warn($"[DrawingRefine] round {roundNumber} timed out after {_roundTimeout.TotalSeconds:0}s");
			return (null, $"refine round {roundNumber} timed out after {_roundTimeout.TotalSeconds:0}s");
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex)
		{
			outcome.Diagnostics.Add(
				$"refine round {roundNumber} transport failed: {ex.GetType().Name}: {ex.Message}");
			Logger.Warn($"[DrawingRefine] round {roundNumber} transport failed: {ex.GetType().Name}: {ex.Message}");
			// The returned error names only the exception type; the full message goes to
			// diagnostics and the log.
			return (null, $"refine round {roundNumber} transport failed: {ex.GetType().Name}");
		}
		finally
		{
			// The heartbeat is awaited on every exit path so it never outlives the round.
			linkedToken.Cancel(); // let the heartbeat end promptly
			try { await heartbeat.ConfigureAwait(false); }
			catch { /* status notifications are best effort */ }
		}
	}
}
