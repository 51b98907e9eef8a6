using System.Linq;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The title block cells filled from live properties.
/// </summary>
internal static class TitleBlockPlanBuilder
{
    /// <param name="metadata">Learned metadata defaults, such as the mass unit and the date format.</param>
    /// <param name="requested">Caller wording; each non-blank field overrides the property-derived value.</param>
    /// <param name="learnedFields">
    /// Learned frame fields whose name this builder does not map to a fixed slot (Part Name, Project, Commessa,
    /// ...). Carried over from the copied drawing and filled from the model by their own name, so a field the
    /// template asks for but this code has never heard of is still filled rather than left blank.
    /// </param>
    public static TitleBlockPlan Build(ModelContextSummary model, double scale, string sheetSize, DateTime today,
        MetadataProfile? metadata = null, string? company = null, string? drawnBy = null, RequestedTitleBlock? requested = null,
        IReadOnlyList<string>? learnedFields = null,
        string? firstIssue = null,
        DateConvention? dates = null,
        DocumentStyle? copiedStyle = null)
    {
        // A property mapped to the weight slot but with no digit is skipped by StatedMass, so a
        // text-only label never stands in for a stated mass.
        var massProperty = PropertyOf(model, "Weight", "Mass") ?? StatedMass(model);
        var weight = massProperty;
        // A stated weight holding digits but no recognized unit is replaced by the measured mass,
        // formatted the learned way, because a bare number cannot say whether it is kilograms or
        // grams. Without a positive measured mass the stated text is kept as it is.
        if (weight is not null && weight.Any(char.IsDigit) && !MassDisplay.HasRecognizedUnit(weight) && model.MassKg is { } massKg && massKg > 0)
            weight = MassDisplay.FormatCellValue(massKg, metadata);
        // With no stated weight, the measured mass is printed only when the metadata names a mass
        // unit; otherwise the cell stays empty rather than guessing a unit.
        if (weight is null && model.MassKg is { } mass && mass > 0 && Supplied.Text(metadata?.MassUnit) is not null)
            weight = MassDisplay.FormatCellValue(mass, metadata);
        // The drawing's own number has to distinguish it from a sibling SolidWorks renamed with a trailing
        // "(1)", so the model's file name stem is read with that marker removed.
        var modelName = Supplied.Text(model.File);
        // A model with no file name gives no stem, so the drawing number falls back to the part
        // number alone.
        var fileStem = modelName is not null ? Supplied.Text(SanitizeDrawingNumberStem(System.IO.Path.GetFileNameWithoutExtension(modelName))) : null;
        var partNumber = ResolvePartNumber(PropertyOf(model, "PartNumber", "PartNo", "Part No"), fileStem);
        // Property spellings are matched ignoring spaces and case, so "Dwg No" and "DWGNO" find
        // the same property; the first key with a non-blank value wins.
        var drawingNumber = PropertyOf(model, "DrawingNumber", "Drawing No", "DwgNo", "Dwg No", "DWG NO")
            ?? fileStem ?? partNumber;

        // Each identity cell tries caller wording, then the named property, then any property the
        // mapper assigns to that slot, then a supplied default.
        return new TitleBlockPlan
        {
            // Caller wording for an identity field replaces the property read. Blank and unset both read as
            // "no override".
            PartNumber = Supplied.Text(requested?.PartNumber)?.Trim() ?? partNumber,
            Description = Supplied.Text(requested?.Description)?.Trim()
                ?? (PropertyOf(model, "Description", "Title") ?? PropertyNaming(model, TitleBlockSlot.Description)) ?? drawingNumber,
            Material = MaterialOf(model, requested),
            Weight = weight,
            Revision = Supplied.Text(requested?.Revision)?.Trim()
                ?? (PropertyOf(model, "Revision", "Rev") ?? PropertyNaming(model, TitleBlockSlot.Revision)) ?? Supplied.Text(firstIssue),
            DrawnBy = Supplied.Text(requested?.DrawnBy)?.Trim()
                ?? (PropertyOf(model, "DrawnBy", "Drawn By", "Author") ?? PropertyNaming(model, TitleBlockSlot.DrawnBy)) ?? Supplied.Text(drawnBy)?.Trim(),
            Scale = PlanScaleResolver.ScaleDisplay(scale),
            SheetSize = sheetSize,
            DrawingNumber = Supplied.Text(requested?.PartNumber)?.Trim() ?? drawingNumber,
            Finish = Supplied.Text(requested?.Finish)?.Trim()
                ?? (PropertyOf(model, "Finish", "Surface Finish", "Paint", "Paint/Finish", "Coating") ?? PropertyNaming(model, TitleBlockSlot.Finish)),
            Date = (dates ?? DatesOf(model, metadata, today)).Format(today),
            // Blank Company falls through to the given default, then to the model's company property.
            // A caller-named company is this drawing's identity like its part number: it replaces both.
            Company = Supplied.Text(requested?.Company)?.Trim() ?? (string.IsNullOrWhiteSpace(company) ? PropertyOf(model, "Company", "CompanyName", "Organization") : company.Trim()),
            AdditionalFields = WithTheOverallSize(LearnedFieldsFromModel(learnedFields,
                    (keys) => PropertyOf(model, keys)), model, metadata, copiedStyle)
        };
    }

