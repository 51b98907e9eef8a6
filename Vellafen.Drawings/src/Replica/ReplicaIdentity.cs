namespace Vellafen.Drawings.Replica;

using System.Text.Json;
using System.Text.Json.Serialization;

using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;

using Model = Vellafen.Drawings.Contracts.Ddm.DrawingDocumentModel;

/// <summary>
/// The model a reference drawing was learned from - what the drawing is <i>of</i> -
/// stored beside the replica's coefficients.
///
/// Captured when the sheet is read, before anything replaces it: the file name
/// as the drawing's views name it, the configuration used, and the part's
/// size. Captured once, when the drawing is added, which is what makes a copy
/// of the drawing self-contained, and re-read only when the reference changes.
/// The configuration is held as well as the size, because different
/// configurations of one part are routinely the <i>same size</i> with
/// different geometry inside, and the geometry is what the drawing draws.
///
/// Every test is an equality.
/// </summary>
public sealed record ReplicaIdentity
{
	/// <summary>
	/// Joins several diagnostics or several lacked items into one sentence, both in the refusal
	/// message and in the outdated notice.
	/// </summary>
	const string DiagnosticSeparator = "; ";

	/// <summary>
	/// Indented, and leaving out whatever is unset.
	/// </summary>
	static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	/// <summary>The source model's file name, as the reference's views name it.</summary>
	[JsonPropertyName("modelFile")]
	public string ModelFile { get; init; } = "";

	/// <summary>The configuration every view used, or <c>null</c> when no view named one.</summary>
	[JsonPropertyName("configuration")]
	public string? Configuration { get; init; }

	/// <summary>The size and shape of the part a view projected, or <c>null</c> when it could not be measured.</summary>
	[JsonPropertyName("measure")]
	public ModelMeasure? Measure { get; init; }

	/// <summary>The part's file and timestamp, kept for a part that could not be measured.</summary>
	[JsonPropertyName("unmeasuredModel")]
	public ModelFileState? UnmeasuredModel { get; init; }

	/// <summary>What read the reference - <see cref="DdmReader.ReaderVersion"/> when it was learned.</summary>
	[JsonPropertyName("readerVersion")]
	public string? ReaderVersion { get; init; }

	/// <summary>Why the model could not be measured, if it could not.</summary>
	[JsonIgnore]
	public string? Unmeasured => Measure is not null ? null :
		$"'{ModelFile}' was not measured when the reference was learned, so no model of that name can be proven to "
			+ $"be the one it draws; attach the reference again once '{ModelFile}' is at the path its views name, or "
			+ "after it changes, to recapture it";

	/// <summary>
	/// What the reference's file held that a reader before this one did not
	/// know to look for.
	/// </summary>
	/// <remarks>
	/// A <c>null</c> from the generation is <i>which thing is missing has never
	/// been declared</i>. It is never the same as an empty list, which means
	/// current.
	/// </remarks>
	[JsonIgnore]
	public IReadOnlyList<string>? Lacks => DdmReaderGenerations.ReplicaLacks(ReaderVersion);

	/// <summary>Why the reference's file is older than this reader, if it is.</summary>
	[JsonIgnore]
	public string? Outdated
	{
		get
		{
			// Lacks is computed on every read, so it is read once here.
			var lacks = Lacks;
			// A null Lacks means nothing has been declared missing, and is not reported as
			// outdated. Only a non-empty list produces a message.
			return lacks is not null and { Count: > 0 }
				? $"the stored reading of the reference drawing of '{ModelFile}' ({ReadBy}) predates reader {DdmReader.ReaderVersion} "
					+ $"and lacks {string.Join(DiagnosticSeparator, lacks)}"
				: null;
		}
	}

	/// <summary>
	/// True when the reference was read by this reader, and its model was either
	/// measured or is unchanged since.
	/// </summary>
	[JsonIgnore]
	public bool IsCurrent => Lacks is { Count: 0 } && (Measure is not null || UnmeasuredModel is { IsCurrent: true });

	/// <summary>
	/// The model a reference's views project, with the configuration they agree they used.
	/// </summary>
	/// <remarks>
	/// Both come from the <i>views</i>, not from what is open: a drawing copied
	/// to another machine states what it draws, and needs nothing else.
	/// </remarks>
	/// <exception cref="ArgumentNullException"><c>reference</c> is <c>null</c>.</exception>
	public static ReplicaIdentity Of(Model reference, ModelMeasure? measure)
	{
		ArgumentNullException.ThrowIfNull(reference);
		// A reference whose views name no model file yields no identity at all, rather than an
		// identity with an empty name.
		var model = DrawnModelOf(reference);
		if (model is null)
			return null!;

		// Only views of the drawn model are counted, so a view of some other file cannot outvote
		// them on the configuration. For example, three views on "A" and one on "B" count only the
		// "A" views.
		var views = ViewsDrawing(reference, model);
		return new()
		{
			ReaderVersion = reference.ReaderVersion,
			ModelFile = model,
			Configuration = Commonest(views.Select(view => view.ReferencedConfiguration)),
			Measure = measure,
			UnmeasuredModel = measure is null ? ModelFileState.Of(DrawnModelPathOf(reference)) : null,
		};
	}

