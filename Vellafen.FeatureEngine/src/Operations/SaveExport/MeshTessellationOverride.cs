using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>
/// Holds a user's STL/3MF mesh tessellation limits across exactly one SaveAs.
///
/// SolidWorks reads deviation and tolerance ONLY at the Custom export quality;
/// at the other resolutions <b>every dimension you set is ignored</b>, so a write
/// without this hold silently produces a facetter-default mesh carrying the
/// caller's number.
///
/// Owns both the save and the restore: the System options are process-wide
/// shared state, so leaving a caller one release call short would leak a
/// tolerance into every SaveAs that follows. Applied and restored through
/// <see cref="SystemOptionScope"/> — a swap that cannot be trusted stops the
/// export rather than writing the wrong mesh.
/// </summary>
public sealed class MeshTessellationOverride
{
    /// <summary>Export Resolution = Custom — what makes the dimensions apply.</summary>
    private const int CustomQuality = 3;

    /// <summary>
    /// Custom quality must always be in the write set. Without it, SolidWorks ignores the deviation
    /// and angle values.
    /// </summary>
    private static readonly SystemOption<int>    Quality        = SystemOptions.Integer(swUserPreferenceIntegerValue_e.swSTLQuality);
    private static readonly SystemOption<double> Deviation      = SystemOptions.Number(swUserPreferenceDoubleValue_e.swSTLDeviation);
    private static readonly SystemOption<double> AngleTolerance = SystemOptions.Number(swUserPreferenceDoubleValue_e.swSTLAngleTolerance);

    private readonly SystemOptionScope _scope;

    /// <summary>
    /// Only Apply builds an instance, so every instance holds a scope that Restore must release
    /// exactly once.
    /// </summary>
    private MeshTessellationOverride(SystemOptionScope scope) => _scope = scope;

    /// <summary>
    /// Moves the export to Custom quality with the requested limits held until
    /// <see cref="Restore"/> runs. Returns <c>null</c> when the caller asked for
    /// nothing — the previous settings are never touched.
    ///
    /// Throws when SolidWorks will not take the swap, so an unapproved tessellation
    /// is never written under the caller's name.
    /// </summary>
    public static MeshTessellationOverride? Apply(ISldWorks app, double? deviationMm, double? angleToleranceDeg)
    {
        // When no limits are requested, nothing is written and Restore has nothing to run. A null
        // app is treated the same way.
        if (app is null || (deviationMm is null && angleToleranceDeg is null))
            return null;

        // Quality goes first so the Custom resolution is in the same held set as the dimensions it
        // enables.
        var writes = new List<SystemOptionWrite> { Quality.To(CustomQuality) };
        // The caller gives millimetres and the option stores metres: 0.01 mm becomes 0.00001 m.
        if (deviationMm is double mm)
            writes.Add(Deviation.To(UnitConvert.MmToMeters(mm)));
        // The caller gives degrees and the option stores radians: 5° becomes about 0.0873 rad.
        if (angleToleranceDeg is double deg)
            writes.Add(AngleTolerance.To(UnitConvert.DegreesToRadians(deg)));

        // A null scope means the swap was not accepted. Throwing stops the export before a mesh is
        // written under limits that were not applied.
        var scope = SystemOptionScope.TryHold(app, out var faults, writes.ToArray())
            ?? throw new InvalidOperationException($"SolidWorks did not take the requested mesh tessellation ({string.Join("; ", faults!)})");

        return new MeshTessellationOverride(scope);
    }

    /// <summary>
    /// Restores the settings the override displaced. Returns a caller-facing
    /// warning when they could not be restored — the file is still written, but
    /// the user's Tools &gt; Options must not be left silently changed.
    /// </summary>
    public string? Restore()
    {
        // The faults come from the release. When there are none, no warning is returned.
        var faults = _scope.Release();
        return faults is { Count: > 0 }
            ? "The requested mesh tessellation was applied but the previous Tools > Options > Import/Export settings could not be restored — " + string.Join("; ", faults) + ". Reset them manually."
            : null;
    }
}
