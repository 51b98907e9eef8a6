using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Applies the learned document settings — units, decimals, the unit system, and the drafting
/// standard itself with the conventions it carries — to a drawing before it is populated.
/// </summary>
/// <remarks>
/// The units are not incidental: the template's default standard leaves them on the
/// template's own inch setting, so writing them first makes every dimension the tools create
/// come out in the reference's convention, and the model dimensioning that carries
/// dimension_overrides has the same defaults it was learned against rather than a mix of the
/// two. The drafting standard does more than the unit system does. Its conventions — the
/// leading and trailing zero rules most of all — are the difference between a checker reading
/// "conventional ASME digits" and contradicting itself against the sheet notes, and nothing
/// else writes them. A drawing written where every one of those writes refused is a drawing
/// that only looks right where it was built, so the tools stop holding their result up to the
/// standard they were told to follow, and say so when what they wrote did not take.
/// Missing learned keys leave defaults standing; a host that declines a write changes nothing
/// and is reported rather than papered over.
/// </remarks>
public static class DocumentUnitsWriter
{
    private const string UnitsSubject = "document units";
    private const string StandardSubject = "document standard";
    /// <summary>
    /// The arrowhead dimensions are drawn with, per the learned convention. It is applied with
    /// the standard rather than with the unit system: an unfilled arrowhead against ASME's
    /// closed-filled convention is the single finding the learned-only review repeats most, and
    /// it is the one this writes.
    /// </summary>
    private const swArrowStyle_e DimensionArrowStyle = swArrowStyle_e.swCLOSED_ARROWHEAD;
    /// <summary>
    /// Whether tangent edges are drawn, per the learned convention. ASME Y14.2 draws them
    /// removed; the tool's own output declared otherwise, and the review called that a standards
    /// problem on every drawing.
    /// </summary>
    private const swEdgesTangentEdgeDisplay_e TangentEdgeDisplay =
        swEdgesTangentEdgeDisplay_e.swEdgesTangentEdgeDisplayRemoved;
    private const string LearnedStandard = "the learned standard";
    /// <summary>The leading-zero setting written with the drafting standard's conventions.</summary>
    private const int LeadingZeroes = 1;
    /// <summary>The trailing-zero setting written with the drafting standard's conventions.</summary>
    private const int TrailingZeroes = 3;

    public static void Apply(
        IModelDoc2 drawingModelDoc,
        MetadataProfile? metadata,
        string? modelUnits,
        List<string> warnings)
    {
        var ext = drawingModelDoc.Extension;
        if (ext == null) return;
        ApplyUnits(ext, metadata, modelUnits, warnings);
    }

