using System.Diagnostics;
using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>Replays the document-wide standards a detailing standard rides on.</summary>
/// <remarks>
/// A dimension takes its look from the document's preferences when it is created, so the standard's detailing, units and
/// line-font properties and its annotation text formats are written to the document before anything is drawn, and each
/// written entry is read back to prove the document holds it.
/// </remarks>
internal sealed class ReplayDocumentStyleTool : IDrawingTool
{
    private const string Tool = "replay_document_style";

    public ToolSpec Spec { get; } = new(
        Tool,
        "Write the detailing, units and line-font properties and the annotation text formats this standard's own drawings are " +
        "set to, so arrow sizes, text heights, fonts and gaps read the way the customer draws. Set it before anything is drawn, " +
        "because a dimension takes its look from the document when it is created.",
        ToolCategory.Sheet,
        EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        ["DocumentStyleReplay"],
        120_000,
        ToolUndo.SnapshotOnly);

    /// <summary>Every IModelDocExtension member the write can route through, so the receipt names what the host was asked.</summary>
    private static readonly string[] Members =
    [
        "IModelDocExtension.SetUserPreferenceInteger",
        "IModelDocExtension.SetUserPreferenceDouble",
        "IModelDocExtension.SetUserPreferenceToggle",
        "IModelDocExtension.SetUserPreferenceString",
        "IModelDocExtension.SetUserPreferenceTextFormat",
    ];

    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        // Refusing up front when no part of the style can be written keeps Execute from recording
        // an edit that changed nothing.
        if (DocumentStyleReplayer.WritablePart(request.DocumentStyle) is null)
        {
            return $"RC-NO-STYLE: {Tool}: this standard carries no detailing, units or line-font property and no " +
                "annotation text format that can be written to a document, so there is nothing to replay";
        }

        return null;
    }

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        Stopwatch clock = Stopwatch.StartNew();
        var warnings = new List<string>();

        StyleReplayReport written = DocumentStyleReplayer.Apply(context.Doc, request.DocumentStyle, warnings);

        // The effect is document-wide rather than about one named feature, so the handle is the active sheet. The snapshot
        // undo is what reverses it.
        const string Stage = "sheet:active";

        // Applied counts the entries written and Verified those read back as asked; for example 12
        // of 14 means two writes did not hold.
        string message = $"replayed {written.Verified} of {written.Applied} written document propert" +
            $"{(written.Applied == 1 ? "y" : "ies")} and text format(s) from the standard" +
            (written.Refused > 0 ? $"; the host refused {written.Refused}" : "");

        // Which entries differed rides in `Unmeasured`.
        return ToolReceipt.Altered(Stage, message, clock.ElapsedMilliseconds) with
        {
            Warnings = warnings,
            Unmeasured = [.. written.Mismatches],
            ComMembers = Members,
        };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // Every written entry is read back and compared with what was asked, so the receipt proves the host holds the standard's
        // values rather than echoing the request. The count comes from the one writable part the write itself used, not from
        // the same readbacks being counted again.
        int asked = DocumentStyleReplayer.Writable(request.DocumentStyle);
        // The count asked for comes from Writable, so the readback is measured against the same
        // entries the write used.
        StyleReadReport read = DocumentStyleReplayer.Read(context.Doc, request.DocumentStyle);

        // Zero readable entries means nothing was measured, so the receipt is left unverified
        // rather than marked as matching.
        if (read.Read == 0)
        {
            return receipt.Unverified("no document property could be read back, so what the drawing is set to is unmeasured");
        }

        // Any shortfall against the count asked for fails verification, even when every entry that
        // was read back matched.
        if (read.Matching < asked)
        {
            StyleDrift? first = read.AllDiffering.FirstOrDefault();
            return receipt.Unverified(
                $"{read.Matching} of {asked} propert{(asked == 1 ? "y" : "ies")} and text format(s) read back as the standard states" +
                (first is null ? "" : $", starting with {first}")) with
            {
                Unmeasured = read.AllDiffering.Select(drift => drift.Detail).ToArray(),
            };
        }

        // The wording is "of read" rather than "of asked", because here every asked entry matched.
        return receipt with { Message = $"{receipt.Message} — read back: {read.Matching} of {read.Read} as the standard states" };
    }
}

