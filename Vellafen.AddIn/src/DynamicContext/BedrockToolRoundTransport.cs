using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
	/// <summary>
	/// Per-attempt transport for the async tool orchestrator. Each Execute call
	/// issues exactly one Converse round and includes timeout +
	/// retry-on-transient-failure. The orchestrator owns the multi-step loop
	/// and handles tool replay separately.
	/// </summary>
	public sealed class BedrockToolRoundTransport : IToolRoundTransport
	{
		/// <summary>
		/// The quiet a round must have before it is announced. Injectable so a test does not
		/// have to spend real time on one quiet round.
		/// </summary>
		private readonly TimeSpan _quietBeat;
		
		// The clock the timeouts count by. It is only injectable through the internal constructor:
		// the production path uses the system clock.
		private readonly TimeProvider _clock;

		/// <summary>The names the divergence warning gives the first two wire items.</summary>
		internal const string ToolArrayItemName = "the tool array";
		internal const string SystemBlockItemName = "the system block";

		/// <summary>What a system part that ends at a cache boundary is rendered as in the system digest.</summary>
		private const string CacheBoundaryMarker = "\u001E";

		/// <summary>The shortest idle window the stream is given between events.</summary>
		private const int StreamIdleFloorSeconds = 120;

		/// <summary>The prefill window before any allowance for reasoning, images or prompt size is added.</summary>
		private const int PrefillTimeoutBaseSeconds = 30;
		private const int PrefillSecondsPerImageBlock = 60;
		private const int PrefillSecondsPer100KChars = 30;
		/// <summary>The size the 30-second allowance above is interpreted at.</summary>
		private const int PrefillCharsPerAllowance = 100000;

		// The two request shapes differ only in which wire they name in the log, not in what they do.
		private const string StreamWire = "turn-stream";
		private const string TurnWire = "turn";
		private const string RetryLoopFellThrough = "Internal retry loop exited unexpectedly.";

		/// <summary>How many times a round is resent after its first attempt.</summary>
		private const int MaxRoundRetries = 2;

		/// <summary>
		/// The specs that should cross the wire for this round: the given ones when there are none to defer, or
		/// when the provider searches deferred tools itself, and otherwise the always-loaded specs plus the
		/// deferred ones that reach the document or have been unlocked.
		/// </summary>
		internal static List<ModelToolSpec> ToolsWorthUploading(List<ModelToolSpec> specs, List<ModelMessage> messages, IReadOnlyCollection<string> unlockedToolNames = null, string modelId = null, string docType = null)
		{
			if (specs == null || specs.Count <= 0)
			{
				return specs?.ToList() ?? new List<ModelToolSpec>();
			}

			if (!specs.Any(ModelFacingToolWire.IsDeferred))
			{
				return specs.ToList();
			}

			if (DeferredToolPolicy.SearchedByTheProvider(modelId))
			{
				return specs.ToList();
			}

			return ModelFacingToolWire.LoadedForWire(specs, messages, ToolArrayAfterItHasHadToGrow(specs, messages, unlockedToolNames, docType));
		}

		/// <summary>
		/// The deferred tool names that belong in the array this round: those that reach the current document
		/// and those already unlocked, either by the caller or by the model's own asks in the transcript.
		/// </summary>
		internal static IReadOnlyCollection<string> ToolArrayAfterItHasHadToGrow(List<ModelToolSpec> specs, List<ModelMessage> messages, IReadOnlyCollection<string> unlockedToolNames, string docType)
		{
			var theModelHasAskedFor = ModelFacingToolWire.UnlockedToolNames(messages);
			
			// With no unlocks from either source, the caller's value goes back as is, and that
			// value may be null or empty. Only the deferred tools that reach the document can be
			// added from here on.
			if ((unlockedToolNames == null || unlockedToolNames.Count <= 0) && theModelHasAskedFor.Count == 0)
			{
				return unlockedToolNames;
			}

			// What is already going to cross the wire this round — by the model's own ask or by an earlier
			// step's array.
			var alreadyOnTheWire = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (unlockedToolNames != null)
			{
				alreadyOnTheWire.UnionWith(unlockedToolNames);
			}
			alreadyOnTheWire.UnionWith(theModelHasAskedFor);

			// Only deferred specs with a name are kept. Unlocked names match case-insensitively,
			// but the names returned keep the spelling the spec uses.
			return specs
			   .Where(ModelFacingToolWire.IsDeferred)
			   .Select(spec => spec.Name)
			   .Where(name => !string.IsNullOrEmpty(name)
						   && (DeferredToolPolicy.ReachesDocument(name, docType) || alreadyOnTheWire.Contains(name)))
			   .ToList();
		}

		/// <summary>The transport the real pipeline uses, with the live pacing and the system clock.</summary>
		public BedrockToolRoundTransport()
			: this(ModelQuietWatch.Interval, TimeProvider.System)
		{
		}

		private readonly Dictionary<string, List<string>> _lastToolOrder = new Dictionary<string, List<string>>(StringComparer.Ordinal);

		/// <summary>
		/// The transport with its pacing injectable, so a test can drive it without sitting through the
		/// production waits.
		/// </summary>
		/// <param name="quietBeat">The quiet the round must have before an announcement.</param>
		/// <param name="clock">
		/// The clock the timeouts count by. The process takes the real one; a test substitutes its own
		/// because it would otherwise have to sit through the production windows for real.
		/// </param>
		internal BedrockToolRoundTransport(TimeSpan quietBeat, TimeProvider clock)
		{
			_quietBeat = quietBeat;
			// A null clock is refused here, because every per-attempt timer is built on it.
			_clock = clock ?? throw new ArgumentNullException(nameof(clock));
		}

		/// <summary>What the divergence warning calls the item at <paramref name="index"/>: the tool array, the system block, or a message by its position.</summary>
		internal static string WireItemName(int index)
		{
			return index switch
			{
				0 => ToolArrayItemName,
				1 => SystemBlockItemName,
				_ => $"message {index - 2}",
			};
		}

		/// <summary>The system prompt as plain text, except that a part ending a cache window becomes the boundary marker.</summary>
		internal static string WireSystemText(List<ModelPart> system)
		{
			var builder = new StringBuilder();
			foreach (var part in system)
			{
				// When a part has a cache boundary, only the marker is emitted and its text is
				// left out. Moving a boundary therefore changes the system digest even when the
				// text does not change.
				builder.Append(part.CacheBoundary.HasValue ? CacheBoundaryMarker : part.Text ?? "");
			}
			return builder.ToString();
		}

		/// <summary>The digest of every item on the wire this round, in the order the wire renders them: the tool array, the system block, then each message.</summary>
		internal static string[] WireItemDigests(List<ModelPart> system, List<ModelMessage> messages, ModelTools toolConfig)
		{
			// Slots 0 and 1 hold the tool array and the system block, and messages start at slot
			// 2. WireItemName must follow the same layout, so that index 2 is "message 0".
			var digests = new string[messages.Count + 2];
			digests[0] = ToolArrayDigest(toolConfig);
			digests[1] = SystemDigest(system);
			for (var i = 0; i < messages.Count; i++)
			{
				digests[i + 2] = WirePrefixWatch.Digest(WireMessageText(messages[i]));
			}
			return digests;
		}

		private static string ToolArrayDigest(ModelTools toolConfig)
		{
			return WirePrefixWatch.Digest(PrefixBillingDiagnostics.ToolSpecSignature(toolConfig.Specs));
		}

		private static string SystemDigest(List<ModelPart> system)
		{
			return WirePrefixWatch.Digest(WireSystemText(system));
		}

		/// <summary>The tool configuration this round sends, built from the specs worth uploading.</summary>
		private static ModelTools WireToolConfigOf(ToolRoundRequest request)
		{
			return request.CachingStrategy.BuildToolConfig(ToolsWorthUploading(request.ToolSpecs, request.Messages, request.UnlockedToolNames, request.VellafenModelId, request.DocType), ModelFacingToolWire.AlwaysLoadedCount(request.ToolSpecs));
		}

		/// <summary>What the provider keys the warm prefix by, read from the request the transport is actually about to send. The reasoning effort is read for <b>this</b> model.</summary>
		internal static WarmPrefix PrefixOf(ToolRoundRequest request)
		{
			var usage = UsageRequestContext.Current;
			return new WarmPrefix(
				request.VellafenModelId,
				usage?.ReasoningEffortFor(request.VellafenModelId),
				// A strategy that marks its own cache boundary is keyed by the prefix digests alone, not by the chat.
				request.CachingStrategy.MarksItsOwnCacheBoundary ? null : usage?.ChatId,
				ToolArrayDigest(WireToolConfigOf(request)),
				SystemDigest(request.CachingStrategy.SystemView(request.System)));
		}

		/// <summary>A short digest of the file's bytes, so a message whose file changed does not digest equal.</summary>
		private static string PayloadDigest(ModelFile file)
		{
			// Only the first 8 bytes of the hash are kept, which gives 16 hex characters. That is
			// enough to tell a changed file apart in the digest.
			return Convert.ToHexString(SHA256.HashData(file.Bytes), 0, 8);
		}

		/// <summary>The bytes this message became on the wire, as one inspectable string: what was said, what was called and with what input, and exactly what came back.</summary>
		internal static string WireMessageText(ModelMessage message)
		{
			var text = new StringBuilder(message.Role.ToString());
			foreach (var part in message.Parts ?? new List<ModelPart>())
			{
				if (!string.IsNullOrEmpty(part.Text))
				{
					text.Append("|t:").Append(part.Text);
				}
				if (part.ToolCall is { } call)
				{
					// The input is normalized before it is rendered, so two calls whose JSON
					// differs only in layout digest as equal.
					text.Append("|u:").Append(call.ToolCallId).Append(':').Append(call.Name).Append(':').Append(ModelJson.Normalized(call.Input)?.ToJsonString());
				}
				if (part.File is { } file)
				{
					text.Append("|f:").Append(PayloadDigest(file));
				}
				if (part.ToolResult is { } result)
				{
					// The status is part of what the model gets back, so two results that differ only in it must not digest equal.
					text.Append("|r:").Append(result.ToolCallId).Append(':').Append(result.Status?.ToString());
					text.Append(OpenAiModelMessageConverter.ToolResultToJsonString(result));
					foreach (var sibling in result.Parts ?? new List<ModelPart>())
					{
						if (sibling.File is { } siblingFile)
						{
							text.Append("|f:").Append(PayloadDigest(siblingFile));
						}
					}
				}
				if (part.Reasoning != null)
				{
					// Only the signature of a reasoning part is digested, not its text.
					text.Append("|s:").Append(part.Metadata?.ReasoningSignature ?? "");
				}
				if (part.ToolSearch is { } search)
				{
					text.Append("|q:").Append(string.Join(",", search.Paths)).Append("=>").Append(string.Join(",", search.Loaded));
				}
			}
			return text.ToString();
		}

		private void ReportPrefixDivergence(ToolRoundRequest request, List<ModelPart> system, List<ModelMessage> messages, ModelTools toolConfig)
		{
			// Only a real round has a history to compare against: a speculative attempt compared against
			// this round's history would replace it with a request that may never have been sent.
			if (request.IsSpeculative || request.SentPrefix is not { } history)
			{
				return;
			}

			var model = request.VellafenModelId;
			var currentOrder = toolConfig.Specs.Select(spec => spec.Name ?? "").ToList();
			// If the model has no entry yet, previousOrder stays null, and DescribeToolDelta then
			// reports that there is nothing to compare.
			_lastToolOrder.TryGetValue(model, out var previousOrder);
			_lastToolOrder[model] = currentOrder;

			// The tool order for this model was already recorded above, before this check. That
			// happens even when the prefix held, so the next tool delta compares against the order
			// sent in this round.
			if (history.Observe(model, WireItemDigests(system, messages, toolConfig)) is not { } divergence || divergence.PrefixHeld)
			{
				return;
			}

			// The warning names the item that broke, and only a break at the tool array describes the tool change.
			Logger.Warn(
				$"[WirePrefix] step {request.Step}: the wire prefix broke at {WireItemName(divergence.FirstChangedIndex)} " +
				$"(item {divergence.FirstChangedIndex} of {divergence.PreviousItemCount} sent last round, " +
				$"now {divergence.CurrentItemCount}). The wire renders tools, then system, then messages, so " +
				"everything from the broken item onward is re-billed uncached this round. It re-anchors on the next " +
				"round unless something rewrites the prefix again." +
				(divergence.FirstChangedIndex == 0 ? " " + DescribeToolDelta(previousOrder, currentOrder) : string.Empty));
		}

		/// <summary>What kind of change to the tool array broke the prefix, by the spec <i>set</i> rather than the bytes, so "added", "removed", and "reordered" are told apart.</summary>
		internal static string DescribeToolDelta(List<string> previous, List<string> current)
		{
			if (previous == null)
			{
				return "No previous tool array to compare.";
			}
			// These are set tests that use ordinal comparison. A name that appears twice, or a
			// change in case, counts as added or removed, not as the same tool.
			var added = current.Where(name => !previous.Contains(name, StringComparer.Ordinal)).ToList();
			var removed = previous.Where(name => !current.Contains(name, StringComparer.Ordinal)).ToList();
			if (added.Count == 0 && removed.Count == 0)
			{
				return "The tool SET is unchanged, so the array was REORDERED or a description/schema changed — that is a bug, not a cost of loading a tool: " +
					"was [" + string.Join(", ", previous) + "], now [" + string.Join(", ", current) + "].";
			}
			var parts = new List<string>(2);
			if (added.Count > 0)
			{
				parts.Add("added " + string.Join(", ", added));
			}
			if (removed.Count > 0)
			{
				parts.Add("removed " + string.Join(", ", removed));
			}
			return "Tool array " + string.Join(" and ", parts) + ".";
		}

		/// <summary>
		/// Executes a single turn with timeout and retry. Throws
		/// only on non-retryable terminal conditions; transient failures are
		/// retried inside the transport up to two times.
		/// </summary>
		public async Task<StreamedConverseResult> ExecuteAsync(ToolRoundRequest request, CancellationToken cancellationToken)
		{
			// Every upstream attempt this round makes carries one round id.
			using var roundId = UsageRequestContext.EnterRound(ModelRoundId.New(), request.IsSpeculative);
			var attempts = new RoundAttemptLog();
			var round = await SendRoundAsync(request, attempts, cancellationToken).ConfigureAwait(false);
			// Both shapes funnel through here, so the round carries the failed attempts that preceded it.
			round.FailedAttempts = attempts.Failures;
			return round;
		}

		private async Task<StreamedConverseResult> SendRoundAsync(ToolRoundRequest request, RoundAttemptLog attempts, CancellationToken cancellationToken)
		{
			var toolConfig = WireToolConfigOf(request);
			var (system, messages) = request.CachingStrategy.BuildRequestView(request.System, request.Messages);
			ReportPrefixDivergence(request, system, messages, toolConfig);

			var ourTurnRequest = new ModelTurnRequest
			{
				ModelId = request.VellafenModelId,
				System = system,
				Messages = messages,
				Inference = request.Inference,
				Tools = toolConfig
			};

			var round = new RoundVoice(request.Step, request.Observer, _quietBeat, attempts, _clock);

			// The gateway's own Retry-After rides here too: the announcement is what tells the user the
			// reply is late rather than wrong.
			using var throttleWaits = ModelThrottlePolicy.ReportWaitsTo(round.SittingOutThrottle);

			return request.UseStreaming
				? await ConsumeStreamWithRetryAsync(request.BedrockClient, ourTurnRequest, round, MaxRoundRetries, cancellationToken).ConfigureAwait(false)
				: await ConsumeConverseWithRetryAsync(request.BedrockClient, ourTurnRequest, round, request.IsSpeculative ? 0 : MaxRoundRetries, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// How long the stream may stay idle between events, sized by the attempt's reasoning setting: a turn held idle only by thinking needs at least its thinking headroom.
		/// </summary>
		internal static int StreamIdleTimeoutSeconds(string reasoningEffort)
		{
			return Math.Max(StreamIdleFloorSeconds, HopPolicy.ThinkingHeadroomSeconds(reasoningEffort));
		}

		/// <summary>The reasoning setting for the model the attempt is sent to.</summary>
		private static string CurrentReasoningEffort(ModelTurnRequest request)
		{
			return UsageRequestContext.Current?.ReasoningEffortFor(request.ModelId);
		}

		private static int CurrentStreamIdleTimeoutSeconds(ModelTurnRequest request)
		{
			return StreamIdleTimeoutSeconds(CurrentReasoningEffort(request));
		}

		/// <summary>
		/// How long to wait for the first stream event — sized from the assembled prompt rather than a constant, because a turn carrying tool results and screenshots has real prefill before the first token arrives.
		/// </summary>
		internal static int PrefillTimeoutSeconds(
			IEnumerable<ModelMessage> messages,
			IEnumerable<ModelPart> system = null, ModelTools toolConfig = null, bool staticPrefixAlreadySent = false,
			string reasoningEffort = "low")
		{
			var images = 0;
			long characters = 0;
			if (messages != null)
			{
				foreach (var message in messages)
				{
					if (message?.Parts == null)
					{
						continue;
					}
					foreach (var part in message.Parts)
					{
						if (part.File is { Kind: ModelFileKind.Image })
						{
							images++;
						}
						if (!string.IsNullOrEmpty(part.Text))
						{
							characters += part.Text.Length;
						}
						if (part.ToolResult?.Parts != null)
						{
							foreach (var inner in part.ToolResult.Parts)
							{
								if (!string.IsNullOrEmpty(inner.Text))
								{
									characters += inner.Text.Length;
								}
							}
						}
					}
				}
			}

			// The system block and the tool array are counted only until the static prefix has been sent.
			if (!staticPrefixAlreadySent)
			{
				if (system != null)
				{
					foreach (var part in system)
					{
						if (!string.IsNullOrEmpty(part?.Text))
						{
							characters += part.Text.Length;
						}
					}
				}
				if (toolConfig?.Specs != null)
				{
					foreach (var spec in toolConfig.Specs)
					{
						characters += ToolSpecCharacters(spec);
					}
				}
			}

			var reasoning = HopPolicy.ThinkingHeadroomSeconds(reasoningEffort);
			return Math.Min(
				PrefillTimeoutBaseSeconds + reasoning + images * PrefillSecondsPerImageBlock + (int)(characters / PrefillCharsPerAllowance) * PrefillSecondsPer100KChars,
				PrefillTimeoutCeilingSeconds);
		}

		internal static long ToolSpecCharacters(ModelToolSpec spec)
		{
			if (spec == null)
			{
				return 0;
			}
			return (spec.Name?.Length ?? 0) + (spec.Description?.Length ?? 0)
				+ Vellafen.Shared.ModelJson.CharacterCount(spec.Schema);
		}

		/// <summary>The wait and the window the timeout actually used, for the failed-attempt record.</summary>
		private static (int Seconds, string Window) TimedOutWindow(ModelTurnRequest request, bool sawStreamEvent, int prefillSeconds)
		{
			// Until the first event arrives, the window in effect is the prefill one; the idle one only
			// starts with the first event.
			return sawStreamEvent
				? (CurrentStreamIdleTimeoutSeconds(request), "idle")
				: (prefillSeconds, "prefill");
		}

		/// <summary>
		/// The one place a failed attempt's fault is interpreted, shared by both loops. <c>null</c> means
		/// "retry now" — the wait is already served; anything else is handed straight back as the round's result.
		/// </summary>
		private static async Task<StreamedConverseResult> JudgeAsync(Exception fault, string wire, RoundVoice round, int attempt, int maxRetries, string modelId, CancellationToken cancellationToken)
		{
			var label = $"[ModelTurn] {wire} step {round.Step} attempt {attempt + 1}/{maxRetries + 1}";
			var verdict = ModelRoundLadder.Read(fault);
			var isLastAttempt = attempt >= maxRetries;

			// Recorded before the verdict is acted on, so the failure is in the record by the time
			// the terminal result is built.
			if (verdict.Kind != RoundFault.Cancelled)
			{
				round.Attempts.Failed(fault);
			}
			switch (verdict.Kind)
			{
				case RoundFault.Cancelled:
					Logger.Info($"{label} cancelled by the user.");
					return StreamedConverseResult.Cancelled();

				case RoundFault.QuotaExhausted:
					Logger.Warn($"{label} has no credit left; terminal, not retried: {fault.Message}");
					return StreamedConverseResult.QuotaExhausted(((UsageLimitException)fault).Info, fault.Message);

				case RoundFault.NoCredential:
					// A credential that is missing now will not appear in the next moment, so retrying only spends wall-time.
					Logger.Warn($"{label} has no usable credential; a credential that does not exist now will not exist in 500 ms, so this is terminal, not retried.");
					return StreamedConverseResult.Refused(
						new CodedRefusal(((CredentialUnavailableException)fault).HostCode, fault.Message),
						null);

				case RoundFault.LineupRetired:
					// An unknown model is not a transient fault to retry: it names a lineup that has changed,
					// and resending the same body is refused exactly as the gateway refused the last one.
					return await AfterALineupSwapAsync((LineupRetiredException)fault, modelId, round.Step, attempt, maxRetries, cancellationToken).ConfigureAwait(false);

				case RoundFault.ImageRejected:
					// Failing fast lets the caller drop the image and re-send the round without it.
					Logger.Warn($"{label}: the model rejected an image; failing fast so the round can be re-sent with it sanitized: {fault.Message}");
					return StreamedConverseResult.Failed("image_rejected", fault.Message);

				case RoundFault.ContextTooLarge:
					// The same body against the same window cannot succeed: the result carries the code so
					// the caller can shrink the request before resending.
					Logger.Warn($"{label}: the request is past the model's context window; resending it unchanged cannot succeed: {fault.Message}");
					return StreamedConverseResult.Failed("context_too_large", fault.Message);

				case RoundFault.ContentFiltered:
					// A resend of the same conversation trips the same filter.
					Logger.Warn($"{label}: the safety filter refused the request; resending it unchanged cannot succeed: {fault.Message}");
					return StreamedConverseResult.Failed("content_filtered", fault.Message);

				case RoundFault.Refused:
					// Resending the same body refuses again; the code lets the user act instead.
					Logger.Warn($"{label}: the gateway refused the request, so the same body would be refused again and it is not retried: {fault.Message}");
					return StreamedConverseResult.Refused(
						TransportFailure.RefusalForARejection((fault as UpstreamStatusException)?.GatewayError),
						fault.Message);

				case RoundFault.RateLimited:
					// The gateway's stated wait was already sat out by the model client, so a second one
					// here would charge the user for it twice.
					Logger.Warn($"{label} is still rate limited after the stated wait the model client already sat through; a second wait belongs to the user, not the loop: {fault.Message}");
					return StreamedConverseResult.Failed("rate_limited", fault.Message);

				case RoundFault.GatewayGaveUp:
					// The gateway already spent its own attempts on this round.
					Logger.Warn($"{label}: the gateway answered {verdict.Failure} after spending " +
						$"its own attempts, so resending the same round only repeats them: {fault.Message}");
					return StreamedConverseResult.Failed(verdict.Failure, fault.Message);

				// A transient fault with attempts still left drops out of the switch into the
				// shared wait. Any RoundFault kind not listed here does the same.
				case RoundFault.Transient when isLastAttempt:
					Logger.Warn($"{label} failed on the last attempt: {fault.Message}");
					return StreamedConverseResult.Failed("unavailable", fault.Message);
			}

			// A failure on its way to another attempt: wait out the ladder's pause, announced, then retry.
			var wait = ModelRoundLadder.Wait(attempt);
			Logger.Warn($"{label} {verdict.Kind}; resending in {wait.TotalSeconds:F1}s: {fault.Message}");
			round.Resending(wait, attempt, RoundNoticeKind.Resending);
			// If the user cancels during this wait, an OperationCanceledException is thrown to the
			// caller, and no Cancelled result is returned.
			await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
			return null;
		}

		private static async Task<StreamedConverseResult> ConsumeStreamWithRetryAsync(IModelTurnClient bedrockClient, ModelTurnRequest request, RoundVoice round, int maxRetries, CancellationToken cancellationToken)
		{
			var step = round.Step;
			var attempt = 0;
			while (attempt <= maxRetries)
			{
				// The window is recomputed on every attempt because the reasoning effort is read
				// from the ambient usage context. Step 1 counts the system block and the tool
				// array. Later steps leave them out, because the static prefix has already been
				// sent.
				var prefillSeconds = PrefillTimeoutSeconds(request.Messages, request.System, request.Tools, step > 1, CurrentReasoningEffort(request));
				var prefill = TimeSpan.FromSeconds(prefillSeconds);

				// A per-attempt CTS layered under the orchestrator's CT, so a hung attempt times out
				// without cancelling the whole orchestration. It counts by the transport's clock, so a
				// test asserts on the window the timeout carries without sitting it out for real.
				using var stepCts = round.Clock.CreateCancellationTokenSource(prefill);
				// Cancellation from the orchestrator flows into the per-attempt source. The catch
				// below tells the two apart by checking the outer token, so a timeout is retried
				// and a user cancel is not.
				using var cancelSub = cancellationToken.Register(static s => ((CancellationTokenSource)s).Cancel(), stepCts);

				// A throttle wait the client sat out is not the gateway going quiet, so the window is
				// extended by it rather than cancelling the attempt the wait was for.
				using var throttleWaits = ModelThrottlePolicy.ReportWaitsTo(wait =>
				{
					// CancelAfter replaces the timer that is running. A throttle wait therefore
					// resets the attempt's window to the wait plus a full prefill window, counted
					// from now. Example: a 20 s throttle against a 90 s prefill window gives 110 s
					// from this moment.
					stepCts.CancelAfter(wait + prefill);
					round.SittingOutThrottle(wait);
				});

				// Flipped when the first stream event arrives, so a timeout can tell the wait for the
				// first token apart from the wait for the next one.
				var sawStreamEvent = new StrongBox<bool>(false);
				round.Begin(attempt);

				try
				{
					var result = await ConsumeStreamAsync(bedrockClient, request, round, stepCts, sawStreamEvent).ConfigureAwait(false);

					// A stream that ended with no stop reason and nothing usable is re-asked without streaming.
					if (ShouldFallbackToNonStream(result))
					{
						Logger.Warn("[Agent] ConverseStream returned no usable content; falling back to non-streaming Converse.");
						// The fallback runs its own retry loop against the orchestrator's token
						// and starts again at attempt 0. The streamed attempts used so far are
						// added to its count afterwards.
						var fallback = await ConsumeConverseWithRetryAsync(bedrockClient, request, round, maxRetries, cancellationToken).ConfigureAwait(false);
						// The attempts the streamed try burned before coming back empty are the round's too.
						fallback.WireAttempts += attempt + 1;
						return fallback;
					}

					result.WireAttempts = attempt + 1;
					return result;
				}
				catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
				{
					var (seconds, window) = TimedOutWindow(request, sawStreamEvent.Value, prefillSeconds);
					// A timeout is logged with TimedOut and not through JudgeAsync, so it never
					// counts as a Failed attempt.
					round.Attempts.TimedOut();
					// A step whose attempts all ended this way must not come back as a one-attempt round-trip: the terminal result is the only place the retries it burned would be recorded.
					if (attempt >= maxRetries)
					{
						Logger.Warn($"[ModelTurn] turn-stream step {step} attempt {attempt + 1}/{maxRetries + 1} went idle " +
							$"(no stream events for {seconds}s, {window} window) on the last attempt.");
						var last = StreamedConverseResult.Failed("timeout", $"no stream events for {seconds}s in the {window} window");
						last.WireAttempts = attempt + 1;
						return last;
					}
					Logger.Warn($"[ModelTurn] turn-stream step {step} went idle (no stream events for {seconds}s, {window} window) — " +
						$"a stalled stream (attempt {attempt + 1}/{maxRetries + 1}); resending.");
					var wait = ModelRoundLadder.Wait(attempt);
					round.Resending(wait, attempt, RoundNoticeKind.ResendingAfterStall);
					// This Delay uses the outer token, so a user cancel during the pause throws an
					// OperationCanceledException out of the loop. The filter above does not catch
					// it, because that catch belongs to the try.
					await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					var terminal = await JudgeAsync(ex, StreamWire, round, attempt, maxRetries, request.ModelId, cancellationToken).ConfigureAwait(false);
					if (terminal != null)
					{
						terminal.WireAttempts = attempt + 1;
						return terminal;
					}
				}

				attempt++;
			}

			return StreamedConverseResult.Failed("unavailable", RetryLoopFellThrough);
		}

		private static bool ShouldFallbackToNonStream(StreamedConverseResult result)
		{
			// A failure or a non-streamed result already means what the caller needs; redoing it would only repeat it.
			if (!result.Success || !result.IsStreamed)
			{
				return false;
			}

			// Any stop reason means the stream finished properly, even with an empty body, so it
			// is not asked again.
			if (!string.IsNullOrEmpty(result.StopReason))
			{
				return false;
			}

			if (result.ReconstructedMessage == null || result.ReconstructedMessage.Count == 0)
			{
				return true;
			}

			// Reasoning and tool searches alone do not count as usable. Only non-blank text or a
			// tool call keeps the streamed result.
			return !result.ReconstructedMessage.Any(static block => !string.IsNullOrWhiteSpace(block.Text) || block.ToolCall != null);
		}

		/// <summary>The usage the stream reported for the turn.</summary>
		private static ModelUsage BuildTokenUsage(ModelUsageReported meta) => meta.Usage;

		/// <summary>
		/// Whether a failure partway through a stream is allowed to be salvaged into a truncated result. It is — but only
		/// when something had already arrived and the failure is a transient one. Before anything arrived the failure
		/// still propagates.
		/// </summary>
		internal static bool CanSalvageWhatAlreadyArrived(Exception ex, bool sawContent)
		{
			if (!sawContent)
			{
				return false;
			}

			// Routed through ModelRoundLadder.Read, not inline checks over raw exception types, so refusals,
			// quota, rate limits, a lineup swap and every wrapped upstream status are never salvaged.
			return ModelRoundLadder.Read(ex).Kind == RoundFault.Transient;
		}

		/// <summary>
		/// Consumes the event stream from <see cref="IModelTurnClient.StreamTurnAsync"/> and reconstructs the turn from it (text concat, reasoning, tool-call input concat, usage).
		/// </summary>
		private static async Task<StreamedConverseResult> ConsumeStreamAsync(IModelTurnClient bedrockClient, ModelTurnRequest request, RoundVoice round, CancellationTokenSource stepCts, StrongBox<bool> sawStreamEvent)
		{
			var step = round.Step;
			var observer = round.Observer;
			var cancellationToken = stepCts.Token;

			using var milestones = new StreamMilestones(step);

			var sawContent = new StrongBox<bool>(false);
			await using var quiet = round.WatchQuiet(cancellationToken);

			var indexToText = new Dictionary<int, StringBuilder>();
			var indexToReasoning = new Dictionary<int, StringBuilder>();
			var indexToSignature = new Dictionary<int, string>();
			var toolBlocks = new Dictionary<int, (string id, string name, StringBuilder input)>();
			int? currentToolBlockIndex = null;
			// A tool search resolves in the model's own stream, so it is assembled here and rides the reconstructed message.
			var toolSearches = new Dictionary<int, ModelPart>();
			string stopReason = null;
			ModelUsage tokenUsage = null;
			List<PersistedAttachmentWire> savedAttachments = null;
			var truncationSalvaged = false;

			// The opened callback and the first event can both report the opening. WasAccepted
			// guards the second report, so Opened runs only once.
			var stream = bedrockClient.StreamTurnAsync(request, () => Opened(observer, milestones), cancellationToken).GetAsyncEnumerator(cancellationToken);
			await using var streamScope = stream.ConfigureAwait(false);
			while (true)
			{
				bool more;
				try
				{
					// Only the advance of the enumerator is guarded. A fault here that
					// CanSalvageWhatAlreadyArrived turns down, or any fault outside this call,
					// propagates to the retry loop, which throws away everything gathered so far.
					more = await stream.MoveNextAsync().ConfigureAwait(false);
				}
				catch (Exception ex) when (CanSalvageWhatAlreadyArrived(ex, sawContent.Value))
				{
					// The stream died after something had already arrived. Keep what arrived and let the round continue from it, rather than re-sending the whole request and throwing away everything the model already generated.
					truncationSalvaged = true;
					Logger.Warn($"[Agent] ConverseStream step {step} ended mid-stream after content had already " + $"arrived ({ex.GetType().Name}: {ex.Message}). Keeping the {indexToText.Count} text, {indexToReasoning.Count} reasoning " + $"and {toolBlocks.Count} tool block(s) and " + "continuing the round from them — re-sending the whole request would re-bill the entire prefix and throw away " + "everything the model already generated.");
					break;
				}

				if (!more)
				{
					break;
				}

				var current = stream.Current;

				// Every event re-arms the idle window and breaks the round's silence.
				stepCts.CancelAfter(TimeSpan.FromSeconds(CurrentStreamIdleTimeoutSeconds(request)));
				quiet.Heard();
				sawContent.Value = true;
				sawStreamEvent.Value = true;
				if (!milestones.WasAccepted)
				{
					Opened(observer, milestones);
				}

				if (current is ModelToolCallStart toolStart)
				{
					var blockIndex = toolStart.Index;

					// Each tool_use block gets its own StringBuilder keyed by the gateway's block index — a second tool_use block in the same assistant message must not overwrite the first one's arguments.
					if (currentToolBlockIndex is { } prior && toolBlocks.TryGetValue(prior, out var priorBlock))
					{
						// The previous block's arguments have finished arriving, so the client can now be told what was asked.
						Relay(observer, o => o.ToolCallWritten(priorBlock.id, priorBlock.name, priorBlock.input.ToString()), "a tool call's arguments");
					}
					currentToolBlockIndex = blockIndex;
					// A start without an id or a name gets no builder, so its deltas are skipped
					// further down and it never appears in the message.
					if (!string.IsNullOrEmpty(toolStart.ToolCallId) && !string.IsNullOrEmpty(toolStart.ToolName))
					{
						toolBlocks[blockIndex] = (toolStart.ToolCallId, toolStart.ToolName, new StringBuilder());
					}
					milestones.ToolCallStarted();
					Relay(observer, o => o.ToolCallStarted(toolStart.ToolCallId, toolStart.ToolName), "a tool call starting");
				}
				else if (current is ModelTextDelta text)
				{
					var key = text.Index;
					if (!indexToText.ContainsKey(key))
					{
						indexToText[key] = new StringBuilder();
					}

					// An empty delta still creates the slot for its index. The block therefore
					// keeps its place in the ordering and counts as text for the inferred stop
					// reason.
					indexToText[key].Append(text.Text);
					if (string.IsNullOrEmpty(text.Text))
					{
						continue;
					}
					milestones.Visible();
					Relay(observer, o => o.Text(text.Text), "text");
				}
				else if (current is ModelReasoningDelta reasoning)
				{
					var key = reasoning.Index;
					if (!indexToReasoning.ContainsKey(key))
					{
						indexToReasoning[key] = new StringBuilder();
					}

					indexToReasoning[key].Append(reasoning.Text);
					if (!string.IsNullOrEmpty(reasoning.Signature))
					{
						indexToSignature[key] = reasoning.Signature;
					}
					milestones.Reasoned(reasoning);
					var reasoningTitle = reasoning.Title;
					if (reasoningTitle is not null && reasoningTitle.Length > 0)
					{
						Relay(observer, o => o.ReasoningTitled(reasoning.Part, reasoningTitle), "a reasoning title");
					}
					// This assumes the text of a reasoning delta is never null, because Append
					// above accepted a null but Length here would throw.
					if (reasoning.Text.Length == 0)
					{
						continue;
					}
					Relay(observer, o => o.Reasoning(reasoning.Text), "reasoning");
				}
				else if (current is ModelToolCallDelta toolDelta)
				{
					var key = toolDelta.Index;
					if (!toolBlocks.ContainsKey(key))
					{
						continue;
					}

					toolBlocks[key].input.Append(toolDelta.ArgumentsJson);
				}
				else if (current is ModelToolSearched toolSearched)
				{
					toolSearches[toolSearched.Index] = ModelPart.OfToolSearch(toolSearched.Paths, toolSearched.Loaded);
				}
				else if (current is ModelTurnFinished finished)
				{
					stopReason = finished.StopReason;
				}
				else if (current is ModelUsageReported meta)
				{
					tokenUsage = BuildTokenUsage(meta);
				}
				else if (current is ModelAttachmentsPersisted persisted)
				{
					savedAttachments = persisted.Items;
				}
			}

			// The last tool call's arguments have finished arriving once the stream has ended whole.
			if (!truncationSalvaged && currentToolBlockIndex is { } last && toolBlocks.TryGetValue(last, out var lastBlock))
			{
				Relay(observer, o => o.ToolCallWritten(lastBlock.id, lastBlock.name, lastBlock.input.ToString()), "a tool call's arguments");
			}

			// A salvage that kept nothing at all is just a failed round; let the caller's retry path handle it rather than fabricating an empty "success".
			if (truncationSalvaged && indexToText.Count == 0 && indexToReasoning.Count == 0 && toolBlocks.Count == 0)
			{
				// This IOException reads as transient to the retry loop, so an empty salvage is
				// resent like any other transient fault rather than returned as a success.
				throw new IOException("The response ended prematurely before any content arrived, so there is nothing to salvage.");
			}

			if (string.IsNullOrEmpty(stopReason))
			{
				// No stop reason arrived, so it is inferred from what did.
				if (toolBlocks.Count > 0)
				{
					stopReason = "tool_use";
				}
				else if (indexToText.Count > 0 || indexToReasoning.Count > 0)
				{
					stopReason = "end_turn";
				}
			}

			// Assemble the content list ordered by the gateway's index so the reconstructed message preserves the model's interleaved output order. Dictionary iteration order is not guaranteed to match the numeric index.
			// Indices are not contiguous across the kinds of block, so the union of all of them is walked.
			var allIndices = new SortedSet<int>(indexToText.Keys);
			allIndices.UnionWith(indexToReasoning.Keys);
			allIndices.UnionWith(toolBlocks.Keys);
			allIndices.UnionWith(toolSearches.Keys);
			var reconstructedMessage = new List<ModelPart>(allIndices.Count);
			var droppedToolCalls = new List<string>();
			var unsignedReasoningCount = 0;
			foreach (var index in allIndices)
			{
				// If one index shows up under more than one kind, text wins, then tool search,
				// then reasoning, then tool call. The other blocks at that index are dropped.
				if (indexToText.TryGetValue(index, out var textBuilder))
				{
					reconstructedMessage.Add(new ModelPart { Text = textBuilder.ToString() });
				}
				else if (toolSearches.TryGetValue(index, out var search))
				{
					reconstructedMessage.Add(search);
				}
				else if (indexToReasoning.TryGetValue(index, out var reasoningBuilder))
				{
					indexToSignature.TryGetValue(index, out var signature);
					if (string.IsNullOrEmpty(signature))
					{
						// A block the gateway never signed cannot be replayed.
						if (reasoningBuilder.Length > 0)
						{
							unsignedReasoningCount++;
						}
						continue;
					}

					reconstructedMessage.Add(ModelPart.OfReasoning(reasoningBuilder.ToString(), signature));
				}
				else if (toolBlocks.TryGetValue(index, out var toolBlock))
				{
					// A tool_use block the stream died inside is unparseable; adding it anyway would make the round look as if the model had called the tool with arguments that do not exist.
					var argsText = toolBlock.input.ToString();
					// Arguments that fail to parse are dropped and the round is marked max_tokens,
					// so the caller resumes the round rather than running a call that was cut off.
					var args = Vellafen.Shared.ModelJson.ParseToolArguments(argsText, out var parseError);
					if (parseError != null)
					{
						droppedToolCalls.Add(toolBlock.name ?? "(unnamed)");
						Logger.Warn($"[Agent] Dropping truncated tool_use block '{toolBlock.name}' (id={toolBlock.id}) with unparseable arguments ({parseError}); " + $"raw: {TextTruncation.Ellipsize(argsText, 200)}; routing round to truncation-recovery.");
						continue;
					}
					reconstructedMessage.Add(new ModelPart
					{
						ToolCall = new ModelToolCall
						{
							ToolCallId = toolBlock.id,
							Name = toolBlock.name,
							// Omitted fields replay as omitted.
							Input = Vellafen.Shared.StrictToolSchema.WithoutOmittedFields(args)
						}
					});
				}
			}

			// Reported once per turn, here where the count is already known.
			if (unsignedReasoningCount > 0)
			{
				if (!Vellafen.AddIn.Core.Bedrock.ModelCatalog.ToleratesUnsignedReasoning(request.ModelId))
				{
					throw new IOException($"The stream ended before {unsignedReasoningCount} reasoning block(s) were signed. " + "A thinking block is rejected on replay without its signature, and dropping one " + "out of a turn that also carries tool calls breaks the ordering the model " + "requires, so this round cannot be continued from what arrived.");
				}
				// A model that tolerates the absence replays the turn without the unsigned blocks.
				Logger.Warn($"[Agent] step {step}: dropped {unsignedReasoningCount} unsigned reasoning block(s); " + $"'{request.ModelId}' replays reasoning only when it carries a " + "signature, so the round continues without them.");
			}
			// A round that dropped a tool call or was cut off is incomplete, so it is reported as a `max_tokens` stop, which the caller's truncation-recovery path resumes from.
			if (droppedToolCalls.Count > 0 | truncationSalvaged)
			{
				stopReason = "max_tokens";
			}
			return new StreamedConverseResult
			{
				Success = true,
				IsStreamed = true,
				StopReason = stopReason,
				ReconstructedMessage = reconstructedMessage,
				DroppedToolCalls = droppedToolCalls.Count > 0 ? droppedToolCalls : null,
				Usage = tokenUsage,
				SavedAttachments = savedAttachments
			};
		}

		/// <summary>
		/// The part with omitted fields removed from its tool call's input, if it has one.
		/// </summary>
		private static ModelPart WithoutOmittedArguments(ModelPart part)
		{
			if (part.ToolCall is not { } call)
			{
				return part;
			}
			// This mutates the tool call of the part in place. The response's own parts therefore
			// carry the stripped input too.
			call.Input = Vellafen.Shared.StrictToolSchema.WithoutOmittedFields(call.Input);
			return part;
		}

		private static async Task<StreamedConverseResult> ConsumeConverseWithRetryAsync(IModelTurnClient bedrockClient, ModelTurnRequest request, RoundVoice round, int maxRetries, CancellationToken cancellationToken)
		{
			var attempt = 0;
			while (attempt <= maxRetries)
			{
				round.Begin(attempt);
				try
				{
					var response = await CompleteWhileWatchingQuietAsync(bedrockClient, request, round, cancellationToken).ConfigureAwait(false);

					var result = new StreamedConverseResult
					{
						Success = true,
						IsStreamed = false,
						StopReason = response.StopReason,
						ReconstructedMessage = (response.Message?.Parts ?? new List<ModelPart>()).Select(WithoutOmittedArguments).ToList(),
						Usage = response.Usage,
						WireAttempts = attempt + 1
					};
					return result;
				}
				catch (Exception ex)
				{
					var terminal = await JudgeAsync(ex, TurnWire, round, attempt, maxRetries, request.ModelId, cancellationToken).ConfigureAwait(false);
					if (terminal != null)
					{
						terminal.WireAttempts = attempt + 1;
						return terminal;
					}
				}

				attempt++;
			}

			return StreamedConverseResult.Failed("unavailable", RetryLoopFellThrough);
		}

		/// <summary>
		/// Records the stream as accepted and delivers the round's opening notice.
		/// </summary>
		private static void Opened(IModelRoundObserver observer, StreamMilestones milestones)
		{
			milestones.Accept();
			Relay(observer, o => o.Opened(), "the stream opening");
		}

		/// <summary>Said to the observer and never to the round: an observer that throws is logged and ignored.</summary>
		private static void Relay(IModelRoundObserver observer, Action<IModelRoundObserver> signal, string what)
		{
			if (observer == null)
			{
				return;
			}

			try
			{
				signal(observer);
			}
			catch (Exception ex)
			{
				Logger.Warn($"[Transport] the round observer threw on {what}, ignoring: {ex.Message}");
			}
		}

		/// <summary>
		/// A non-streamed turn with the round's quiet watch running, so a round that has written nothing to the chat yet still breaks its silence.
		/// </summary>
		private static async Task<ModelTurnResponse> CompleteWhileWatchingQuietAsync(IModelTurnClient bedrockClient, ModelTurnRequest request, RoundVoice round, CancellationToken cancellationToken)
		{
			await using var quiet = round.WatchQuiet(cancellationToken);
			return await bedrockClient.CompleteTurnAsync(request, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>The lineup this turn was sent under has been retired mid-flight: re-read the lineup and either refuse, resend, or restart the turn on the model now serving its tier.</summary>
		private static async Task<StreamedConverseResult> AfterALineupSwapAsync(LineupRetiredException retired, string modelId, int step, int attempt, int maxRetries, CancellationToken ct)
		{
			// Re-read the lineup and look up which model now serves the turn's tier.
			var tier = ModelCatalog.TierFor(modelId);
			await RemoteLineupClient.RefreshAsync(ct).ConfigureAwait(false);
			// A null row means the tier is no longer served. That case is a refusal, not a
			// restart.
			var current = ModelRegistry.Serving.Row(tier)?.ModelId;
			var refusal = new CodedRefusal("model.lineupChangedMidTurn", retired.Message);

			Logger.Warn($"[ModelTurn] lineup {retired.ComposedOn} was retired mid-turn (step {step}); the gateway serves {retired.Serving}. {VellafenModelIds.TierToken(tier)} was '{modelId}' and is now " +
				$"'{current ?? "unserved"}'.");

			if (current is null)
			{
				return StreamedConverseResult.Refused(refusal, null);
			}

			// The gateway still serves the same model for this tier, so it resends like any other transient while attempts remain.
			if (string.Equals(current, modelId, StringComparison.OrdinalIgnoreCase))
			{
				// The same model is still serving, so while attempts remain this returns null and
				// the caller's loop retries at once. On the last attempt it is a refusal.
				return attempt < maxRetries ? null : StreamedConverseResult.Refused(refusal, null);
			}

			// A different model behind the same tier: hand the caller a restart naming both ids.
			return StreamedConverseResult.RestartOn(
				new ModelRestart(modelId ?? "", current,
					$"The model behind this level changed while the turn was running: {modelId} is now {current}. "
					+ "A turn cannot cross a model boundary — the reasoning it has already produced belongs to the "
					+ "model that produced it — so the turn restarts on the new one."),
				refusal);
		}
		// The upper bound on the prefill window, taken from the client's first-event ceiling.
		private static readonly int PrefillTimeoutCeilingSeconds = (int)ResponseSilence.ClientFirstEventCeiling.TotalSeconds;

		/// <summary>One round's voice and pacing, which travel together on every path that has to speak.</summary>
		private readonly record struct RoundVoice(int Step, IModelRoundObserver Observer, TimeSpan QuietBeat, RoundAttemptLog Attempts, TimeProvider Clock)
		{
			/// <summary>The speak-if-silent watch for this round's quiet.</summary>
			public ModelQuietWatch WatchQuiet(CancellationToken cancellationToken)
			{
				return new ModelQuietWatch(Step, NoticesOf(Observer), QuietBeat, cancellationToken);
			}

			/// <summary>Marks the start of an attempt in the record and tells the observer, as one step — they must never disagree about which attempt is running.</summary>
			public void Begin(int attempt)
			{
				// The record is written before the observer hears of it, and Relay swallows any
				// error the observer throws, so a faulty observer cannot leave the record behind.
				Attempts.Begin(attempt);
				Relay(Observer, o => o.AttemptStarted(attempt), "an attempt starting");
			}

			/// <summary>Records and announces an own wait.</summary>
			public void Resending(TimeSpan wait, int attempt, RoundNoticeKind kind)
			{
				Attempts.Waited(wait);
				ModelQuietWatch.Announce(NoticesOf(Observer), new RoundNotice(Step, kind, wait, Attempt: attempt + 2));
			}

			/// <summary>Records and announces a wait the model client sat out.</summary>
			public void SittingOutThrottle(TimeSpan wait)
			{
				Attempts.Throttled(wait);
				ModelQuietWatch.Announce(NoticesOf(Observer), new RoundNotice(
					Step,
					RoundNoticeKind.WaitingOutThrottle,
					wait));
			}
		}

		/// <summary>The notice sink a round's observer provides, or none without an observer.</summary>
		private static Action<RoundNotice> NoticesOf(IModelRoundObserver observer)
		{
			// A null sink lets ModelQuietWatch run with no observer. Whether announcements are
			// then dropped is up to that class.
			return observer is null ? null : new Action<RoundNotice>(observer.Notice);
		}
	}
}