    private static void ApplyUnits(
        IModelDocExtension ext,
        MetadataProfile? metadata,
        string? modelUnits,
        List<string> warnings)
    {
        // Every preference this method sets is written through PreferenceWriter, which reads
        // each one back and keeps the ones that took in one report line per step. Any write
        // re-dimensions already-placed dimensions, and that is the price of writing the units
        // at all, since every new dimension the tools create after this point comes out in the
        // learned convention rather than the template's.
        var subject = new PreferenceWriter(ext, UnitsSubject, warnings);
        try
        {
            // The model is authoritative for its own unit: the reference was measured on CM
            // while its drafting standard declares INCH, so writing the standard's unit over a
            // model in another one put perfectly good dimensions back through the interop twice
            // per replay — what turned 0.25 into DI 6.349999999 and 0.6 into DI 15.24. The
            // decimals still follow the learned profile, which is what the reference's own
            // issue count was about.
            var linearUnit = metadata?.LinearUnit;
            // A learned unit the vocabulary cannot map falls through to the model's own unit, so
            // an unmapped or missing profile value never leaves the linear unit unwritten while
            // the model states one.
            var wantedUnit = MapLinearUnit(linearUnit).HasValue ? linearUnit : modelUnits;
            var wantedInterop = MapLinearUnit(wantedUnit);
            // The custom unit system is written whenever any unit or decimal setting follows,
            // since a named system would impose its own unit and decimals over the ones written
            // next.
            var writeUnits = wantedInterop.HasValue
                             || metadata?.LinearDecimals != null
                             || metadata?.AngularDecimals != null
                             || metadata?.UsesFractions == true;
            var unitSystem = MapUnitSystem(metadata?.UnitSystem);
            // With nothing learned and no model unit, nothing is written and no report line is
            // added; the template's settings stand.
            if (!writeUnits && unitSystem == null) return;
            if (writeUnits)
                subject.Write(swUserPreferenceIntegerValue_e.swUnitSystem, (int)swUnitSystem_e.swUnitSystem_Custom,
                              "custom unit system");
            else if (unitSystem != null)
                subject.Write(swUserPreferenceIntegerValue_e.swUnitSystem, unitSystem.Value,
                              $"unit system {metadata!.UnitSystem}");
            if (wantedInterop is int wanted)
            {
                // The warning is read before the write, while the document still reports the unit
                // it carried; reading it afterwards would always match.
                WarnWhenACopiedUnitIsOverridden(ext, wanted, wantedUnit, warnings);
                subject.Write(swUserPreferenceIntegerValue_e.swUnitsLinear, wanted, $"linear unit {wantedUnit}");
            }
            if (metadata?.LinearDecimals is { } linearDecimals)
                subject.Write(swUserPreferenceIntegerValue_e.swUnitsLinearDecimalPlaces, linearDecimals,
                              $"linear decimals {linearDecimals}");
            if (metadata?.AngularDecimals is { } angularDecimals)
                subject.Write(swUserPreferenceIntegerValue_e.swUnitsAngularDecimalPlaces, angularDecimals,
                              $"angular decimals {angularDecimals}");
            // A fraction denominator of zero or below is never written, even when fractions are
            // flagged as used.
            if (metadata?.UsesFractions == true
                && metadata.FractionDenominator is { } denominator
                && denominator > 0)
                subject.Write(swUserPreferenceIntegerValue_e.swUnitsLinearFractionDenominator, denominator,
                              $"fraction denominator {denominator}");
            // The headline says where the unit came from: the learned profile when its unit
            // mapped, otherwise the model.
            subject.Report(MapLinearUnit(linearUnit) != null
                ? "document units set from the learned standard"
                : $"document units set from the model, which is dimensioned in {wantedUnit}");
        }
        catch (Exception ex)
        {
            // Any exception leaves earlier successful writes in place but drops their report line,
            // because Report is never reached.
            warnings.Add($"document units could not be applied: {ex.Message} — template defaults stand");
        }
    }

    /// <summary>
    /// Writes the learned drafting standard and the conventions it carries — zero rules,
    /// arrowheads and tangent-edge display. The changed-standard flag is the writer's own
    /// report that something had to follow.
    /// </summary>
    public static void ApplyDraftingStandard(
        IModelDoc2 drawingModelDoc, string? statedStandard, List<string> warnings)
        => ApplyDraftingStandard(drawingModelDoc, statedStandard, warnings, true, LearnedStandard);

    /// <summary>
    /// Writes the standard a plan family is normally drawn to when the learned metadata did
    /// not state one, without the conventions — a precedent's own profile never carried zero
    /// rules, and for the synthesized family what is being drawn is exemplar picks, not a
    /// reference. The standard is not a preference the plan writer fills in: left out, the
    /// template's own standard stands, and a family a drawing is normally drawn to is not
    /// the standard the studio gives away when it has learned nothing.
    /// </summary>
    public static void ApplyFamilyDraftingStandard(
        IModelDoc2 drawingModelDoc, string? family, List<string> warnings)
        => ApplyDraftingStandard(drawingModelDoc, family, warnings, false, $"the {family} defaults");