/// <summary>
/// Rotates one view in the sheet plane to an absolute angle, and reports the angle it actually reads back.
/// </summary>
/// <remarks>
/// The angle is written, the document rebuilt and the angle read back; a view whose angle could be read before the write gets an
/// inverse that turns it back. Rotating a view breaks the alignment it held with its projection parents, which is why the tool's
/// description says so.
/// </remarks>
internal sealed class RotateViewTool : IDrawingTool
{
    private const string Tool = "rotate_view";

    private static readonly string[] Members = ["IView.Angle"];

    /// <summary>What "the same angle read back" can differ by: a hundredth of a degree.</summary>
    public const double AngleToleranceDegrees = 0.01;

    /// <summary>A circle, for normalising an angle before comparing it to another one.</summary>
    private const double FullTurnDegrees = 360d;

    /// <summary>At most two decimals, so a message states the angle briefly.</summary>
    private const string AngleFormat = "0.##";

    /// <summary>
    /// The angle is absolute, not a delta, so a request names the angle the view ends at and the inverse can name the angle it
    /// held.
    /// </summary>
    public ToolSpec Spec { get; } = new(
        Tool,
        "Rotate ONE view in the sheet plane to an absolute angle in degrees, not by an increment. Rotating a view breaks the " +
        "alignment it holds with its projection parents.",
        ToolCategory.View,
        EditToolKind.Annotation,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        ["ViewRotation"],
        60_000,
        ToolUndo.RestoreBeforeState);

    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        if (request.AngleDegrees is null)
        {
            return $"RC-MISSING-ARGUMENT: {Tool}: angleDegrees was not given, so there is no angle to rotate to";
        }

