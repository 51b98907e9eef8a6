/*
 * Turns reference layout data into GenerationHints for the drawing generator, and turns geometric
 * tolerance frames into readable text. BuildCommon reads a CommonRules' LayoutPolicy and notes,
 * and BuildForPartType reads a PartTypeRule's layout. Both send each view through ViewHint, which
 * picks a creation method, model view name, scale and parent link from the view's role. Notes are
 * matched to learned anchors by text key. GeometricToleranceFormatter builds frames from parallel
 * lists of symbol codes, diameter flags, values and symbol names, puts tokens into canonical words
 * and joins frames with fixed separators. Its Try methods map recorded words back to SOLIDWORKS
 * interop enum values.
 */
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Converges the two reference schemas into the generator's single contract.
/// Common rules and part-type records are both legacy observable sources; the
/// serialized worker contract is always the common LayoutPolicy.
/// </summary>
public static class GenerationHintsBuilder
{
    /// <summary>
    /// Only authored common rules. Vellafen's product runtime input uses this;
    /// worker-format part records must never make the live native path believe
    /// its job request came from learned references.
    /// </summary>
    public static GenerationHints? BuildCommon(CommonRules? common)
    {
        // Null is returned only when there is neither a policy nor a note. Notes without a policy
        // still give hints, with null sheet fields, confidence 0.5 and notes that have no
        // placement.
        var policy = common?.LayoutPolicy;
        if (policy == null && (common?.Notes == null || common.Notes.Count == 0))
            return null;

        // With no policy, the sheet fields stay null and confidence falls back to 0.5.
        var hints = new GenerationHints
        {
            SheetSizeClass = policy?.SheetSizeClass,
            Orientation = policy?.Orientation,
            Confidence = policy?.Confidence ?? 0.5,
        };
        // Common views pass null bend notes, so HideBendLines is always null on this path.
        foreach (var v in policy?.Views ?? [])
            hints.Views.Add(ViewHint(v, bendNotes: null));

        var revision = policy?.RevisionTable;
        // A non-null revision table implies a non-null policy, which is why the policy!
        // dereference in the initializer holds.
        if (revision != null)
            hints.Tables.Add(new TableGenerationHint
            {
                Type = "revision", Anchored = revision.Anchored,
                AnchorType = revision.AnchorType, Zone = revision.Zone,
                NormalizedPosition = revision.NormalizedPosition,
                Columns = policy!.RevisionTableColumns?.ToList() ?? [],
                Form = policy.RevisionTableForm, Confidence = revision.Confidence,
            });
        // Same shape as the revision table, with "bom" as the Type and the BOM column list and
        // form.
        var bom = policy?.BomTable;
        if (bom != null)
            hints.Tables.Add(new TableGenerationHint
            {
                Type = "bom", Anchored = bom.Anchored, AnchorType = bom.AnchorType,
                Zone = bom.Zone, NormalizedPosition = bom.NormalizedPosition,
                Columns = policy?.BomTableColumns?.ToList() ?? [],
                Form = policy?.BomTableForm, Confidence = bom.Confidence,
            });

        // Zone and position fall back separately. An anchor that has a position but no zone takes
        // its position from the anchor and its zone from the notes block. PlacementSource names
        // only where the position came from.
        foreach (var note in common?.Notes ?? [])
        {
            // Learned anchors carry their own normalized placement. When a note's
            // key has no learned anchor, the notes_block normalized_position is the
            // note BLOCK's anchor frame; use it as the fallback placement. Styling
            // stays anchor-only (a block pool would apply block styling everywhere).
            var anchor = FindAnchor(policy?.NoteAnchors, note.Text);
            // Read once per note. The same block position is the fallback for every note that has
            // no matching anchor.
            var blockPosition = policy?.NotesBlock?.NormalizedPosition;
            hints.Notes.Add(new NoteGenerationHint
            {
                Text = note.Text,
                Zone = anchor?.Zone ?? policy?.NotesBlock?.Zone,
                NormalizedPosition = anchor?.NormalizedPosition ?? blockPosition,
                PlacementSource = anchor != null ? "learned_anchor"
                    : blockPosition != null ? "notes_block" : null,
                Route = anchor?.Route,
                Color = anchor?.Color,
                AppliesTo = note.AppliesTo?.ToList() ?? [],
                Confidence = note.Confidence,
            });
        }
        // The returned hints are a new object. The lists are copied with ToList, so later edits to
        // the policy do not reach them.
        return hints;
    }