	/// <summary>The file the views agree they project, by name.</summary>
	/// <remarks>
	/// Compared without regard to case, because this is a file name being
	/// matched to a file name.
	/// </remarks>
	public static string? DrawnModelOf(Model reference) =>
		Commonest(reference.Views.Select(view => view.RefModelFile));

	/// <summary>The file the views say it lives at, where one was recorded.</summary>
	public static string? DrawnModelPathOf(Model reference)
	{
		// The path is taken only from views that agree on the drawn file name, so a path recorded
		// for another model is never returned.
		var model = DrawnModelOf(reference);
		return model is null
			? null
			: Commonest(ViewsDrawing(reference, model).Select(view => view.RefModel));
	}

	/// <summary>Reads an identity back.</summary>
	/// <exception cref="JsonException"><paramref name="json"/> holds no identity.</exception>
	public static ReplicaIdentity FromJson(string json) =>
		JsonSerializer.Deserialize<ReplicaIdentity>(json, Json)
			?? throw new JsonException("the replica identity file holds no identity");

	/// <summary>This identity as JSON.</summary>
	public string ToJson() => JsonSerializer.Serialize(this, Json);

	/// <summary>
	/// Why this reference cannot be reproduced on <paramref name="target"/>, or
	/// <c>null</c> if it can.
	/// </summary>
	/// <remarks>
	/// A reference drawn on another machine names the file path that machine
	/// used, so the name is all this machine has to go on. What the target turns
	/// out to be is checked against what the reference was learned from: the
	/// same file name, and a part of the <i>same size and shape</i>.
	///
	/// The configuration is also checked, where the reference named one, and
	/// against the target's <i>own</i> instances rather than against its measure:
	/// two configurations of one part are routinely the same size with different
	/// geometry inside, which is what the drawing draws. A target holding any
	/// instance of the named configuration passes that check.
	/// </remarks>
	public string? Refuses(ReplicaTarget target)
	{
		ArgumentNullException.ThrowIfNull(target);
		if (!Same(ModelFile, target.ModelFile))
			return $"it was drawn from '{ModelFile}', not '{target.ModelFile}'";

		// The stored measure is checked before the target's. A reference that was never measured
		// refuses every target with its own explanation, whatever the target holds.
		if (Measure is not { } base_)
			return Unmeasured;
		// A target that could not be measured is refused even when the names match. The target's
		// own diagnostics are folded in, so the message says why it could not be measured.
		if (target.Measure is not { } other)
			return $"'{target.ModelFile}' could not be measured{Because(target)}, so it cannot be told apart from another "
				+ "model of that name";

		// The configuration is copied to a local so the lambda below captures a value already
		// known to be non-null.
		var configuration = Configuration;
		// Any one instance holding the named configuration is enough. A reference that named no
		// configuration skips this check entirely.
		if (configuration is not null
			&& !target.Configurations.Any(held => Same(held, configuration)))
			return $"'{target.ModelFile}' has no configuration '{configuration}', which the reference draws";

		// Size and shape are compared last, so a name or configuration mismatch is reported ahead
		// of a size difference.
		return base_.Differs(other);
	}

	/// <summary>
	/// The generation that wrote the file, as it is called when work is refused
	/// because of it.
	/// </summary>
	string ReadBy => string.IsNullOrWhiteSpace(ReaderVersion)
		? "no reader recorded"
		: "reader " + ReaderVersion;

	/// <summary>What kept the target from being measured, in brackets.</summary>
	/// <remarks>
	/// Kept, not dropped: it tells a model that cannot be opened from one that
	/// cannot be read.
	/// </remarks>
	static string Because(ReplicaTarget target) =>
		target.Diagnostics.Count == 0 ? "" : " (" + string.Join(DiagnosticSeparator, target.Diagnostics) + ")";

	/// <summary>
	/// Views are matched case-insensitively, the same way DrawnModelOf chose the name.
	/// </summary>
	static IEnumerable<DdmView> ViewsDrawing(Model reference, string model) =>
		reference.Views.Where(view => Same(view.RefModelFile, model));

	/// <summary>The single string most of them agree on, or <c>null</c> if none of them is one.</summary>
	/// <remarks>
	/// Compared without regard to case; ties go to whichever was seen first.
	/// </remarks>
	static string? Commonest(IEnumerable<string?> values) =>
		values
			.OfType<string>()
			.Where(value => !string.IsNullOrWhiteSpace(value))
			.GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
			.OrderByDescending(group => group.Count())
			.Select(group => group.Key)
			.FirstOrDefault();

	/// <summary>
	/// Two nulls compare equal. A null compared with any string does not.
	/// </summary>
	static bool Same(string? left, string? right) =>
		string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
