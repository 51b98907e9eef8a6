using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>
/// Adds a new equation or edits an existing one via <c>IEquationMgr</c>.
/// </summary>
/// <remarks>
/// <para><b>Lookup</b>: the LHS identifier is extracted from each stored equation and compared
/// case-insensitively with the spec's LHS. With no match the equation is added (<c>Add3</c>, then
/// <c>Add2</c>, then <c>Add</c>); with a match the equation at that index is overwritten.</para>
/// <para><b>Silent failure detection</b>: the add methods can fail without throwing. After every
/// mutation the equation count, the stored text and the evaluated value are read back; a mismatch
/// is returned as a <see cref="OperationResult.SilentFailure"/> or an error.</para>
/// </remarks>
public sealed class EquationSetExecutor : FeatureOperatorBase<EquationSpec>
{
    // SolidWorks configuration option that applies an added equation to all configurations.
    private const int SwAllConfigurations = 2;

    /// <summary>
    /// A null document skips the part/assembly and unit checks entirely. The public hook always
    /// passes null, so only document-free checks apply there.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, EquationSpec spec)
    {
        if (doc is not null)
        {
            var isPart = DocumentContext.IsPart(doc);
            var isAsm = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAsm)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly(OperationTags.EquationSet),
                    "Open or activate a Part or Assembly document, then retry.");
            }

            var unitless = RefuseUnitlessMagnitude(doc, spec);
            if (unitless is not null) return unitless;
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Refuses <c>"v" = 12</c> — a bare magnitude with no unit — whenever it cannot be established that
    /// the document means millimetres.
    ///
    /// <para>SolidWorks reads a unit-less value in the document's own unit system, so the identical
    /// input means different things depending on a setting the caller never saw. A unit-carrying
    /// expression (<c>12mm</c>, <c>0.5in</c>) states its unit and is accepted unchanged.</para>
    /// </summary>
    private static PreconditionResult? RefuseUnitlessMagnitude(IModelDoc2 doc, EquationSpec spec)
    {
        if (!EquationInputNormalizer.RightHandSideIsBareMagnitude(spec.Expression)) return null;

        // This returns null when the unit cannot be read, and that case is refused below too.
        var unit = DocumentUnitSystem.ReadLengthUnit(doc);
        if (unit == LinearUnit.Millimeters) return null;

        // A document whose unit cannot be read is refused too; the number is never written on a guess.
        var whatItMeans = unit is { } known
            ? $"this document measures length in {LinearUnits.CanonicalToken(known)}"
            : "this document's length unit could not be read";

        var message =
            $"{OperationTags.EquationSet}: '{spec.Expression}' states a magnitude with no unit, and {whatItMeans}. " +
            $"SolidWorks would read the bare number in the document's units, so the value written would not be the millimetre value every other tool here takes.";

        return PreconditionResult.Fail(
            message,
            $"Write the unit into the expression — '{spec.LhsName ?? "Name"} = 12mm' — or state it in the " +
            $"document's own unit ({LinearUnits.SupportedHints}). A unit-carrying expression is exact in any document.");
    }

    /// <summary>
    /// Public hook that lets the macro path re-check preconditions at execute time without
    /// invoking the protected <see cref="CheckPreconditions"/> from outside the class.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(EquationSpec spec) => CheckPreconditions(null, spec);

    protected override IOperationResult? ValidateSpec(EquationSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.Expression))
        {
            return OperationResult.ValidationFailed("set_equation expression is empty.");
        }
        // This only checks that some '=' exists anywhere. The parser has already located the real
        // assignment.
        if (!spec.Expression.Contains('='))
        {
            return OperationResult.ValidationFailed(
                $"set_equation expression '{spec.Expression}' is not a valid assignment — it must contain '='.");
        }
        // Global and Dimension equations need a quoted left-hand side, so flag those as malformed early.
        if (spec.Kind is EquationKind.Global or EquationKind.Dimension)
        {
            // Raw equations are exempt because they are passed through as written.
            if (!spec.Expression.TrimStart().StartsWith("\"", System.StringComparison.Ordinal))
            {
                return OperationResult.ValidationFailed(
                    $"{OperationTags.EquationSet} '{spec.Kind}' equation must have a quoted left-hand side; got '{spec.Expression}'.");
            }
        }
        return null;
    }

    /// <summary>
    /// Public hook that lets the macro path validate a spec at execute time without invoking
    /// the protected <see cref="ValidateSpec"/> from outside the class.
    /// </summary>
    public IOperationResult? ValidateSpecPublic(EquationSpec spec) => ValidateSpec(spec);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, EquationSpec spec)
    {
        IEquationMgr eqMgr;
        try
        {
            eqMgr = doc.GetEquationMgr();
            if (eqMgr is null)
            {
                return OperationResult.Error(
                    $"This document does not expose an equation manager (GetEquationMgr returned null).");
            }
        }
        catch (System.Exception ex)
        {
            return OperationResult.Error($"GetEquationMgr threw an exception: {ex.Message}");
        }

        // An equation with the same LHS, compared case-insensitively, is overwritten rather than
        // duplicated. An empty LhsName always takes the add path.
        var targetIndex = FindEquationIndexByLhs(eqMgr, spec.LhsName);
        return targetIndex >= 0
            ? EditExisting(eqMgr, spec, targetIndex)
            : AddNew(eqMgr, spec);
    }

    /// <summary>
    /// Adds a brand-new equation, trying each add overload in turn.
    /// </summary>
    private IOperationResult AddNew(IEquationMgr eqMgr, EquationSpec spec)
    {
        // This is -1 when the count cannot be read. In that case growth cannot be confirmed and no
        // undo is registered.
        var countBefore = SafeCount(eqMgr);

        var (newIndex, addError, everyOverloadThrew) =
            EquationAddChain.Run(AddOverloads(eqMgr, spec.Expression), () => SafeCount(eqMgr));

        var countAfter = SafeCount(eqMgr);
        // When the count before was unreadable, a non-negative index from an overload is accepted
        // on its own.
        var grew = newIndex >= 0 && (countBefore < 0 || countAfter > countBefore);
        if (!grew)
        {
            return everyOverloadThrew
                ? OperationResult.Error($"Every IEquationMgr add overload threw while adding '{spec.Expression}' ({addError}).")
                : OperationResult.SilentFailure(
                    $"SolidWorks rejected the equation '{spec.Expression}' ({addError}). " +
                    $"Check that the referenced variable/dimension exists and the right-hand side resolves " +
                    $"(dimension names look like 'D1@Sketch1'; every identifier on BOTH sides must be double-quoted; " +
                    $"global variables must be defined before they are used).");
        }

        // The addition can only be undone and verified when the count was readable before it.
        if (countBefore >= 0)
        {
            // The undo deletes by index, so it is valid only while no other equation has been
            // inserted ahead of this one.
            RegisterRestorePoint(
                $"removal of the added equation #{newIndex + 1} `{spec.Expression}`",
                () =>
                {
                    // The undo reports success only if the count returns exactly to its earlier
                    // value.
                    eqMgr.Delete(newIndex);
                    return SafeCount(eqMgr) == countBefore;
                });
        }

        // Read back what SolidWorks actually stored; the add only counts when the stored expression
        // matches the one submitted.
        var (storedOk, stored) = ReadsBackAs(eqMgr, newIndex, spec.Expression);
        // An empty read-back is treated as unreadable rather than as a mismatch, so it does not
        // fail the add.
        if (stored.Length > 0 && !storedOk)
        {
            return OperationResult.SilentFailure(
                $"SolidWorks stored '{stored}' instead of '{spec.Expression}' (equation #{newIndex + 1}). " +
                $"Re-issue the equation in the form SolidWorks stored it, or rename the left-hand side.");
        }

        // An expression that names a missing variable or leaves the units off can be stored and then
        // evaluate to NaN; surface that instead of reporting success.
        if (EvaluatesToNaN(eqMgr, newIndex))
        {
            return OperationResult.SilentFailure(
                $"SolidWorks accepted '{spec.Expression}' but it does not evaluate to a number " +
                $"(equation #{newIndex + 1}). Every identifier on the right-hand side must be an " +
                $"existing global variable or dimension, and units must be attached to the number (e.g. '50mm').");
        }

        return new OperationResult
        {
            Success = true,
            FeatureName = spec.LhsName,
            FeatureCountDelta = 0,
            UserFacingMessage = $"{KindLabel(spec.Kind)} added: `{spec.Expression}` (equation #{newIndex + 1}).",
            MutationReceipt = ValueReadbackEvidence.Receipt(
                OperationTags.EquationSet,
                "equation",
                new ValueReadback[]
                {
                    new(Target: spec.LhsName, Before: null, After: stored,
                        Expected: spec.Expression)
                }),
        }
        .WithDetail("equationExpression", spec.Expression)
        .WithDetail("equationIndex", newIndex)
        .WithDetail("equationLhs", spec.LhsName)
        .WithDetail("equationAction", "added");
    }

    /// <summary>
    /// The order matters: the richest overload, which applies the equation to all configurations,
    /// is tried first. Index -1 asks for the equation to be appended.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<(string Name, System.Func<int> Attempt)> AddOverloads(
        IEquationMgr eqMgr, string expression) =>
        new (string Name, System.Func<int> Attempt)[]
        {
            ("Add3", () => eqMgr.Add3(-1, expression, true, SwAllConfigurations, null)),
            ("Add2", () => eqMgr.Add2(-1, expression, true)),
            ("Add", () => eqMgr.Add(-1, expression)),
        };

    private static int SafeCount(IEquationMgr eqMgr)
    {
        // This returns -1 on any exception, so callers must treat negative values as unknown.
        try { return eqMgr.GetCount(); } catch { return -1; }
    }

    private IOperationResult EditExisting(IEquationMgr eqMgr, EquationSpec spec, int index)
    {
        var previous = "";
        var previousKnown = false;
        try
        {
            // An empty stored text is treated the same as a failed read.
            previous = eqMgr.get_Equation(index) ?? "";
            previousKnown = previous.Length > 0;
        }
        catch
        {
        }

        // Restoring writes the captured text back. When the current read failed the previous value is
        // unknown and nothing safe can be written back, so no restore point is registered.
        if (previousKnown)
        {
            // The restore point is registered before the write. It then exists even if the write
            // partly applies and then throws.
            RegisterRestorePoint(
                $"equation #{index + 1} back to `{previous}`",
                () =>
                {
                    eqMgr.set_Equation(index, previous);
                    // The restore is confirmed with the same whitespace- and case-insensitive
                    // comparison that ReadsBackAs uses.
                    return string.Equals(
                        Squash(eqMgr.get_Equation(index) ?? ""), Squash(previous), System.StringComparison.OrdinalIgnoreCase);
                });
        }

        try
        {
            eqMgr.set_Equation(index, spec.Expression);
        }
        catch (System.Exception ex)
        {
            return OperationResult.Error(
                $"Failed to update the equation at index {index} to '{spec.Expression}': {ex.Message}");
        }

        // Unlike the add path, an empty read-back here fails the edit.
        var (storedOk, stored) = ReadsBackAs(eqMgr, index, spec.Expression);
        var actualLhs = stored;
        if (!storedOk)
        {
            return OperationResult.Error(
                $"SolidWorks did not accept the equation '{spec.Expression}' " +
                $"(equation #{index + 1} still reads '{actualLhs}'). " +
                $"Verify the right-hand side resolves and the referenced names exist.");
        }

        if (EvaluatesToNaN(eqMgr, index))
        {
            return OperationResult.Error(
                $"SolidWorks stored '{spec.Expression}' but it does not evaluate to a number " +
                $"(equation #{index + 1}). Verify the right-hand side resolves and the referenced " +
                $"names exist.");
        }

        return new OperationResult
        {
            Success = true,
            FeatureName = spec.LhsName,
            FeatureCountDelta = 0,
            UserFacingMessage = $"{KindLabel(spec.Kind)} updated: `{previous}` → `{spec.Expression}` (equation #{index + 1}).",
            // The read-back is what SolidWorks now stores at this index, compared against the submitted
            // expression, so the model can verify the edit from the receipt alone.
            MutationReceipt = ValueReadbackEvidence.Receipt(
                OperationTags.EquationSet,
                "equation",
                new ValueReadback[]
                {
                    new(Target: spec.LhsName,
                        Before: previous,
                        After: actualLhs,
                        Expected: spec.Expression),
                }),
        }
        .WithDetail("equationExpression", spec.Expression)
        .WithDetail("equationIndex", index)
        .WithDetail("equationLhs", spec.LhsName)
        .WithDetail("previousExpression", previous)
        .WithDetail("equationAction", "edited");
    }

    /// <summary>
    /// Searches the equation list for one whose LHS identifier matches <paramref name="lhsName"/>.
    /// Returns -1 when not found.
    /// </summary>
    private static int FindEquationIndexByLhs(IEquationMgr eqMgr, string lhsName)
    {
        if (string.IsNullOrWhiteSpace(lhsName)) return -1;
        int count;
        try { count = eqMgr.GetCount(); } catch { return -1; }

        for (var i = 0; i < count; i++)
        {
            string eqStr;
            try { eqStr = eqMgr.get_Equation(i); } catch { continue; }
            if (string.IsNullOrEmpty(eqStr)) continue;
            var existing = EquationInputNormalizer.ExtractLhsName(eqStr);
            // An equation whose LHS cannot be extracted never matches. The first match by index
            // wins when names repeat.
            if (existing.Length > 0 && string.Equals(existing, lhsName, System.StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Reports whether SolidWorks now holds <paramref name="expected"/> at <paramref name="index"/>,
    /// returning the actual equation it stored so callers can put the real outcome in the error message
    /// instead of an invented one.
    /// </summary>
    private static (bool Match, string Stored) ReadsBackAs(IEquationMgr eqMgr, int index, string expected)
    {
        string eqStr;
        try { eqStr = eqMgr.get_Equation(index) ?? ""; } catch { eqStr = ""; }
        // The comparison ignores all whitespace and case, so '"W"=5MM' matches '"W" = 5mm'.
        return (string.Equals(Squash(eqStr), Squash(expected), System.StringComparison.OrdinalIgnoreCase), eqStr);
    }

    /// <summary>
    /// Recalculates the equation manager and reports whether the equation at <paramref name="index"/>
    /// evaluates to NaN. When the evaluation or the read throws, the equation cannot be judged, so the
    /// answer is "not NaN" rather than a guess.
    /// </summary>
    private static bool EvaluatesToNaN(IEquationMgr eqMgr, int index)
    {
        try
        {
            // Recalculation runs first so that get_Value reflects the new text rather than a stale
            // value.
            eqMgr.EvaluateAll();
            return double.IsNaN(eqMgr.get_Value(index));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// All whitespace is removed. For example, ' "A" = 2 * "B" ' becomes '"A"=2*"B"'.
    /// </summary>
    private static string Squash(string? s) => s is null ? "" : string.Concat(s.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));

    private static string KindLabel(EquationKind kind) => kind switch
    {
        EquationKind.Global => "Global variable",
        EquationKind.Dimension => "Dimension equation",
        _ => "Equation",
    };
}