    /// <summary>The longest learned key that the current note starts with or
    /// extends (partial copies and values that grew since observation).
    /// Deterministic: longest key wins the tie.</summary>
    private static NoteAnchorRule? FindAnchor(IEnumerable<NoteAnchorRule>? anchors, string noteText)
    {
        // An empty key returns null before any anchor is looked at, so a note whose key comes out
        // empty never gets a learned anchor.
        var key = LayoutPolicyBuilder.NoteTextKey(noteText);
        if (key.Length == 0 || anchors == null) return null;
        // Matching works in both directions and ignores case. With note key "ABC" and anchors
        // "AB", "ABCD" and "X", both "AB" and "ABCD" match and "ABCD" wins by length.
        // OrderByDescending is stable, so between equal-length keys the first one in input order
        // is kept.
        return anchors
            .Where(a => !string.IsNullOrEmpty(a.TextKey))
            .Where(a => key.StartsWith(a.TextKey, System.StringComparison.OrdinalIgnoreCase)
                     || a.TextKey.StartsWith(key, System.StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => a.TextKey.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Legacy part-record statistics. These are diagnostic/ancestor facts, not the
    /// live request and not acceptance truth.
    /// </summary>
    public static GenerationHints? BuildForPartType(PartTypeRule? rule)
    {
        // Null is returned when the layout is missing or has no views. Unlike BuildCommon, this
        // path produces no tables or notes.
        var layout = rule?.Layout;
        if (layout == null || layout.Views.Count == 0) return null;

        // Confidence comes straight from the layout, with no 0.5 default.
        var hints = new GenerationHints
        {
            SheetSizeClass = layout.SheetSizeClass,
            Orientation = layout.Orientation,
            Confidence = layout.Confidence,
        };
        // The rule's bend notes are passed to every view, but ViewHint uses them only for the
        // flat_pattern role.
        foreach (var v in layout.Views)
            hints.Views.Add(ViewHint(v, rule!.BendNotes));

        return hints;
    }

    /// <summary>
    /// Maps one ViewLayoutRule to a ViewGenerationHint. The role decides the creation method,
    /// whether a model view name is sent, and whether the parent link and section label are kept.
    /// </summary>
    private static ViewGenerationHint ViewHint(
        ViewLayoutRule v, BendNoteRule? bendNotes)
    {
        // A null role becomes "". It then matches no named case in CreateMethodFor and is not
        // chainable, so it is treated as a plain model view.
        var role = v.Role ?? "";
        // relative_to is "<View> <relation>" ("Top above", "Front right").
        var (parentRole, direction) = ParseRelativeTo(v.RelativeTo);
        // The role is tested before the source view kind. A "section" whose source kind is
        // "projected" still gets the section method.
        var createWith = CreateMethodFor(role, v.SourceViewKind);
        // Only section, detail and auxiliary are chainable. They are the roles that keep
        // ParentRole, Direction and the label as SectionLabelFormat.
        var chainable = role is "section" or "detail" or "auxiliary";
        // ScaleDecimal is checked case-insensitively, so "Custom" keeps the decimal and "sheet"
        // drops it. HideBendLines is only ever false or null, never true: it is false for a flat
        // pattern whose bend notes are required and null in every other case.
        return new ViewGenerationHint
        {
            Role = role,
            CreateWith = createWith,
            // Chain views orient from their parent, never from the learned label.
            ModelViewName = chainable ? null : (v.OrientationName ?? DefaultModelViewName(role)),
            Exploded = v.Exploded,
            NormalizedCenter = v.NormalizedCenter,
            Zone = string.IsNullOrEmpty(v.Zone) ? null : v.Zone,
            ScaleMode = v.ScaleMode,
            // A decimal ships ONLY under "custom" mode; every other mode keeps the
            // absolute-scale roundtrip.
            ScaleDecimal = string.Equals(v.ScaleMode, "custom",
                    System.StringComparison.OrdinalIgnoreCase)
                ? v.ScaleDecimal : null,
            DisplayMode = v.DisplayMode,
            EdgesInShadedMode = v.EdgesInShadedMode,
            // Section labels and anchors are per-part facts.
            SectionLabelFormat = chainable ? v.Label : null,
            ParentRole = chainable ? parentRole : null,
            Direction = chainable ? direction : null,
            // Flat pattern composites: the public API needs the configuration
            // (CreateFlatPatternViewFromModelView3) and the bend policy.
            ConfigName = role == "flat_pattern" ? v.ReferencedConfiguration : null,
            // Bend lines stay visible where the part requires bend notes. NULL when
            // no requirement was observed — "nothing to enforce" has no truth value.
            HideBendLines = role == "flat_pattern" && bendNotes?.Required == true
                ? false : (bool?)null,
            SourceCount = v.SourceCount,
            Confidence = v.Confidence,
            Variability = v.Variability,
        };
    }

    /// <summary>
    /// Learned layouts use raw SOLIDWORKS view-kind facts. Aces is a service
    /// below Shaper; it must ask for a concrete SOLIDWORKS materialization, not
    /// for the normalized role vocabulary that Shaper directed it to use.
    /// </summary>
    private static string CreateMethodFor(string role, string? sourceViewKind) => role switch
    {
        "flat_pattern" => "CreateFlatPatternViewFromModelView3",
        "section" => "CreateSectionViewAt5",
        "detail" => "CreateDetailViewAt4",
        "auxiliary" => "CreateAuxiliaryViewAt2",
        _ when string.Equals(sourceViewKind, "projected",
            System.StringComparison.OrdinalIgnoreCase) => "CreateUnfoldedViewAt3",
        _ => "CreateDrawViewFromModelView3",
    };

    /// <summary>
    /// Used only for non-chainable views that have no recorded OrientationName.
    /// </summary>
    private static string DefaultModelViewName(string role)
        => DrawingAddViewKinds.NamedOrientation(role);

    /// <summary>"Top above" -> ("Top", "above"); a lone relation -> (null, relation).</summary>
    private static (string? parentRole, string? direction) ParseRelativeTo(string? relativeTo)
    {
        // An empty or whitespace-only value yields no parent and no direction.
        if (string.IsNullOrWhiteSpace(relativeTo)) return (null, null);
        // The split is at the first space, so "Front upper right" gives ("Front", "upper right"),
        // and "Top  above" gives ("Top", "above") after trimming.
        var i = relativeTo.IndexOf(' ');
        // A leading space or a lone trailing space means there is no usable parent. For example
        // "Top " gives (null, "Top ") and " above" gives (null, " above"), both returned
        // untrimmed.
        return i <= 0 || i >= relativeTo.Length - 1
            ? (null, relativeTo)
            : (relativeTo[..i].Trim(), relativeTo[(i + 1)..].Trim());
    }
}

/// <summary>
/// Reads, normalizes and composes geometric tolerance frames as readable text.
/// </summary>
public static class GeometricToleranceFormatter
{
    /// <summary>
    /// Separates segments inside one frame, for example characteristic, tolerance and datums.
    /// </summary>
    public const string FrameSeparator = " | ";
    /// <summary>
    /// Separates whole frames when Compose joins several frames into one string.
    /// </summary>
    public const string CompositeSeparator = " // ";
    public const string DiameterPrefix = "Ø";

    /// <summary>
    /// Symbol codes and symbol names share these slot indexes: 0 is the characteristic, 1 and 2 are
    /// the tolerance modifiers, and 3 to 5 are the datum modifiers.
    /// </summary>
    private const int CharacteristicSlot = 0;
    private const int ToleranceModifierSlot = 1;
    private const int SecondToleranceModifierSlot = 2;
    private const int FirstDatumModifierSlot = 3;
    /// <summary>
    /// Values use their own indexing: 0 and 1 are the tolerances and 2 to 4 are the datum labels.
    /// That is why this slot repeats the number of a symbol slot.
    /// </summary>
    private const int FirstDatumValueSlot = 2;
    private const int DatumCount = 3;

    /// <summary>
    /// Strips the interop enum prefixes, so a member name of the form swGcsX or swMcX becomes the
    /// bare token X that Words can look up.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex EnumPrefix =
        new("^sw(?:Gcs|Mc|Ms)", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Removes one leading alphanumeric run and its dash. "LIB-FLAT" becomes "FLAT", and "A-B-C"
    /// becomes "B-C".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LibraryPrefix =
        new("^[A-Za-z0-9]+-", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Composed word for each token; unknown extension symbols survive as code.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Words =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["SYMMETRY"] = "symmetry", ["STRAIGHT"] = "straightness",
            ["FLAT"] = "flatness", ["ROUND"] = "circularity", ["CYL"] = "cylindricity",
            ["LINEPROF"] = "profile of a line", ["SURFPROF"] = "profile of a surface",
            ["ANG"] = "angularity", ["PERP"] = "perpendicularity",
            ["PARALLEL"] = "parallelism", ["POSITION"] = "position", ["CONC"] = "concentricity",
            ["CIRCRUNOUT"] = "circular runout", ["TOTALRUNOUT"] = "total runout",
            ["CIRCOPENRUNOUT"] = "circular runout open", ["TOTALOPENRUNOUT"] = "total runout open",
            ["UBUTTON"] = "unequally disposed profile", ["SQUARE"] = "square",
            ["MMC"] = "MMC", ["LMC"] = "LMC", ["RFS"] = "RFS",
            ["PROJTOLZONE"] = "projected tolerance zone", ["DIA"] = "diameter",
            ["DIAM"] = "diameter", ["SPHDIA"] = "spherical diameter", ["RAD"] = "radius",
            ["SPHRAD"] = "spherical radius", ["REF"] = "reference",
            ["ARCLEN"] = "arc length", ["ANGULAR"] = "angularity", ["CIRC"] = "circularity",
            ["LPROF"] = "profile of a line", ["SPROF"] = "profile of a surface",
            ["PARA"] = "parallelism", ["POSI"] = "position",
            ["SRUN"] = "circular runout", ["SORUN"] = "circular runout open",
            ["TRUN"] = "total runout", ["TORUN"] = "total runout open",
            ["FMC"] = "RFS", ["PTZ"] = "projected tolerance zone",
            ["FREES"] = "free state", ["TANP"] = "tangent plane",
        };

    /// <summary>Builds a frame from recorded symbol codes, diameter flags, values and symbol names.</summary>
    public static GeometricToleranceFrame BuildFrame(
        IReadOnlyList<int>? symbolCodes, IReadOnlyList<bool>? diameterFlags,
        IReadOnlyList<string?>? values, IReadOnlyList<string?>? symbolNames)
    {
        // Only the first code is checked. If it is not a characteristic code, the whole code list
        // is dropped and every slot, modifiers included, is read from the names instead.
        var codes = HasExpectedCodeLayout(symbolCodes) ? symbolCodes : null;
        var frame = new GeometricToleranceFrame
        {
            Characteristic = Characteristic(codes, symbolNames),
            Tolerance = ValueAt(values, 0),
            SecondTolerance = ValueAt(values, 1),
            ToleranceModifier = Modifier(codes, symbolNames, ToleranceModifierSlot),
            SecondToleranceModifier = Modifier(codes, symbolNames, SecondToleranceModifierSlot),
            ToleranceIsDiameter = FlagAt(diameterFlags, 0),
            SecondToleranceIsDiameter = FlagAt(diameterFlags, 1),
        };
        // Datums with a blank or missing label are skipped, but each datum that is kept still
        // records its slot position as Order. A frame with labels only in slots 2 and 4 gets
        // datums with Order 1 and 3.
        for (var i = 0; i < DatumCount; i++)
        {
            var label = ValueAt(values, FirstDatumValueSlot + i);
            if (label != null)
                frame.Datums.Add(new GeometricToleranceDatum
                {
                    Order = i + 1,
                    Label = label,
                    Modifier = Modifier(codes, symbolNames, FirstDatumModifierSlot + i),
                });
        }
        // Text is composed from the frame's own fields after the datums are added, so it always
        // matches the finished frame.
        frame.Text = ComposeFrame(frame);
        return frame;
    }

    public static bool TryCharacteristic(string? recorded, out swGtolGeomCharSymbol_e symbol)
        => TrySymbol(recorded, out symbol);

    /// <summary>An empty condition means "none" and is accepted.</summary>
    public static bool TryCondition(string? recorded, out swGtolMatCondition_e condition)
    {
        // Whitespace counts as empty here, because Clean turns it into null.
        if (Clean(recorded) != null)
            return TrySymbol(recorded, out condition);
        // TrySymbol can never return swMcNONE, because Readable gives null for the NONE token.
        // Empty input is therefore mapped to it directly.
        condition = swGtolMatCondition_e.swMcNONE;
        return true;
    }

    /// <summary>Normalized copy of a frame: words for tokens, trimmed values, datums in order.</summary>
    public static GeometricToleranceFrame Canonical(GeometricToleranceFrame frame)
    {
        // Tokens go through Word, not Readable. Unknown tokens keep their case, and "NONE" stays
        // as text instead of becoming null.
        var canonical = new GeometricToleranceFrame
        {
            Characteristic = Word(frame.Characteristic),
            Tolerance = Clean(frame.Tolerance),
            ToleranceModifier = Word(frame.ToleranceModifier),
            ToleranceIsDiameter = frame.ToleranceIsDiameter,
            SecondTolerance = Clean(frame.SecondTolerance),
            SecondToleranceModifier = Word(frame.SecondToleranceModifier),
            SecondToleranceIsDiameter = frame.SecondToleranceIsDiameter,
            Composite = frame.Composite,
        };
        // Datums are sorted by Order and their labels are trimmed, so two frames that differ only
        // in datum order or padding compose to the same Text.
        canonical.Datums = frame.Datums
            .OrderBy(datum => datum.Order)
            .Select(datum => new GeometricToleranceDatum
            {
                Order = datum.Order,
                Label = datum.Label.Trim(),
                Modifier = Word(datum.Modifier),
            })
            .ToList();
        // Text is rebuilt from the normalized fields, and any Text on the input frame is ignored.
        canonical.Text = ComposeFrame(canonical);
        return canonical;
    }

    /// <summary>
    /// Both the recorded token and every enum member are reduced to the same readable word before
    /// comparing. "FLAT" and "flatness" both match whichever member reads as "flatness". When two
    /// members read the same, the first in GetValues order wins.
    /// </summary>
    private static bool TrySymbol<T>(string? recorded, out T symbol) where T : struct, System.Enum
    {
        symbol = default;
        var word = Word(recorded);
        if (word == null) return false;
        foreach (var value in System.Enum.GetValues<T>())
        {
            if (string.Equals(Readable(EnumToken(value.ToString())), word,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                symbol = value;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike Readable, unknown tokens keep their case and "NONE" is not turned into null.
    /// </summary>
    private static string? Word(string? recorded)
    {
        var cleaned = Clean(recorded);
        if (cleaned == null) return null;
        return Words.TryGetValue(cleaned, out var word) ? word : cleaned;
    }

    /// <summary>
    /// Modifiers are not checked, so a frame holding only a tolerance modifier still counts as
    /// empty.
    /// </summary>
    public static bool IsEmpty(GeometricToleranceFrame frame)
        => frame.Characteristic == null
           && string.IsNullOrEmpty(frame.Tolerance)
           && string.IsNullOrEmpty(frame.SecondTolerance)
           && frame.Datums.Count == 0;

    /// <summary>
    /// An empty or null list fails, which makes BuildFrame fall back to symbol names.
    /// </summary>
    public static bool HasExpectedCodeLayout(IReadOnlyList<int>? symbolCodes)
        => symbolCodes != null && symbolCodes.Count > 0 && IsGeometricCharacteristic(symbolCodes[0]);

    /// <summary>
    /// Example: characteristic "position", tolerance "0.1" with diameter true and modifier "MMC",
    /// and datums A, then B with modifier "MMC", compose to "POSITION | Ø0.1 (MMC) | A | B (MMC)".
    /// A frame with nothing in it returns null.
    /// </summary>
    public static string? ComposeFrame(GeometricToleranceFrame frame)
    {
        var segments = new List<string>();
        if (frame.Characteristic != null)
            segments.Add(frame.Characteristic.ToUpperInvariant());
        var tolerance = ToleranceSegment(frame.Tolerance, frame.ToleranceIsDiameter, frame.ToleranceModifier);
        if (tolerance != null)
            segments.Add(tolerance);
        var secondTolerance = ToleranceSegment(frame.SecondTolerance, frame.SecondToleranceIsDiameter, frame.SecondToleranceModifier);
        if (secondTolerance != null)
            segments.Add(secondTolerance);
        foreach (var datum in frame.Datums.OrderBy(d => d.Order))
            segments.Add(datum.Modifier == null ? datum.Label : datum.Label + " (" + datum.Modifier + ")");
        return segments.Count == 0 ? null : string.Join(FrameSeparator, segments);
    }

    public static string? Compose(IEnumerable<GeometricToleranceFrame> frames, string? prefix, string? suffix)
    {
        // A frame's stored Text is preferred over recomposing it, and empty results are skipped so
        // no separator is doubled.
        var text = string.Join(CompositeSeparator, frames
            .Select(f => f.Text ?? ComposeFrame(f))
            .Where(t => !string.IsNullOrEmpty(t)));
        // When no frame gives text, the prefix and suffix are dropped too and the result is null.
        if (string.IsNullOrEmpty(text)) return null;
        var before = Clean(prefix);
        var after = Clean(suffix);
        // Prefix and suffix are trimmed and joined with single spaces. Prefix "2X" before
        // "POSITION | Ø0.1 | A" gives "2X POSITION | Ø0.1 | A".
        if (before != null) text = before + " " + text;
        if (after != null) text = text + " " + after;
        return text;
    }

    public static string? Readable(string? token)
    {
        var cleaned = Clean(token);
        if (cleaned == null) return null;
        // "NONE" in any case means no symbol, so a NONE enum member reads as null.
        if (string.Equals(cleaned, "NONE", System.StringComparison.OrdinalIgnoreCase)) return null;
        // Unknown tokens are uppercased, so a code with no entry in Words still appears in
        // readable form.
        return Words.TryGetValue(cleaned, out var word) ? word : cleaned.ToUpperInvariant();
    }

    /// <summary>Strips angle brackets and a library prefix ("LIB-") from a symbol token.</summary>
    public static string? NormalizeSymbolToken(string? token)
    {
        var cleaned = Clean(token);
        if (cleaned == null) return null;
        // Brackets are removed only from the ends, and the result is trimmed again. "< LIB-FLAT >"
        // becomes "LIB-FLAT".
        cleaned = cleaned.Trim('<', '>').Trim();
        if (cleaned.Length == 0) return null;
        var stripped = LibraryPrefix.Replace(cleaned, "", 1);
        // If removing the prefix leaves nothing, as with "ABC-", the token is kept whole instead
        // of becoming empty.
        return stripped.Length == 0 ? cleaned.ToUpperInvariant() : stripped.ToUpperInvariant();
    }

    private static string? Characteristic(IReadOnlyList<int>? codes, IReadOnlyList<string?>? names)
    {
        // When codes are present, they take priority over the recorded name. A value that is not a
        // defined enum member turns into its number as a string, and Readable passes that number
        // through.
        if (codes != null && codes.Count > CharacteristicSlot && IsGeometricCharacteristic(codes[CharacteristicSlot]))
            return Readable(EnumToken(((swGtolGeomCharSymbol_e)codes[CharacteristicSlot]).ToString()));
        if (names == null || names.Count <= CharacteristicSlot) return null;
        return Readable(NormalizeSymbolToken(names[CharacteristicSlot]));
    }

    private static string? Modifier(IReadOnlyList<int>? codes, IReadOnlyList<string?>? names, int slot)
    {
        // A code outside the material-condition range falls through to the recorded name for the
        // same slot, not to null.
        if (codes != null && slot < codes.Count && IsMaterialCondition(codes[slot]))
            return Readable(EnumToken(((swGtolMatCondition_e)codes[slot]).ToString()));
        if (names == null || slot >= names.Count) return null;
        return Readable(NormalizeSymbolToken(names[slot]));
    }

    /// <summary>
    /// Codes from 12 through 30 count as characteristic codes. This range decides whether a code
    /// list is used at all.
    /// </summary>
    private static bool IsGeometricCharacteristic(int code) => code >= 12 && code <= 30;

    /// <summary>
    /// Codes from 0 through 11 count as material-condition codes for modifier slots.
    /// </summary>
    private static bool IsMaterialCondition(int code) => code >= 0 && code <= 11;

    /// <summary>
    /// Only the first match at the start of the name is removed.
    /// </summary>
    private static string EnumToken(string enumName) => EnumPrefix.Replace(enumName, "", 1);

    private static string? ToleranceSegment(string? value, bool? isDiameter, string? modifier)
    {
        // With no value but a modifier, the segment is the modifier alone in parentheses, for
        // example "(MMC)".
        var cleaned = Clean(value);
        if (cleaned == null)
            return modifier != null ? "(" + modifier + ")" : null;
        // A null diameter flag counts as false, so no Ø is added.
        var text = isDiameter.GetValueOrDefault() ? DiameterPrefix + cleaned : cleaned;
        return modifier != null ? text + " (" + modifier + ")" : text;
    }

    /// <summary>
    /// An index past the end, or a null list, gives null rather than throwing. Short value lists
    /// are normal input.
    /// </summary>
    private static string? ValueAt(IReadOnlyList<string?>? values, int index)
        => values == null || index >= values.Count ? null : Clean(values[index]);

    /// <summary>
    /// Null means the flag was not recorded, which is different from false.
    /// </summary>
    private static bool? FlagAt(IReadOnlyList<bool>? flags, int index)
        => flags == null || index >= flags.Count ? null : flags[index];

    /// <summary>
    /// Every blank-or-whitespace value becomes null, and this is the one place where emptiness is
    /// decided for values, prefixes and tokens.
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