    /// <summary>
    /// The fields with the overall size added. Only a part gets one, measured in the configuration the
    /// drawing shows; an assembly's fields are left as they are.
    /// </summary>
    private static Dictionary<string, string> WithTheOverallSize(Dictionary<string, string> fields, ModelContextSummary model, MetadataProfile? metadata, DocumentStyle? copiedStyle)
    {
        // An assembly gets no overall size cell; only a part's bounding box is measured.
        if (!DrawingDocumentKinds.IsAssembly(model.DocType))
        {
            // The box is taken in the configuration the drawing shows, so a part whose
            // configurations differ in size prints the one that is drawn.
            var size = OverallSizeText.Of(model.AsDrawnIn(model.DrawnConfiguration).BoundingBoxMm, metadata, copiedStyle);
            if (size is not null)
                fields[TitleBlockFieldMapper.PropertyNamed(TitleBlockSlot.OverallSize)] = size;
        }

        return fields;
    }

    /// <summary>The first model property value filling a slot, whatever the company chose to call that field.</summary>
    private static string? PropertyNaming(ModelContextSummary model, TitleBlockSlot slot)
        => ValuesNaming(model, slot).FirstOrDefault();

    /// <summary>
    /// The model's stated mass for the weight slot: the first custom property mapped to that slot whose
    /// value holds a digit.
    /// </summary>
    private static string? StatedMass(ModelContextSummary model)
        => ValuesNaming(model, TitleBlockSlot.Weight).FirstOrDefault(value => value.Any(char.IsDigit));

    /// <summary>
    /// Blank property values are dropped, so a mapped but empty property never hides a later filled
    /// one.
    /// </summary>
    private static IEnumerable<string> ValuesNaming(ModelContextSummary model, TitleBlockSlot slot)
        => model.CustomProperties
            .Where(property => TitleBlockFieldMapper.Map(property.Key) == slot)
            .Select(property => Supplied.Text(property.Value)).OfType<string>();