    private static void ApplyDraftingStandard(
        IModelDoc2 drawingModelDoc, string? statedStandard, List<string> warnings,
        bool withItsConventions, string drawnTo)
    {
        var ext = drawingModelDoc.Extension;
        if (ext == null) return;
        // An unnamed or unmapped standard also skips the conventions, so zero rules, arrowheads
        // and tangent edges are never written over a template standard they were not chosen for.
        if (MapDraftingStandard(statedStandard) is not { } wanted)
        {
            warnings.Add("document standard: the learned standard names no drafting standard, " +
                         "so the template's drafting standard, zero conventions, arrowheads and " +
                         "tangent-edge display were left as they were and were not checked " +
                         "against ASME or ISO");
            return;
        }
        var subject = new PreferenceWriter(ext, StandardSubject, warnings);
        try
        {
            var normalized = Planning.PlanMetaBuilder.NormalizeStandard(statedStandard);
            // The standard is written through BaseDraftingStandard rather than an integer
            // preference, so its result is checked with Holds instead of Write's read-back.
            subject.Holds(BaseDraftingStandard.Write(ext, wanted), $"drafting standard {normalized}");
            // Only the learned-standard path writes the conventions; the family path writes the
            // standard alone.
            if (withItsConventions)
                WriteTheConventions(subject);
            subject.Report($"document standard set from {drawnTo}");
        }
        catch (Exception ex)
        {
            warnings.Add("document standard could not be applied: " +
                         $"{ex.Message} — the template's drafting standard, zero conventions, " +
                         "arrowheads and tangent-edge display stand");
        }
    }

    /// <summary>
    /// The fixed conventions written with the learned drafting standard: leading and trailing
    /// zeros per the standard, closed dimension arrowheads and tangent edges removed.
    /// </summary>
    private static void WriteTheConventions(PreferenceWriter writer)
    {
        // Each convention is written and read back on its own, so one refused setting does not
        // stop the others and each refusal gets its own warning.
        writer.Write(swUserPreferenceIntegerValue_e.swDetailingLeadingZero,
                     LeadingZeroes,
                     "leading zeros per the drafting standard");
        writer.Write(swUserPreferenceIntegerValue_e.swDetailingDimTrailingZero,
                     TrailingZeroes,
                     "trailing zeros per the drafting standard");
        writer.Write(swUserPreferenceIntegerValue_e.swDetailingArrowStyleForDimensions,
                     (int)DimensionArrowStyle, "closed dimension arrowheads");
        writer.Write(swUserPreferenceIntegerValue_e.swEdgesTangentEdgeDisplay,
                     (int)TangentEdgeDisplay, "tangent edges removed");
    }

