using System.Globalization;
using Vellafen.FeatureEngine.Base;
using System.Security.Cryptography;
using System.Text;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// A stable handle on one visible entity — the name <c>list_entities</c> hands out and the attach tools
/// select by.
///
/// <para>
/// <c>e:</c>, the view, then the entity's index in the view's own enumeration order, and finally its
/// <em>fingerprint</em>: a hash of what that entity IS — its kind, its curve, its length quantised to whole
/// micrometres, and the component, feature and body it comes from. An index is a count in a walk and goes
/// stale; the fingerprint is what proves the handle still names the same entity.
/// </para>
/// </summary>
public readonly record struct EntityHandle(string View, int Index, string Fingerprint)
{
	/// <summary>Separates the readable index from the fingerprint the count must still describe.</summary>
	public const char FingerprintSeparator = '~';

	const string Prefix = "e:";
	const char Separator = ':';
	/// <summary>
	/// Eight hex digits are the first four bytes of the SHA-256 digest, the 32 bits the summary
	/// speaks of.
	/// </summary>
	const int FingerprintLength = 8;

	/// <summary>
	/// The handle itself, in the form <c>list_entities</c> prints it in:
	/// <c>e:&lt;view&gt;:&lt;index&gt;~&lt;fingerprint&gt;</c>.
	/// </summary>
	public override string ToString() => $"{Prefix}{View}{Separator}{Index.ToString(CultureInfo.InvariantCulture)}{FingerprintSeparator}{Fingerprint}";

	/// <summary>Whether this handle is FOR the named view.</summary>
	public bool IsIn(string view) => string.Equals(View, view, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Whether <paramref name="other"/> describes THIS entity — the same kind, curve, length, component,
	/// feature and body. The index may have been re-minted, the fingerprint has not.
	/// </summary>
	public bool Describes(EntityHandle other) => string.Equals(Fingerprint, other.Fingerprint, StringComparison.Ordinal);

	/// <summary>
	/// 32 bits of identity. SHA-256 because the result is stored and compared across server runs and must be
	/// stable — not for any cryptographic purpose.
	/// </summary>
	public static string FingerprintOf(string kind, string? curve, double? lengthM,
		string? component, string? feature, string? body)
	{
		// Absent parts hash as empty strings, so a null feature and an empty feature give the same
		// fingerprint.
		string[] parts = [kind, curve ?? "", Quantised(lengthM), component ?? "", feature ?? "", body ?? ""];
		// The pipe keeps neighbouring parts from running together, though a part that itself
		// contains a pipe can still collide.
		string joined = string.Join('|', parts);

		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined))).Substring(0, FingerprintLength).ToLowerInvariant();
	}

	/// <summary>Parses a handle written as <c>e:&lt;view&gt;:&lt;index&gt;~&lt;fingerprint&gt;</c>.</summary>
	public static bool TryParse(string? handle, out EntityHandle parsed)
	{
		parsed = default;
		if (handle is null || !handle.StartsWith(Prefix, StringComparison.Ordinal))
			return false;

		// The last tilde is taken, so a view name containing a tilde still parses as long as the
		// fingerprint part has none.
		int tilde = handle.LastIndexOf(FingerprintSeparator);
		if (tilde < 0)
			return false;

		string fingerprint = handle.Substring(tilde + 1);
		if (fingerprint.Length != FingerprintLength)
			return false;

		// The last colon before the tilde ends the view, so view names may contain colons; the
		// bound requires a view of at least one character.
		int separator = handle.LastIndexOf(Separator, tilde);
		if (separator < Prefix.Length + 1)
			return false;

		string view = handle.Substring(Prefix.Length, separator - Prefix.Length);
		// NumberStyles.None refuses signs, spaces and separators, so "-1" or " 3" is not an index.
		if (!int.TryParse(handle.Substring(separator + 1, tilde - separator - 1), NumberStyles.None,
			CultureInfo.InvariantCulture, out int index))
			return false;

		parsed = new EntityHandle(view, index, fingerprint);
		return true;
	}

	/// <summary>
	/// Whole micrometres, and the empty string where there is no length to quantise. The kind is hashed too,
	/// so a line and an arc never read as the same entity.
	/// </summary>
	static string Quantised(double? lengthM) =>
		lengthM is { } length
			? Math.Round(UnitConvert.MetersToMicrometres(length)).ToString(CultureInfo.InvariantCulture)
			: "";
}