    /// <summary>An agent's stated material wins; otherwise the model's. A material begins with caller wording like every identity field.</summary>
    internal static string? MaterialOf(ModelContextSummary model, RequestedTitleBlock? requested)
        => Supplied.Text(requested?.Material)?.Trim() ?? (PropertyOf(model, "Material") ?? Supplied.Text(model.Material));
    /// <summary>
    /// Keys are tried in the order given; a key that matches a property with a blank value moves on
    /// to the next key rather than returning blank.
    /// </summary>
    internal static string? PropertyOf(ModelContextSummary model, params string[] keys)
    {
        foreach (var key in keys)
        {
            // Spaces are removed on both sides, so "Part No" matches "PartNo" and "part no" alike.
            var name = model.CustomProperties.Keys.FirstOrDefault(k => string.Equals(k.Replace(" ", ""), key.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
            if (name is not null && !string.IsNullOrWhiteSpace(model.CustomProperties[name])) return model.CustomProperties[name];
        }
        return null;
    }

    /// <summary>
    /// Values for the copied frame's free fields (<paramref name="learnedFields"/>) that <see cref="TitleBlockFieldMapper"/>
    /// does not recognize, read from the model's own properties by their own names.
    /// </summary>
    private static Dictionary<string, string> LearnedFieldsFromModel(IReadOnlyList<string>? learnedFields, Func<string[], string?> read)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null list yields an empty dictionary, which WithTheOverallSize may still add to.
        foreach (var name in learnedFields ?? [])
        {
            var key = Supplied.Text(name)?.Trim();
            // Names the mapper already places in a fixed slot are skipped, so they are not printed
            // twice.
            if (key is null || TitleBlockFieldMapper.Map(key) != TitleBlockSlot.None) continue;
            var value = read([key]);
            // A field the model has no value for is left out rather than written blank.
            if (value is null) continue;
            fields[key] = value;
        }
        return fields;
    }

    /// <summary>
    /// The part number the title block states: the property value, or the file stem when there is no property
    /// value, or when the property value holds a space and the file stem does not.
    /// </summary>
    internal static string? ResolvePartNumber(string? propertyValue, string? fileStem)
    {
        // Both blank gives the stem, which may itself be null.
        if (string.IsNullOrWhiteSpace(propertyValue)) return fileStem;
        if (string.IsNullOrWhiteSpace(fileStem)) return propertyValue;
        // A company's part numbers never carry a space. A name that does is a title the designer typed when the
        // file was named after the company rather than the part, which says nothing about this part's number.
        if (propertyValue.Any(char.IsWhiteSpace) && !fileStem.Any(char.IsWhiteSpace)) return fileStem;
        // When both hold spaces, or neither does, the property value is kept.
        return propertyValue;
    }

    /// <summary>
    /// A copied file name's own sibling marker removed: <c>"bracket - copy (1)"</c> and
    /// <c>"bracket(1)"</c> and <c>"bracket (2)"</c> all read back as <c>"bracket"</c>.
    /// </summary>
    /// <remarks>
    /// Windows names a duplicate <c>"… - copy (n)"</c>, while SolidWorks appends a bare <c>"(n)"</c>. The model's
    /// file stem would otherwise carry that marker into this drawing's number. The name without the marker is the
    /// number; the marker is a sibling's identity, never part of it.
    /// </remarks>
    public static string? SanitizeDrawingNumberStem(string? stem)
    {
        if (string.IsNullOrWhiteSpace(stem)) return stem;

        // Markers can stack, as in "bracket - copy (1) (2)", so the match repeats until none is
        // left at the end.
        var text = stem.Trim();
        while (true)
        {
            // The lazy base keeps as much of the name as the marker leaves, and the anchored end
            // means only a trailing marker is removed; "bracket_copy2" becomes "bracket".
            var match = Regex.Match(text, @"^(?<base>.+?)(\s*\(\d+\)|\s+-\s+copy(\s*\(\d+\))?|[_\s]+copy\s*\d*)$", RegexOptions.IgnoreCase);
            if (!match.Success) break;
            var candidate = match.Groups["base"].Value.TrimEnd();
            // A name that is nothing but a marker is kept as it is rather than emptied.
            if (candidate.Length == 0) break;
            text = candidate;
        }

        return text;
    }

    /// <summary>
    /// Which date convention a sheet prints for <paramref name="model"/>, decided from the dates already printed,
    /// the metadata's date format and the model's property values.
    /// </summary>
    internal static DateConvention DatesOf(ModelContextSummary model, MetadataProfile? metadata, DateTime today,
        DatesPrinted? printed = null, DatingContext? dating = null, string? defaultsDraftingStandard = null)
        => DrawingDateFormat.Decide(new DateEvidence(printed ?? DatesPrinted.None, metadata?.DateFormat, model.CustomProperties.Values)
            {
                Dating = dating ?? DatingContext.None,
                DefaultsDraftingStandard = defaultsDraftingStandard
            }, today);
}
