using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

/// <summary>
///     One remaining rotational degree of freedom of a component: the line it still turns freely about.
/// </summary>
/// <param name="PointMm">A point on the axis, millimetres, assembly frame.</param>
/// <param name="DirectionUnit">Unit direction of the axis, assembly frame.</param>
public readonly record struct FreeRotationAxis(double[] PointMm, double[] DirectionUnit);

/// <summary>
///     Wraps <c>IComponent2.GetRemainingDOFs</c> - the count of degrees of freedom the component's mates leave free, and
///     where SolidWorks says the surviving rotations and translations point.
/// </summary>
/// <remarks>
///     Mates say which degrees of freedom MORE mates would remove. This reports which ones the existing mates do not, which
///     is what a model needs before it floats a component to drive it with a law.
/// </remarks>
public static class ComponentDegreesOfFreedom {
    /// <summary>Name of the extraction-result key the get_assembly_status contributor writes the result under.</summary>
    public const string Key = "dof";

    /// <summary>Name of the declared count of remaining degrees of freedom.</summary>
    public const string RemainingCountKey = "remainingCount";

    /// <summary>Name of the list of named rotation axes, capped by what the API returns.</summary>
    public const string RotationAxesKey = "rotationAxes";

    /// <summary>Name of the list of named translation directions, capped by what the API returns.</summary>
    public const string TranslationDirectionsKey = "translationDirections";

    /// <summary>Name of the note saying the lists are capped, so absence from them is not read as freedom.</summary>
    public const string UnnamedNoteKey = "unnamedAxesNote";

    /// <summary>Name of the reason the answer is a READ failure; absent when <see cref="RemainingCountKey" /> is present.</summary>
    public const string UnavailableReasonKey = "unavailableReason";

    /// <summary>Name of the note explaining that the component it belongs to is fixed.</summary>
    public const string FixedNoteKey = "fixedNote";

    /// <summary>Decimal places the axis values are rounded to.</summary>
    public const int Decimals = 4;

    /// <summary>The status GetRemainingDOFs reports for an output it filled in.</summary>
    private const int AxisStatusValid = 1;

    /// <summary>Length of the ArrayData <c>IMathPoint</c> returns: x, y, z in metres.</summary>
    private const int PointLength = 3;

    /// <summary>The explanation attached to remainingCount on a component reported fixed.</summary>
    private const string FixedNote =
        "This component is FIXED, so it cannot move whatever remainingCount says. remainingCount is what the MATES leave free — SolidWorks reports it for a fixed component too — so it is the number that says whether floating this component would leave it under-constrained.";

    /// <summary>
    ///     The extraction result for one answer - in millimetres, already rounded.
    /// </summary>
    /// <param name="remainingCount">How many degrees of freedom remain. Absolute: 0 means the component is fully constrained.</param>
    /// <param name="rotationAxes">Rotational axes SolidWorks could name - at most two.</param>
    /// <param name="translationDirections">Translation directions SolidWorks could name - at most two.</param>
    public static Dictionary<string, object> Describe(
        int remainingCount,
        IReadOnlyList<FreeRotationAxis> rotationAxes,
        IReadOnlyList<double[]> translationDirections
    ) {
        // The translation list is copied, so later changes to the caller's list do not alter the
        // result.
        var result = new Dictionary<string, object> {
            [RemainingCountKey] = remainingCount,
            [RotationAxesKey] = RotationRows(rotationAxes),
            [TranslationDirectionsKey] = new List<double[]>(translationDirections)
        };

        // GetRemainingDOFs names at most two rotational and two translational axes, one per degree of freedom. When
        // remainingCount exceeds what was named, some remaining degrees of freedom have no entry below — that is the API
        // cap, disclosed rather than hidden, because a caller reading the rows as the full set would confirm the wrong
        // move.
        var named = rotationAxes.Count + translationDirections.Count;
        // Example: remainingCount 6 with 2 named axes gives "4 of the 6". When the named entries
        // cover the count, no note is added.
        if (named < remainingCount)
            result[UnnamedNoteKey] =
                $"SolidWorks names at most two rotational and two translational axes, so {remainingCount - named} of " +
                $"the {remainingCount} remaining degrees of freedom are not described below. Absence from these " +
                "lists is not evidence the component is constrained in that direction.";

        return result;
    }

