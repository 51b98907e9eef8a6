namespace Vellafen.Drawings.Execution;

using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.swconst;

/// <summary>
/// <para>
/// The shape of a BOM table: its type, its numbering, whether it groups by
/// configuration, and its columns. Distinct from
/// <see cref="TableShape"/>, which keeps a table's origin and column
/// widths: a BOM's position is its placement, behind a document lock
/// nothing can take off, so both the verb that inserts one
/// (<see cref="BomTableEditOps"/>) and the verb that puts a removed one
/// back (<see cref="RemovedBomTableRecovery"/>) build it and lay it on
/// through <see cref="BomTableWriter.Insert"/>. Where no column is wanted
/// this states, one is the way it was taken.
/// </para>
/// <para>
/// Reading back carries no state alongside it. <see cref="BomUpdate"/> is
/// the read-back value, which records only which kind the insert or update
/// hit; the order <paramref name="configuration"/> carries is what's
/// written down afterwards, and what gets logged later in a
/// <see cref="RemovedBom"/>. A shape stands alone, no "was applied?" of
/// its own.
/// </para>
/// </summary>
/// <param name="BomType">
/// parts only, top level only, or indented, as SolidWorks names it.
/// </param>
/// <param name="Numbering">none, flat or detailed item numbering.</param>
/// <param name="DetailedCutList">
/// whether a cutlist BOM groups sheet metal parts by configuration.
/// </param>
/// <param name="Columns">
/// the headed columns, in order; nothing stated is no columns.
/// </param>
internal sealed record BomTableShape(
	swBomType_e BomType,
	swNumberingType_e Numbering,
	bool DetailedCutList,
	IReadOnlyList<BomColumnWant> Columns)
{
	/// <summary>
	/// Both "top_level" and this spelling parse to the same SolidWorks type; BomKindOf only ever
	/// writes back "top_level".
	/// </summary>
	private const string TopLevelOnlyAlias = "top_level_only";

	/// <summary>
	/// Returned to the caller as the columns' source whenever a removed BOM is restored, whatever
	/// the request held.
	/// </summary>
	public const string RestoredAsItWas = "put back as it was removed: the same type, columns, column widths and place, and whatever it overlapped then";

	private const string AskedShapeNotUsed = " (the columns, place or numbering this call asked for were not used; a removed BOM comes back as it was)";

	/// <summary>
	/// A plan's shape always starts with no columns; the plan's ColumnTablePlan supplies them
	/// afterwards.
	/// </summary>
	private static readonly IReadOnlyList<BomColumnWant> NoColumns = Array.Empty<BomColumnWant>();

	/// <summary>
	/// <para>
	/// The type shape two arrivals decode the same way: a table's own
	/// insert (a place, a kind and a standard's columns) and winning a
	/// removed BOM back (what was, whatever else rode in). Where the
	/// wrote one down taking the rest from the prompt, and where it
	/// wrote none the standard's own columns and the parser's usual
	/// kind: one rule for one answer, no matter the path. The model's
	/// other place for the kind, the <c>BomType</c> the placement
	/// carries, follows from it the way a table's own insert takes it
	/// from its <c>Placement</c>.
	/// </para>
	/// <para>
	/// What the remembered name un-annotates afterwards is no part of
	/// it (<see cref="Supplied.Text"/>): every arrival clears it, since
	/// what never lived anywhere has nothing to name. Nor the
	/// position the prompt gave, which is a placement too, a borderless
	/// table's, but a BOM's coordinates sit behind a lock nothing
	/// answers to; ask where a BOM belongs and it stays where it
	/// was.
	/// </para>
	/// </summary>
	public static BomTableShape ForEdit(DrawingEditRequest request, RemovedBom? removed, EditConventions conventions)
	{
		// A removed instance's own shape states what it was before
		// any wrote request can decode, and where a BOM has no wrote
		// separate from the rest of the shape. Nothing removed this
		// session and the standard's.
		if (removed?.Shape is { } atRemoval)
		{
			// A removed BOM comes back with its shape exactly as it was taken, so every requested
			// field (type, numbering, cut-list grouping, columns) is ignored here; ColumnsSource
			// reports that to the caller.
			return atRemoval;
		}
		// A request's type wins over the standard's, and an unrecognised or missing token on both
		// falls to top level only, so a typo never fails the insert.
		var bomType = ParseBomType(request.BomType ?? conventions.BomType, swBomType_e.swBomType_TopLevelOnly);
		// No numbering stated means detailed, never none; any token other than "flat" also parses
		// as detailed.
		var numbering = request.BomNumbering is null
			? swNumberingType_e.swNumberingType_Detailed
			: ParseNumbering(request.BomNumbering);
		var detailedCutList = request.DetailedCutList ?? false;
		// An empty stated list counts as nothing stated, so the standard's columns apply rather
		// than a table with no headed columns.
		var columns = request.BomColumns is { Count: > 0 } requested
			? requested.Select(BomColumnWant.Stated).ToList()
			: BomColumnWant.Of(conventions.BomColumns, conventions.BomForm);
		return new BomTableShape(bomType, numbering, detailedCutList, columns);
	}

	/// <summary>
	/// Where <see cref="ForEdit"/> landed the column list,
	/// <see cref="BomColumnWant"/>'s own vocabulary. Nothing stated
	/// but the standard's holding no column at all is "", not a
	/// reason.
	/// </summary>
	public static string ColumnsSource(DrawingEditRequest request, RemovedBom? removed, EditConventions conventions)
		=> removed is not null
			? RestoredAsItWas + (AsksForAnotherShape(request) ? AskedShapeNotUsed : "")
			: request.BomColumns is { Count: > 0 } ? ""
			: conventions.BomColumns.Count > 0 ? "the columns the standard's assembly drawings carry"
			: "";

	/// <summary>
	/// Any one of these fields being set is enough to note that the caller's asked-for shape was
	/// not used on a removed BOM. The type is left out here because AsksForAnotherKind handles it
	/// separately.
	/// </summary>
	private static bool AsksForAnotherShape(DrawingEditRequest request)
		=> request.BomColumns is { Count: > 0 } || request.Position is not null
			|| request.BomNumbering is not null || request.DetailedCutList.HasValue;

	/// <summary>
	/// Where <see cref="ForEdit"/> will take the kind of
	/// <paramref name="removed"/>: a request that names a different
	/// <see cref="DrawingEditRequest.BomType"/>, whatever its token,
	/// keeps that kind rather than bringing what was removed back, where
	/// every other shape field, a restated column list included, goes
	/// with what was removed after all.
	/// </summary>
	public static bool AsksForAnotherKind(DrawingEditRequest request, BomTableShape removed)
		=> ParseBomType(request.BomType, removed.BomType) != removed.BomType;

	/// <summary>
	/// The shape a typed plan states at its place: its token
	/// vocabularies, under the same fallbacks a wrote request
	/// gets. No standard has words of its own for these two, so the
	/// parser's usual kind and detailed numbering stand for an assembly
	/// sheet's first inserted table, where landing somewhere this pass
	/// the inserted one itself was never at. What a plan does
	/// not pin is the columns, pinned on the
	/// <see cref="ColumnTablePlan"/>, overriding what the inserted one
	/// itself was always inserted with (<see cref="NoColumns"/>, none).
	/// </summary>
	public static BomTableShape ForPlan(BomTablePlan plan)
		=> new(
			ParseBomType(plan.BomType, swBomType_e.swBomType_PartsOnly),
			ParseNumbering(plan.Numbering),
			plan.DetailedCutList ?? false,
			NoColumns);

	/// <summary>
	/// Detailed everywhere but <c>"flat"</c>, and so what an absent
	/// <see cref="DrawingEditRequest.BomNumbering"/> means. A sheet
	/// without one names what it did not say: "none" would read as
	/// told to leave the numbering alone, which no sheet is ever
	/// told.
	/// </summary>
	private static swNumberingType_e ParseNumbering(string token)
		=> BomNumberingKinds.Canonical(token) == "flat" ? swNumberingType_e.swNumberingType_Flat
			: swNumberingType_e.swNumberingType_Detailed;

	/// <summary>
	/// "parts_only", "top_level"/"top_level_only" or "indented" by
	/// <paramref name="fallback"/>: the home form's top level only,
	/// where none of this is stated back.
	/// </summary>
	public static swBomType_e ParseBomType(string? token, swBomType_e fallback)
		=> (token ?? "").Trim().ToLowerInvariant() switch
		{
			"parts_only" => swBomType_e.swBomType_PartsOnly,
			"top_level" or TopLevelOnlyAlias => swBomType_e.swBomType_TopLevelOnly,
			"indented" => swBomType_e.swBomType_Indented,
			_ => fallback,
		};

	/// <summary>
	/// SolidWorks' BOM type as the contract's token,
	/// <see cref="BomKinds"/>' shared spelling for both sheet readers.
	/// </summary>
	public static string BomKindOf(swBomType_e type) => type switch
	{
		swBomType_e.swBomType_PartsOnly => "parts_only",
		swBomType_e.swBomType_Indented => "indented",
		_ => "top_level",
	};

	/// <summary>
	/// SolidWorks' item numbering as the contract's token,
	/// <see cref="BomNumberingKinds"/>' shared spelling.
	/// </summary>
	public static string NumberingKindOf(swNumberingType_e numbering)
		=> numbering == swNumberingType_e.swNumberingType_Flat ? "flat" : "detailed";

	/// <summary>
	/// The type's own words, <see cref="BomKinds"/>', the same words
	/// the columns' labels and the API's own <c>bom_kinds</c> name;
	/// <see cref="NumberingLabel"/> is the numbering's token, already
	/// words.
	/// </summary>
	public string TypeLabel => BomKinds.Words(BomKindOf(BomType));

	/// <summary>
	/// Any numbering but flat reads back as "detailed", matching ParseNumbering's rule that only
	/// "flat" is flat.
	/// </summary>
	public string NumberingLabel => NumberingKindOf(Numbering);

	/// <summary>
	/// One line naming the type, the numbering, the cut-list grouping
	/// and the columns.
	/// </summary>
	public string Describe()
		=> TypeLabel + ", " + NumberingLabel + " numbering"
			+ (DetailedCutList ? ", detailed cut list" : "")
			+ (Columns.Count == 0 ? "" : ", columns " + string.Join(", ", Columns.Select(column => column.Describe())));
}