    /// <summary>
    /// Holds the sheet format's printed units declaration against the units the document is being
    /// dimensioned in. A format authored in inches says "UNITS: INCH"; a generated drawing written
    /// in millimetres inherits it while carrying tolerance limits in millimetres too, and a
    /// one-word swap alone would reinterpret every one of them by 25.4x. Those notes are refused
    /// outright and reported; a natural-language declaration is rewritten because that is all it
    /// carries. A declaration the tool does not recognise is left untouched — it may be a model
    /// note that happens to mention a unit. The dimension the reference's authors chose from — UNITS:
    /// MM next to MILLIMETRES — rides on how the studio resolves geometry for a metric sheet, which
    /// is a separate change; this only stops the two declarations from disagreeing. Runs after every
    /// generated view is laid down, when the title block is on the sheet and its notes are live.
    /// </summary>
    public static void ReconcileSheetUnitsDeclaration(IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        // Only a resolved kind reconciles: the drawing's ConversionFactor treats anything
        // unrecognised as inches, so treating Unknown as Inch rewrote the declaration on
        // every such sheet and checked it against whatever the template happened to declare,
        // which turned the sentinel's whole point — that nothing had been read — into a
        // consequence nobody was shown.
        var wanted = ReadLinearUnit(drawingModelDoc);
        // Unknown returns before touching any note, so an unreadable unit never rewrites or flags
        // a declaration.
        if (wanted == LinearUnitKind.Unknown) return;
        try
        {
            // A document that is not a drawing, or has no sheet view or notes, is left without any
            // warning.
            if (drawingModelDoc as IDrawingDoc is not { } drawing) return;
            if (DrawingViewWalk.SheetView(drawing, null) is not { } view) return;
            if (view.GetNotes() is not object[] notesArray) return;
            foreach (var o in notesArray)
            {
                if (o is not INote note) continue;
                string? text;
                // A note whose text cannot be read is skipped; the rest are still checked.
                try { text = note.GetText(); } catch { continue; }
                var reconciled = UnitsDeclarationReconciler.TryReconcile(text, wanted,
                    out var fixedText, out var conversionBlocked);
                var declaredUnit = UnitsDeclarationReconciler.DeclaredUnit(text);
                var dimensionedAs = LinearUnitVocabulary.SheetDeclaration(wanted);
                // A blocked conversion is reported and never written, checked before the
                // reconciled flag so a note carrying limits is never rewritten.
                if (conversionBlocked)
                {
                    warnings.Add(
                        $"UNITS CONFLICT: the sheet format declares '{declaredUnit}' and carries tolerance " +
                        $"limits in that unit, but the drawing is dimensioned in {dimensionedAs}. Swapping the " +
                        $"word alone would reinterpret every limit by 25.4x, so the note was left untouched — " +
                        $"fix the document units or the template before releasing this drawing");
                    continue;
                }
                if (!reconciled) continue;
                var corrected = false;
                // SetText's false result and an exception both count as refused, and both lead to
                // the do-not-release warning.
                try { corrected = note.SetText(fixedText!); } catch { /* host refused the write */ }
                warnings.Add(corrected
                    ? $"sheet format declared '{declaredUnit}' but the drawing is dimensioned in " +
                      $"{dimensionedAs} — the units note was corrected to {dimensionedAs}"
                    : $"UNITS CONFLICT: the sheet format declares '{declaredUnit}' but every dimension on " +
                      $"this drawing is in {dimensionedAs}, and the format note refused rewriting — do not " +
                      $"release this drawing until the units note is fixed");
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"units declaration could not be verified against the sheet format: {ex.Message}");
        }
    }

    /// <summary>
    /// The unit the drawing is being dimensioned in, read before any view is laid down — the same
    /// value the style profile is expressed in. Reads nothing when the host will not answer.
    /// </summary>
    public static LinearUnitKind ReadLinearUnit(IModelDoc2 drawingModelDoc)
    {
        try
        {
            // Any failure reading the unit, including a missing extension, yields Unknown rather
            // than throwing to the caller.
            return drawingModelDoc.Extension is { } ext
                ? ReadLinearUnit(ext)
                : LinearUnitKind.Unknown;
        }
        catch
        {
            return LinearUnitKind.Unknown;
        }
    }