    /// <summary>
    ///     The extraction result for a READ failure - "unknown", never a remainingCount of 0.
    /// </summary>
    public static Dictionary<string, object> Unavailable(string reason) =>
        new() {
            [UnavailableReasonKey] = reason
        };

    /// <summary>
    ///     The result a consumer reads for one component on one answer, whatever that answer was.
    /// </summary>
    /// <param name="component">The component to read.</param>
    /// <param name="isFixed">The <c>IsFixed</c> the same fetch read; <c>null</c> when the fetch itself failed or never ran.</param>
    /// <param name="requested">Whether the consumer asked for the degrees of freedom at all.</param>
    /// <remarks>
    ///     A component reported FIXED gets a second note: remainingCount is what the mates leave free, so a caller must
    ///     not read it as whether the component itself can move.
    /// </remarks>
    public static Dictionary<string, object> ReadOrExplain(IComponent2? component, bool? isFixed, bool requested) {
        // A request without degrees of freedom still gets an explicit unavailable reason, so a
        // missing count is never read as 0. No fixed note is added in this case.
        if (!requested)
            return NotRequested();

        var outcome = Read(component);
        // A null isFixed, meaning the fetch failed or never ran, is treated like not fixed: no
        // note is attached.
        if (isFixed == true)
            outcome[FixedNoteKey] = FixedNote;

        return outcome;
    }

    /// <summary>
    ///     The result for a consumer of an answer requested without this field: the API did no work, and
    ///     remainingCount is a number it never served - not a READ failure and not a reading of 0.
    /// </summary>
    private static Dictionary<string, object> NotRequested() =>
        Unavailable(
            "includeDegreesOfFreedom was false, so IComponent2.GetRemainingDOFs was never called on this component. " +
            "Its free degrees of freedom are unknown, not zero — re-run get_assembly_status with " +
            "includeDegreesOfFreedom true to measure them.");

    /// <summary>
    ///     Reads one component against a live model. The single read every consumer shares, so the capped, rounded,
    ///     converted shape cannot drift between inspection tools.
    /// </summary>
    public static Dictionary<string, object> Read(IComponent2? component) {
        // The scope releases every object passed to Own when Read exits, including on an
        // exception.
        using var scope = ComReleaseScope.Begin();
        try {
            // A null component throws here and is reported below as a read failure, not as a
            // count.
            var count = component!.GetRemainingDOFs(
                out var pointStatus1,
                out var createdPoint1,
                out var axisStatus1,
                out var createdAxis1,
                out var pointStatus2,
                out var createdPoint2,
                out var axisStatus2,
                out var createdAxis2,
                out var directionStatus1,
                out var direction1,
                out var directionStatus2,
                out var direction2
            );

            // All six outputs are owned straight after the call, before any status check, so
            // objects whose status is not valid are released too.
            _ = ComReleaseScope.Own(createdPoint1);
            _ = ComReleaseScope.Own(createdAxis1);
            _ = ComReleaseScope.Own(createdPoint2);
            _ = ComReleaseScope.Own(createdAxis2);
            _ = ComReleaseScope.Own(direction1);
            _ = ComReleaseScope.Own(direction2);

            var rotations = new List<FreeRotationAxis>();
            // Axis 1 is added before axis 2, so the row order follows the API's output order.
            AddRotationAxis(rotations, pointStatus1, createdPoint1, axisStatus1, createdAxis1);
            AddRotationAxis(rotations, pointStatus2, createdPoint2, axisStatus2, createdAxis2);

            var translations = new List<double[]>();
            AddTranslationDirection(translations, directionStatus1, direction1);
            AddTranslationDirection(translations, directionStatus2, direction2);

            return Describe(count, rotations, translations);
        }
        catch (Exception ex) {
            // Every exception becomes an unavailable reason, so a failed read can never show up as
            // a remainingCount of 0.
            return Unavailable(
                $"IComponent2.GetRemainingDOFs could not be read ({ex.Message}). This is a READ failure — the " +
                "component's free degrees of freedom are unknown, not zero."
            );
        }
    }