        // The view is resolved with protected views excluded, and the refusal is returned as is,
        // so a null means the tool may run.
        return ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, null).Refusal;
    }

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        Stopwatch clock = Stopwatch.StartNew();
        ViewTarget target = ViewTarget.Resolve(context.Drawing, Tool, request.ViewName, null);

        if (target.Refusal is not null)
        {
            return ToolReceipt.Refused(target.Refusal, clock.ElapsedMilliseconds);
        }

        if (target.View is not IView view)
        {
            return ToolReceipt.Refused($"RC-NO-VIEW: {Tool}: the view to rotate could not be resolved", clock.ElapsedMilliseconds);
        }

        // Precondition proved the argument and the resolution, but `Execute` can also be reached directly, and reading the
        // member rather than trusting the earlier check keeps the refusal closed if a caller ever reaches it without it.
        if (request.AngleDegrees is not double wanted)
        {
            return ToolReceipt.Refused($"RC-MISSING-ARGUMENT: {Tool}: angleDegrees was not given, so there is no angle to rotate to",
                clock.ElapsedMilliseconds);
        }

        string name = DrawingViewNames.OrPlaceholder(view);

        // Read before the write so the inverse can restore exactly what the view held — and left out rather than guessed when
        // the angle cannot be read, because an inverse that names a made-up angle would "undo" by drifting.
        double? before = Degrees(view);

        ComRead<bool> written = ComRead.Attempt("IView.Angle", () =>
        {
            // IView.Angle is in radians, while requests and messages use degrees; for example 90
            // degrees is written as about 1.5708.
            view.Angle = UnitConvert.DegreesToRadians(wanted);
            return true;
        });

        // A write that throws or reports false ends the call before the rebuild, so a failed write
        // never triggers a rebuild.
        if (!written.ValueOr(false))
        {
            return ToolReceipt.Failed($"{Tool}: '{name}' refused the rotation ({written.WhyFalse()})", clock.ElapsedMilliseconds, Members);
        }

        // The rebuild is what makes the placement the caller reads back afterwards the rotated one rather than the
        // pre-rotation one.
        context.Doc.EditRebuild3();

        double? reads = Degrees(view);

        if (reads is not double measured)
        {
            // The write was accepted but nothing proves it held, so the status is Incomplete
            // rather than Altered or Failed, and the unread member is named.
            return new ToolReceipt(
                ToolStatus.Incomplete,
                $"{Tool}: '{name}' was rotated to {Format(wanted)} degrees but its angle could not be read back, " +
                "so nothing proves the view turned",
                [],
                [ToolHandles.View(name)],
                null,
                [],
                ["IView.Angle"],
                Members,
                clock.ElapsedMilliseconds,
                View: DrawingDocumentProbe.ReadViewState(view, context.SheetWidthM, context.SheetHeightM));
        }

        // The comparison goes through Matches, so a host reading back 360 for a request of 0 still
        // counts as matching.
        if (!Matches(measured, wanted))
        {
            return ToolReceipt.Failed(
                $"{Tool}: '{name}' reads back at {Format(measured)} degrees after asking for {Format(wanted)}",
                clock.ElapsedMilliseconds,
                Members);
        }

        ToolReceipt receipt = ToolReceipt.Altered(ToolHandles.View(name), $"rotated '{name}' to {Format(measured)} degrees", clock.ElapsedMilliseconds) with
        {
            ComMembers = Members,

            // The resolved placement rides the receipt so the caller reads the rotated extent back from the value the rebuild
            // produced rather than from a second call of its own.
            View = DrawingDocumentProbe.ReadViewState(view, context.SheetWidthM, context.SheetHeightM),
        };

        // Without a readable prior angle no inverse is attached, and a warning says so; an
        // invented inverse would not restore the view.
        if (before is not double held)
        {
            return receipt.WithWarnings([$"{Tool}: the angle '{name}' held before the rotation could not be read, so there is no call that puts it back"]);
        }

        return receipt with
        {
            Inverse = new DrawingEditRequest
            {
                Tool = Tool,
                Mode = request.Mode,
                ViewName = name,
                AngleDegrees = held,
                Reason = $"turn '{name}' back to {Format(held)} degrees",
            },
        };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // Verify resolves the view again by name instead of reusing Execute's handle, so a view
        // that vanished after the rebuild is caught.
        string? name = Supplied.Text(request.ViewName);

        if (name is null)
        {
            return receipt.Unverified("no view was named, so nothing could be re-read");
        }

        IView? view = DrawingDocumentProbe.FindView(context.Drawing, name);

        if (view is null)
        {
            return receipt.Unverified($"view '{name}' is not on the sheet after the rotation");
        }

        if (request.AngleDegrees is not double wanted)
        {
            return receipt.Unverified("no angle was asked for, so nothing could be checked against");
        }

        if (Degrees(view) is not double measured)
        {
            return receipt.Unverified($"the angle of '{name}' could not be re-read");
        }

        if (!Matches(measured, wanted))
        {
            return receipt.Unverified(
                $"'{name}' reads back at {Format(measured)} degrees, not the {Format(wanted)} " +
                $"the call asked for (tolerance {Format(AngleToleranceDegrees)} degrees)");
        }

        return receipt with { Message = receipt.Message + " — read back: " + Format(measured) + " degrees" };
    }

    /// <summary>The view's angle in degrees, or null when the member could not be read.</summary>
    private static double? Degrees(IView view) => ComRead.Attempt("IView.Angle", () => UnitConvert.RadiansToDegrees(view.Angle)).OrNull();

    /// <summary>
    /// True when two angles describe the same direction, taken the short way round the circle: 359 degrees and 1 degree differ
    /// by two degrees, not by three hundred and fifty-eight.
    /// </summary>
    private static bool Matches(double measured, double wanted)
    {
        // Both angles are put in [0, 360) first, so -90 and 270 compare as the same direction.
        double apart = Math.Abs(Normalized(measured) - Normalized(wanted));

        // Taking the shorter arc makes 359.995 and 0.004 differ by 0.009 degrees, which is within
        // the 0.01 tolerance.
        return Math.Min(apart, FullTurnDegrees - apart) <= AngleToleranceDegrees;
    }

    private static double Normalized(double degrees)
    {
        // The C# remainder keeps the sign of the dividend, so -30 % 360 is -30; adding a full turn
        // then gives 330.
        double remainder = degrees % FullTurnDegrees;

        return remainder < 0d ? remainder + FullTurnDegrees : remainder;
    }

    /// <summary>
    /// The invariant culture keeps a period as the decimal mark in messages on every host locale.
    /// </summary>
    private static string Format(double degrees) => degrees.ToString(AngleFormat, CultureInfo.InvariantCulture);
}
