/*
 * Declares the executor contract the agent loop calls tools through, together with a ledger of
 * repeated identical failing calls. IdenticalCallLedger keys each failure by the lowercased tool
 * name plus the arguments sorted by name, and stores it in the gate's FailedCallsByArguments. The
 * count grows only while the normalized error message stays the same. AlreadyExhausted reports an
 * entry once it reaches the limit, and ForgetTool clears every entry for one tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

public interface IAgentToolExecutor
{
	string Execute(string toolName, IReadOnlyDictionary<string, object> input);

	/// <summary>
	/// Overload that also takes the probe cache and, optionally, the session and loop context. The
	/// verification probes call this one.
	/// </summary>
	string Execute(string toolName, IReadOnlyDictionary<string, object> input, ProbeResultCache cache, AgentSession? epochSession = null, LoopExecutionContext? ctx = null);

	string ActiveDocumentType();

	Vellafen.AddIn.Core.SolidWorksAutomation.OpenDocumentSaveState SaveStateOfOpenDocuments();

	void ResetRunCheckpoint();

	void BindRunDocument();

	/// <summary>Resets the run checkpoint, then binds the run's document.</summary>
	void BeginRun();

	DocumentWrite WriteChangedDocument(string path);

	UiThreadVerdict UiThreadResponds(int timeoutMs);

	void RevokeInFlight();
}

/// <summary>
/// Holds how many times in a row the same arguments failed with the same normalized error, and the
/// latest error text.
/// </summary>
public readonly record struct FailedCall(int Count, string Error);

// The agent may still retry with different arguments; only an identical resubmission is refused.
internal static class IdenticalCallLedger
{
	internal const int MaxIdenticalAttempts = 2;
	/// <summary>
	/// The unit separator ends the tool name and each argument, so keys cannot run together. In
	/// ForgetTool, "cut" therefore does not match entries for "cut_extrude".
	/// </summary>
	private const char FieldSeparator = '\u001F';

	internal static void RecordFailure(GateState gate, string toolName, IReadOnlyDictionary<string, object>? input, string errorMessage)
	{
		string key = CallKey(toolName, input);
		// For example, a first failure gives count 1, and a repeat with the same normalized
		// message gives 2, which is exhausted. A different message resets the count to 1.
		int count = gate.FailedCallsByArguments.TryGetValue(key, out var prior) &&
			RepeatedFailureGuard.NormalizeMessage(prior.Error) == RepeatedFailureGuard.NormalizeMessage(errorMessage)
			? prior.Count + 1
			: 1;
		gate.FailedCallsByArguments[key] = new FailedCall(count, errorMessage);
	}

	internal static void ForgetTool(GateState gate, string toolName)
	{
		if (string.IsNullOrEmpty(toolName) || gate.FailedCallsByArguments.Count == 0)
			return;
		// The prefix is lowercased to match CallKey. Argument names are not lowercased, but they
		// do not affect this prefix.
		string prefix = toolName.ToLowerInvariant() + FieldSeparator;
		foreach (string stale in gate.FailedCallsByArguments.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
			gate.FailedCallsByArguments.Remove(stale);
	}

	// A second identical attempt is still dispatched (a genuinely retryable failure); a third on the
	// same arguments is not.
	internal static FailedCall? AlreadyExhausted(GateState gate, string toolName, IReadOnlyDictionary<string, object>? input)
	{
		if (gate.FailedCallsByArguments.Count == 0)
			return null;

		return gate.FailedCallsByArguments.TryGetValue(CallKey(toolName, input), out var failure)
			&& failure.Count >= MaxIdenticalAttempts
			? failure
			: null;
	}

	/// <summary>
	/// For example, tool "Move" with {y: 2, x: 1.5} gives "move␟x=1.5␟y=2␟". Null input and an
	/// empty dictionary give the same key.
	/// </summary>
	private static string CallKey(string toolName, IReadOnlyDictionary<string, object>? input)
	{
		var key = new StringBuilder(toolName.ToLowerInvariant()).Append(FieldSeparator);
		if (input is null)
			return key.ToString();

		foreach (string name in input.Keys.OrderBy(k => k, StringComparer.Ordinal))
			key.Append(name).Append('=').Append(Render(input[name])).Append(FieldSeparator);

		return key.ToString();
	}

	/// <summary>
	/// Numbers are rendered culture-independently, so the same value gives the same key under any
	/// locale. Other types fall back to JSON.
	/// </summary>
	private static string Render(object? value) => value switch
	{
		null => "",
		string text => text,
		bool flag => flag ? "true" : "false",
		double number => number.ToString("R", CultureInfo.InvariantCulture),
		int integer => integer.ToString(CultureInfo.InvariantCulture),
		_ => Serialize(value)
	};

	private static string Serialize(object value)
	{
		try
		{
			return JsonSerializer.Serialize<object>(value);
		}
		catch (NotSupportedException)
		{
			// Falls back to ToString for values the serializer cannot handle, which can make
			// distinct values share a key.
			return value.ToString() ?? "";
		}
	}
}