    private static List<Dictionary<string, object>> RotationRows(IReadOnlyList<FreeRotationAxis> axes) {
        var rows = new List<Dictionary<string, object>>(axes.Count);
        foreach (var axis in axes)
            rows.Add(new Dictionary<string, object> {
                ["pointMm"] = axis.PointMm,
                ["directionUnit"] = axis.DirectionUnit
            });

        return rows;
    }

    /// <summary>
    ///     Keeps a rotational axis only when SolidWorks named both its point and its direction. A half-named axis is dropped
    ///     rather than reported with a fabricated half.
    /// </summary>
    private static void AddRotationAxis(
        ICollection<FreeRotationAxis> axes,
        int pointStatus,
        IMathPoint? point,
        int directionStatus,
        IMathVector? direction
    ) {
        // Status is checked first; an object behind a status other than valid is never read, even
        // if one was returned.
        if (pointStatus != AxisStatusValid || directionStatus != AxisStatusValid)
            return;

        var pointMm = PointMillimetres(point);
        var directionUnit = UnitVector(direction);
        // If either the point or the direction cannot be read, the whole axis is dropped.
        if (pointMm == null || directionUnit == null)
            return;

        axes.Add(new FreeRotationAxis(pointMm, directionUnit));
    }

    private static void AddTranslationDirection(ICollection<double[]> directions, int status, IMathVector? direction) {
        if (status != AxisStatusValid)
            return;

        var unit = UnitVector(direction);
        if (unit != null)
            directions.Add(unit);
    }

    /// <summary>
    ///     <c>IMathPoint.ArrayData</c> as millimetres, rounded, converted through <see cref="UnitConvert.MetersToMm" />.
    /// </summary>
    private static double[]? PointMillimetres(IMathPoint? point) {
        // The ArrayData value is itself owned for release. A null point gives null data and
        // therefore a null result.
        var data = ReadArrayData(ComReleaseScope.Own(point?.ArrayData));
        if (data == null)
            return null;

        // Example: 0.0125 m becomes 12.5 mm. Rounding to 4 decimals keeps 0.0001 mm resolution.
        return [
            Math.Round(UnitConvert.MetersToMm(data[0]), Decimals),
            Math.Round(UnitConvert.MetersToMm(data[1]), Decimals),
            Math.Round(UnitConvert.MetersToMm(data[2]), Decimals)
        ];
    }

    /// <summary>
    ///     A direction as a unit vector, rounded. The vector is normalised here rather than trusted to be normalised.
    /// </summary>
    private static double[]? UnitVector(IMathVector? vector) {
        var data = ReadArrayData(ComReleaseScope.Own(vector?.ArrayData));
        if (data == null)
            return null;

        // A vector of length at most 1e-12 has no usable direction and returns null, which also
        // avoids dividing by zero. Example: (0, 0, 2) becomes (0, 0, 1).
        var length = Math.Sqrt(data[0] * data[0] + data[1] * data[1] + data[2] * data[2]);
        if (length <= 1e-12)
            return null;

        return [Math.Round(data[0] / length, Decimals), Math.Round(data[1] / length, Decimals),
            Math.Round(data[2] / length, Decimals)];
    }

    /// <summary>
    ///     A reply that is not a double array of at least three elements is refused rather than read past its end.
    /// </summary>
    private static double[]? ReadArrayData(object? arrayData) {
        // Only the first three elements are used; any extra elements are ignored.
        if (arrayData is not double[] data || data.Length < PointLength)
            return null;

        return data;
    }
}