    private static LinearUnitKind ReadLinearUnit(IModelDocExtension ext)
    {
        try
        {
            return LinearUnitVocabulary.Kind(
                ext.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsLinear, 0));
        }
        catch
        {
            return LinearUnitKind.Unknown;
        }
    }

    /// <summary>
    /// Warns when the document being built already carries a linear unit — the template's, or a
    /// dimension carried from the reference on the empty-reference path. The reference's UNITS:
    /// <paramref name="wantedName"/> declaration is honoured, so a drawing whose copied dimensions
    /// are in another unit says so out loud rather than reading perfectly.
    /// </summary>
    private static void WarnWhenACopiedUnitIsOverridden(
        IModelDocExtension ext, int wantedInterop, string? wantedName, List<string> warnings)
    {
        var actual = ReadLinearUnit(ext);
        var wanted = LinearUnitVocabulary.Kind(wantedInterop);
        // No warning when either side is unreadable; only two known, different units count as a
        // conflict.
        if (actual == LinearUnitKind.Unknown || wanted == LinearUnitKind.Unknown) return;
        if (actual == wanted) return;
        warnings.Add($"{UnitsSubject}: the reference's copied style dimensions in " +
                     $"{LinearUnitVocabulary.SheetDeclaration(actual)?.ToLowerInvariant()} and this drawing is " +
                     $"dimensioned in {wantedName} — the drawing's own unit stands and the copied one is not replayed");
    }

    private static int? MapUnitSystem(string? learnedName)
        => Enum.TryParse<swUnitSystem_e>(learnedName, ignoreCase: true, out var value) ? (int)value : null;

    /// <summary>
    /// The learned standard, reduced to one of the detailing standards the host reports
    /// real conventions for. Anything the host itself would not recognise is left alone.
    /// </summary>
    private static swDetailingStandard_e? MapDraftingStandard(string? learnedStandard)
        => string.IsNullOrWhiteSpace(learnedStandard)
            ? null
            : Planning.PlanMetaBuilder.NormalizeStandard(learnedStandard) switch
            {
                "ASME" => swDetailingStandard_e.swDetailingStandardANSI,
                "ISO" => swDetailingStandard_e.swDetailingStandardISO,
                "DIN" => swDetailingStandard_e.swDetailingStandardDIN,
                "JIS" => swDetailingStandard_e.swDetailingStandardJIS,
                "GB" => swDetailingStandard_e.swDetailingStandardGB,
                _ => null,
            };

    private static int? MapLinearUnit(string? name) => LinearUnitVocabulary.LengthUnit(name);

    /// <summary>
    /// Reports what a document-standard pass did: each held write, each one the host
    /// declined, and the holds read back, so a host that declined a write is never reported
    /// as holding the drawing to its standard.
    /// </summary>
    private sealed class PreferenceWriter
    {
        private readonly IModelDocExtension _ext;
        private readonly string _subject;
        private readonly List<string> _warnings;
        private readonly List<string> _applied = new();

        public PreferenceWriter(IModelDocExtension ext, string subject, List<string> warnings)
        {
            _ext = ext;
            _subject = subject;
            _warnings = warnings;
        }

        /// <summary>Records a write the host's own result says it holds — the standard has no
        /// integer setter, so it answers its write with where it is actually standing.</summary>
        public void Holds(BaseStandardWrite written, string label)
        {
            // A standard write that did not hold is warned about with both the reported and wanted
            // values, and never enters the applied list.
            if (written.Held) _applied.Add(label);
            else _warnings.Add(
                $"{_subject}: {label} did not take — the document reports {written.Read} where " +
                $"{(int)written.Wanted} was written");
        }

        public void Write(swUserPreferenceIntegerValue_e preference, int value, string label)
        {
            // A false return from the setter is reported as a refusal and not read back.
            if (!_ext.SetUserPreferenceInteger((int)preference, 0, value))
            {
                _warnings.Add($"{_subject}: {label} was refused by the host");
                return;
            }
            int read;
            try
            {
                read = _ext.GetUserPreferenceInteger((int)preference, 0);
            }
            catch (Exception ex)
            {
                _warnings.Add($"{_subject}: {label} was accepted but could not be read back " +
                              $"({ex.Message}) — the document may still carry the template's value");
                return;
            }
            // An accepted write whose read-back differs is reported and kept out of the applied
            // list, so the headline lists only settings the document actually holds.
            if (read != value)
            {
                _warnings.Add(
                    $"{_subject}: {label} did not take — the document reports {read} where " +
                    $"{value} was written");
                return;
            }
            _applied.Add(label);
        }

        public void Report(string headline)
        {
            // Nothing is reported when no write held, so an all-refused pass produces only its
            // warnings, never a headline.
            if (_applied.Count > 0) _warnings.Add($"{headline}: {string.Join(", ", _applied)}");
        }
    }
}
