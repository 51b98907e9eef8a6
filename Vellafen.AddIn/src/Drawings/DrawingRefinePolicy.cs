using System.Globalization;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// How the drawing loop may spend its rounds and its time.
/// </summary>
internal static class DrawingRefinePolicy
{
	/// <summary>
	/// Model rounds a refinement allows by default; an env override can change it
	/// (<see cref="AutoModelRounds"/>).
	/// </summary>
	public const int DefaultAutoModelRounds = 2;

	/// <summary>
	/// QA's own budgets: at most 2 model rounds, at most 2 host rounds,
	/// and a 60-second wall clock for the whole step.
	/// </summary>
	public const int MaxQaRounds = 2;

	/// <summary>
	/// Host rounds share the QA budget with model rounds; see the note above.
	/// </summary>
	public const int MaxQaHostRounds = 2;

	/// <summary>
	/// How many model rounds the drawing loop may spend.
	/// `VELLAFEN_DRAWINGS_REFINE_MODEL_ROUNDS` overrides the default; it lets an operator
	/// trade latency against how far the loop goes. The value is clamped to 0..4, and an
	/// empty or unparsable value keeps the default.
	/// </summary>
	public static int AutoModelRounds(Func<string, string?>? getEnv = null)
	{
		// A getEnv delegate replaces the environment lookup, so the setting can be supplied
		// without touching real variables.
		var raw = (getEnv ?? ReadEnv)("VELLAFEN_DRAWINGS_REFINE_MODEL_ROUNDS");
		if (string.IsNullOrWhiteSpace(raw))
			return DefaultAutoModelRounds;
		// Parsing uses the invariant culture so the result does not depend on the user's regional
		// settings.
		if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rounds))
			return DefaultAutoModelRounds;
		// 0 is allowed and means no model rounds; 7 becomes 4 and -1 becomes 0.
		return Math.Clamp(rounds, 0, 4);
	}

	/// <summary>
	/// Reads a setting the way the rest of the add-in is configured; blank counts as unset.
	/// </summary>
	private static string? ReadEnv(string key)
	{
		// EnvLoader is asked with an empty default; blank or whitespace results are turned into
		// null so the caller treats them as unset.
		var resolved = EnvLoader.GetEnv(key, "");
		return string.IsNullOrWhiteSpace(resolved) ? null : resolved;
	}

	/// <summary>The judgement has 60 seconds of wall clock.</summary>
	public static readonly TimeSpan QaWallTime = TimeSpan.FromSeconds(60);

	/// <summary>The reserved portion at the end of the QA budget.</summary>
	public static readonly TimeSpan QaLastLookTime = TimeSpan.FromSeconds(30);

	/// <summary>
	/// One model round's QA budget.
	/// </summary>
	public static readonly TimeSpan QaModelRoundTimeout = TimeSpan.FromSeconds(45);
}
