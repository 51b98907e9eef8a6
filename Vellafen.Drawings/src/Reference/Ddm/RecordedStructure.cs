/*
 * Converts a recorded reference reading (DrawingDocumentModel) into a DrawingStructure, the shape
 * a produced reading is also read into. Of drives the whole path: units and custom properties
 * first, then sheets in index order, views, notes, dimension placements, tables and annotation
 * families, each mapped by a small static helper. Notes must come after views, because a note
 * owned by a view is appended to that view's Notes list, which exists only once the views are in
 * the structure. Reads that were not completed are recorded in IncompleteReads rather than as
 * empty lists or zero counts.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>Projects a reference reading into the drawing structure a produced reading yields.</summary>
public static class RecordedStructure
{
	/// <summary>Builds the structure the reading records about its own read.</summary>
	public static DrawingStructure Of(DrawingDocumentModel reference)
	{
		ArgumentNullException.ThrowIfNull(reference);
		var structure = new DrawingStructure
		{
			File = reference.File,
			Path = reference.Path,
			Units = UnitsOf(reference.Document),
		};

		// Properties go through the same recording routine as produced readings; Linked is
		// nullable, so only an explicit true is passed as linked.
		foreach (var (name, property) in reference.Document.CustomProperties)
			DrawingStructureReader.RecordProperty(structure, name, property.Value, property.Resolved, property.Linked == true);

		// Sheets are ordered by Index so both the sheet list and the projection guess follow sheet
		// order rather than the order in the reading.
		var sheets = reference.Sheets.OrderBy(sheet => sheet.Index).ToList();
		structure.Sheets.AddRange(sheets.Select(SheetOf));
		// The projection comes from the first sheet, in index order, that states FirstAngle;
		// sheets with null, false, true yield DrawingProjections.Of(false), and if no sheet states
		// one the guess stays null instead of defaulting.
		structure.ProjectionGuess = sheets.Select(sheet => sheet.FirstAngle)
			.FirstOrDefault(firstAngle => firstAngle.HasValue) is { } firstAngle
			? DrawingProjections.Of(firstAngle)
			: null;

		structure.Views.AddRange(reference.Views.Select(view => ViewOf(reference, view)));
		foreach (var note in reference.Notes)
			Add(structure, note);
		structure.DimensionPlacements.AddRange(reference.Dimensions.Select(PlacementOf));
		structure.Tables.AddRange(reference.Tables.Select(TableOf));

		AddFamilies(structure, reference.Annotations);

		// A view whose dimensions were not read leaves the dimension set a partial
		// statement; holding back resolved dimensions would have them widened again.
		if (reference.Views.Any(view => reference.UnreadBecause(DdmReadSubjects.Dimensions(view.Name)) is not null))
			Incomplete(structure, "DisplayDimension");

		// The per-view count map is keyed by name, so views with empty names are skipped; if two
		// views share a name, the later view's count replaces the earlier one.
		foreach (var view in structure.Views.Where(view => view.Name.Length > 0))
			structure.DimensionCountByView[view.Name] = view.DimensionCount;

		return structure;
	}

	/// <summary>
	/// Decimal counts pass through NullableInt only when the document recorded them; an absent
	/// value stays null rather than becoming a default.
	/// </summary>
	static DrawingUnits UnitsOf(DdmDocument document) => new()
	{
		LinearUnit = document.LinearUnit,
		LinearDecimals = document.LinearDecimals is { } linearDecimals ? DrawingStructureReader.NullableInt(linearDecimals) : null,
		AngularDecimals = document.AngularDecimals is { } angularDecimals ? DrawingStructureReader.NullableInt(angularDecimals) : null,
		UnitSystem = document.UnitSystem,
	};

	static DrawingSheetInfo SheetOf(DdmSheet sheet)
	{
		// Scale text is written only when Ratio yields a value, so a sheet whose scale cannot form
		// a ratio carries neither ScaleDecimal nor Scale; a width or height that is missing, zero
		// or negative is recorded as null.
		double? ratio = SheetGeometry.Ratio(sheet.ScaleNumerator, sheet.ScaleDenominator);
		return new DrawingSheetInfo
		{
			Name = sheet.Id,
			PaperSize = DrawingStructureReader.PaperSizeNameOf(sheet.PaperSize),
			ScaleDecimal = ratio,
			Scale = ratio is null ? null : SheetGeometry.RatioText(sheet.ScaleNumerator, sheet.ScaleDenominator),
			TemplateName = sheet.TemplateName,
			WidthMeters = sheet.WidthM is > 0 ? sheet.WidthM : null,
			HeightMeters = sheet.HeightM is > 0 ? sheet.HeightM : null,
		};
	}

	static DrawingViewInfo ViewOf(DrawingDocumentModel reference, DdmView view)
	{
		string type = DrawingStructureReader.ViewTypeOf(view.TypeRaw, view.Name, view.OrientationName, view.ReferencedConfiguration, view.IsFlatPattern);
		// The derived count matches reference dimensions to the view by ordinal name and is used
		// only when the view recorded no DimensionCount; a null count with three matching
		// dimensions gives 3.
		int derived = reference.Dimensions.Count(dimension => string.Equals(dimension.View, view.Name, StringComparison.Ordinal));
		return new DrawingViewInfo
		{
			Name = view.Name,
			Sheet = view.Sheet,
			TypeRaw = view.TypeRaw,
			Type = type,
			Label = DrawingReadVocabulary.DependentLabel(type, view.Name),
			Exploded = view.Exploded,
			OrientationName = view.OrientationName,
			ReferencedConfiguration = view.ReferencedConfiguration,
			IsFlatPattern = view.IsFlatPattern,
			Scale = view.ScaleDecimal,
			UseSheetScale = view.UseSheetScale,
			UsesParentScale = view.UseParentScale,
			RefModel = view.RefModel,
			Position = view.PositionM,
			Outline = view.OutlineM,
			DisplayMode = view.DisplayMode,
			EdgesInShadedMode = view.EdgesInShadedMode,
			BaseViewName = view.BaseViewName,
			Alignment = view.Alignment,
			SectionLabels = view.SectionLines.Select(line => line.Label).OfType<string>().Where(label => label.Trim().Length > 0).ToList(),
			SectionLine = view.SectionLines.FirstOrDefault()?.LineM,
			DetailLabels = (view.Detail?.Labels ?? []).Where(label => label.Trim().Length > 0).Select(label => label.Trim()).ToList(),
			DetailCenter = view.Detail?.CenterView,
			DimensionCount = view.DimensionCount ?? derived,
			CosmeticThreadCount = CosmeticThreadsOn(reference, view.Name),
		};
	}

	/// <summary>
	/// Yields null when the CosmeticThread family is incomplete (matched case-insensitively) or
	/// this view's families were unread; otherwise it counts symbols owned by the view with kind
	/// cosmetic_thread, which may legitimately be 0.
	/// </summary>
	static int? CosmeticThreadsOn(DrawingDocumentModel reference, string view)
	{
		// A count that was not read is the absence of the record, never a zero.
		return reference.Annotations.IncompleteFamilies.Contains("CosmeticThread", StringComparer.OrdinalIgnoreCase)
			|| reference.UnreadBecause(DdmReadSubjects.Families(view)) is not null
				? null
				: reference.Annotations.Symbols.Count(symbol =>
					string.Equals(symbol.OwnerView, view, StringComparison.Ordinal)
					&& string.Equals(symbol.Kind, "cosmetic_thread", StringComparison.Ordinal));
	}

	static void Add(DrawingStructure structure, DdmNote note)
	{
		// A blank note contributes nothing at all: no text, no placement and no text style.
		if (string.IsNullOrWhiteSpace(note.Text))
			return;

		string text = note.Text.Trim();
		// A note without an owner view goes to the sheet-level Notes; one whose owner view is not
		// among the views adds no text anywhere but still records its placement and style, and a
		// trimmed text already present is not added twice.
		List<string>? texts = note.OwnerView is null
			? structure.Notes
			: structure.Views.FirstOrDefault(view => string.Equals(view.Name, note.OwnerView, StringComparison.Ordinal))?.Notes;
		if (texts is not null && !texts.Contains(text))
			texts.Add(text);

		// A placement needs at least x and y; any further coordinates are dropped when the
		// placement is built.
		if (note.PositionM is { Length: >= 2 } position)
			structure.NotePlacements.Add(PlacementOf(note, text, position));

		if (note.TextFormat is { } format)
			ViewAnnotationReader.RecordTextStyle(structure, "note", format.TypeFace, ViewAnnotationReader.StyleHeightMm(format.CharHeightMm), format.Bold);
	}

	/// <summary>
	/// HasLeader is true when DetachedLeader returns an attachment and null otherwise, never false;
	/// the owner falls back to the sheet, and a color of zero or less is recorded as null.
	/// </summary>
	static AnnotationPlacement PlacementOf(DdmNote note, string text, double[] position)
	{
		// A leader whose reading could not be made to equal its GetLeaderPointAtIndex
		// calls records no attachment the reconciliation could judge equal to one.
		double[]? leaderAttach = DrawingStructureReader.DetachedLeader(position, note.AttachM);
		return new AnnotationPlacement
		{
			Kind = "note",
			Text = DrawingStructureReader.NoteEvidence(text),
			Position = [position[0], position[1]],
			OwnerView = note.OwnerView ?? note.Sheet,
			HasLeader = leaderAttach is null ? null : true,
			LeaderAttach = leaderAttach,
			Color = note.Color is > 0 ? note.Color : null,
			FormatOwned = note.FormatOwned,
		};
	}

	/// <summary>
	/// The raw type is turned into its swDimensionType_e name, and the system value is converted
	/// from millimeters to meters so it compares with produced placements.
	/// </summary>
	static DimensionPlacement PlacementOf(DdmDimension dimension) => new()
	{
		OwnerView = dimension.View,
		Name = dimension.FullName,
		Type = dimension.TypeRaw is { } type ? SwEnumNames.Of<swDimensionType_e>(type) : null,
		MarkedForDrawing = dimension.MarkedForDrawing,
		IsReference = dimension.IsReference,
		ShowsParenthesis = dimension.ShowParenthesis,
		IsHoleCallout = dimension.IsHoleCallout,
		Value = dimension.Value,
		SystemValue = dimension.SystemValueMm is { } mm ? UnitConvert.MmToMeters(mm) : null,
		Position = dimension.PositionM is { Length: >= 2 } position ? [position[0], position[1]] : null,
		Protocol = dimension.Protocol,
	};

	/// <summary>
	/// Column titles, column types and rows are kept only when at least one cell holds text; when
	/// any row has text, every row is copied whole, including empty ones.
	/// </summary>
	static DrawingTableInfo TableOf(DdmTable table) => new()
	{
		Type = table.Type,
		Title = table.Title,
		TitleVisible = table.TitleVisible,
		RowCount = table.RowCount,
		ColumnCount = table.ColumnCount,
		ColumnTitles = AnyText(table.ColumnTitles) ? table.ColumnTitles.ToList() : [],
		ColumnTypes = AnyText(table.ColumnTypes) ? table.ColumnTypes.ToList() : [],
		Rows = table.Rows.Any(AnyText) ? table.Rows.Select(row => row.ToList()).ToList() : [],
		Position = table.PositionM is { Length: >= 2 } position ? [position[0], position[1]] : null,
		Box = DdmTables.BoxM(table),
		Anchored = table.Anchored,
		AnchorType = table.AnchorType,
		OwnerView = table.OwnerView ?? table.Sheet,
	};

	/// <summary>
	/// Only an empty string counts as no text; a cell holding just whitespace counts as text here.
	/// </summary>
	static bool AnyText(IEnumerable<string> cells) => cells.Any(cell => cell.Length > 0);

	/// <summary>
	/// Family observations are copied unchanged, while text styles go through RecordTextStyle with
	/// their observed counts so they merge with styles recorded from notes.
	/// </summary>
	static void AddFamilies(DrawingStructure structure, DdmAnnotationFamilies families)
	{
		structure.GeometricTolerances.AddRange(families.GeometricTolerances);
		structure.DatumTags.AddRange(families.DatumTags);
		structure.DatumTargets.AddRange(families.DatumTargets);
		structure.DatumOrigins.AddRange(families.DatumOrigins);
		structure.SurfaceFinishes.AddRange(families.SurfaceFinishes);
		structure.WeldSymbols.AddRange(families.WeldSymbols);
		structure.CenterLines.AddRange(families.CenterLines);
		structure.CenterMarkStyles.AddRange(families.CenterMarkStyles);
		structure.HatchStyles.AddRange(families.HatchStyles);
		structure.Symbols.AddRange(families.Symbols);
		foreach (var observation in families.TextStyles)
			ViewAnnotationReader.RecordTextStyle(structure, observation.Kind, observation.TypeFace, observation.HeightMm, observation.Bold, observation.Count);
		// A family whose enumeration or unread read could not be made to state its
		// complete truth is recorded incomplete, so its observations are held out.
		foreach (var family in families.IncompleteFamilies)
			Incomplete(structure, family);
	}

	/// <summary>
	/// Family names are deduplicated case-insensitively, keeping the first spelling recorded.
	/// </summary>
	static void Incomplete(DrawingStructure structure, string family)
	{
		if (!structure.IncompleteReads.Contains(family, StringComparer.OrdinalIgnoreCase))
			structure.IncompleteReads.Add(family);
	}
}
