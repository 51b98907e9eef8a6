/*
 * Parses a move-component tool call into a spec with translation deltas, an optional rotation, an
 * optional pivot and an optional absolute position, or returns a validation error. A component
 * path is required. Millimetre fields go through the local Mm helper into metres, and the angle
 * goes from degrees to radians. The rotation axis is read only when the angle is non-zero.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ComponentMove;

/// <summary>
/// Turns a <c>move_component</c> tool call into a <see cref="ComponentMoveSpec"/>: millimetres to
/// metres, degrees to radians, the rotation axis read by <see cref="AxisToken"/>.
/// </summary>
public static class ComponentMoveInputNormalizer
{
    public static (ComponentMoveSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "move_component", out var root, out var failure))
            return (null, failure);

        var componentPath = ToolInputFields.Text(root, ComponentPathReader.Keys.ToArray());
        if (string.IsNullOrWhiteSpace(componentPath))
            return (null, OperationResult.ValidationFailed(
                "move_component requires 'componentPath'. Call list_components() to discover instance names, then retry."));

        // Returns the first of the given keys that holds a number, converted to metres, or 0 when
        // none does.
        double Mm(params string[] keys) => UnitConvert.MmToMeters(ToolInputFields.Number(root, keys) ?? 0);

        var angleDeg = ToolInputFields.Number(root, "rotationAngleDeg", "angleDeg", "rotationDeg") ?? 0;
        Vec3 axis = default;
        // A zero angle leaves the axis as the default zero vector and skips all axis validation.
        if (angleDeg != 0)
        {
            if (!TryReadAxis(root, out axis))
                return (null, OperationResult.ValidationFailed(
                    $"move_component rotationAngleDeg needs a usable 'rotationAxis': {AxisToken.AnyForms}."));
            // The remainder test catches whole turns in either sign: 720 and -360 leave 0 and are
            // refused, while 359.5 passes.
            if (Math.Abs(angleDeg % 360.0) < 1e-9)
                return (null, OperationResult.ValidationFailed(
                    $"move_component rotationAngleDeg={angleDeg} is a whole number of full turns, which leaves the component where it is."));
        }

        // A pivot exists as soon as any one of its three keys holds a number, and the coordinates
        // that are left out become 0.
        Vec3? pivot = HasAny(root, "rotationPivotXMm", "rotationPivotYMm", "rotationPivotZMm")
            ? new Vec3(Mm("rotationPivotXMm"), Mm("rotationPivotYMm"), Mm("rotationPivotZMm"))
            : null;
        // An absolute position takes every axis; one left out goes to 0.
        Vec3? position = HasAny(root, "atXMm", "atYMm", "atZMm")
            ? new Vec3(Mm("atXMm"), Mm("atYMm"), Mm("atZMm"))
            : null;

        return (new ComponentMoveSpec
        {
            ComponentPath = componentPath!,
            DeltaXMeters = Mm("deltaXMm", "dxMm"),
            DeltaYMeters = Mm("deltaYMm", "dyMm"),
            DeltaZMeters = Mm("deltaZMm", "dzMm"),
            RotationAxis = axis,
            RotationRadians = angleDeg * Math.PI / 180.0,
            PivotMeters = pivot,
            PositionMeters = position,
        }, null);
    }

    private static bool HasAny(JsonElement root, params string[] keys) => ToolInputFields.Number(root, keys) is not null;

    private static bool TryReadAxis(JsonElement root, out Vec3 axis)
    {
        axis = default;
        if (ToolInputFields.Find(root, new[] { "rotationAxis", "axis" }) is not { } value)
            return false;
        // An array axis is read element by element, and each entry's parsed value, including an
        // unreadable one, goes to AxisToken to accept or reject; otherwise only a string value is
        // tried.
        if (value.ValueKind == JsonValueKind.Array)
            return AxisToken.TryComponents(value.EnumerateArray().Select(JsonScalarReader.TryReadDouble).ToList(), out axis);
        return value.ValueKind == JsonValueKind.String && AxisToken.TryAnyAxis(value.GetString()!, out axis);
    }
}
