/*
 * Reads mass properties of parts and assemblies into a MetadataModel. MassPropertiesOf builds the
 * mass property object from the model's extension and returns null for drawings.
 * ExtractMassProperties then reads the scalar values, the center of mass and the inertia data,
 * while ReadMass reads only the mass. Each scalar is tried first as a method call and then as a
 * property. Values that do not read as positive numbers are skipped, which leaves the previous
 * field values in place. The inertia data is read through whichever typed mass property interface
 * the object implements.
 */
using System;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.MetadataParts;

/// <summary>
///     Mass-properties extraction off <see cref="MetadataExtractor" />. The mass property object is created
///     through <see cref="MassPropertyReader" /> from the model's extension and read through duck-typed
///     helper calls, with the inertia read through the typed <c>IMassProperty2</c> / <c>IMassProperty</c> interfaces.
/// </summary>
internal static class MetadataMassPropertiesReader
{
    /// <summary>
    /// A full 3×3 inertia tensor or axis matrix has nine values.
    /// </summary>
    private const int InertiaTensorValues = 9;
    /// <summary>
    /// Three principal axes, each a vector of three components.
    /// </summary>
    private const int PrincipalAxisCount = 3;

    /// <summary>
    ///     Extract mass, volume, surface area, CoM, inertia tensors, principal axes, and density.
    /// </summary>
    public static void ExtractMassProperties(MetadataModel metadata, IModelDoc2 modelDoc, int docType)
    {
        try
        {
            var massPropObj = MassPropertiesOf(modelDoc, docType);
            if (massPropObj is null)
                return;

            // Scalars are read before inertia. A failure in ReadInertia still leaves the scalars
            // already written.
            ReadScalars(metadata, massPropObj);
            ReadInertia(metadata, massPropObj);
        }
        catch
        {
        }
    }

    /// <summary>
    ///     The mass alone, without the full property read.
    /// </summary>
    public static double? ReadMass(IModelDoc2 modelDoc, int docType)
    {
        try
        {
            var massPropObj = MassPropertiesOf(modelDoc, docType);
            // A null or non-positive mass gives null, so callers cannot tell an unreadable mass
            // from a zero one.
            return massPropObj is null ? null : MassOf(massPropObj);
        }
        catch
        {
            return null;
        }
    }

    private static object MassPropertiesOf(IModelDoc2 modelDoc, int docType)
    {
        // Returns null so both public entry points skip drawings without touching the extension.
        if (docType == 3) // drawings have no mass properties
            return null;

        var ext = ComReleaseScope.Own(modelDoc.Extension);
        // The second result from MassPropertyReader.Create is not used here.
        return ext is null ? null : MassPropertyReader.Create(ext, out _);
    }

    /// <summary>
    ///     The mass when it reads as a positive number; otherwise null.
    /// </summary>
    private static double? MassOf(object massPropObj)
    {
        try
        {
            var mass = ComInteropHelpers.SafeInvokeDouble(massPropObj, "Mass") ??
                       ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "Mass");
            // The pattern > 0.0 rejects null, zero, negative and NaN values alike.
            return mass is > 0.0 ? mass : null;
        }
        catch
        {
            return null;
        }
    }

    private static void ReadScalars(MetadataModel metadata, object massPropObj)
    {
        if (MassOf(massPropObj) is { } mass)
            metadata.Mass = mass;

        try
        {
            var volume = ComInteropHelpers.SafeInvokeDouble(massPropObj, "Volume") ??
                         ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "Volume");
            // The volume is set only when it is positive, so a zero or unreadable result leaves
            // the earlier Volume.
            if (volume is > 0.0) metadata.Volume = volume.Value;
        }
        catch
        {
        }

        try
        {
            var surfaceArea = ComInteropHelpers.SafeInvokeDouble(massPropObj, "SurfaceArea") ??
                              ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "SurfaceArea");
            if (surfaceArea is > 0.0) metadata.SurfaceArea = surfaceArea.Value;
        }
        catch
        {
        }

        try
        {
            // Only the first three entries are copied, so a longer array is trimmed to x, y and z.
            if (ComInteropHelpers.SafeGetPropertyArray(massPropObj, "CenterOfMass") is double[] com && com.Length >= 3)
                metadata.CenterOfMass = [com[0], com[1], com[2]];
        }
        catch
        {
        }

        try
        {
            var density = ComInteropHelpers.SafeInvokeDouble(massPropObj, "Density") ??
                          ComInteropHelpers.SafeGetPropertyDouble(massPropObj, "Density");
            if (density is > 0.0) metadata.Density = density.Value;
        }
        catch
        {
        }
    }

    /// <summary>
    ///     Reads the moments of inertia, principal moments, and principal axes through <c>IMassProperty2</c>
    ///     (<c>PrincipalAxesOfInertia</c>) or, failing that, <c>IMassProperty</c> (<c>PrincipleAxesOfInertia</c>).
    /// </summary>
    private static void ReadInertia(MetadataModel metadata, object massPropObj)
    {
        // IMassProperty2 is tested first. An object implementing neither interface leaves all
        // inertia fields unset.
        switch (massPropObj)
        {
            case IMassProperty2 mp2:
                Apply(metadata,
                      ComReleaseScope.Own(mp2.GetMomentOfInertia(0)) as double[],
                      ComReleaseScope.Own(mp2.PrincipalMomentsOfInertia) as double[],
                      axis => ComReleaseScope.Own(mp2.get_PrincipalAxesOfInertia(axis)) as double[]);
                break;
            case IMassProperty mp:
                Apply(metadata,
                      ComReleaseScope.Own(mp.GetMomentOfInertia(0)) as double[],
                      ComReleaseScope.Own(mp.PrincipleMomentsOfInertia) as double[],
                      axis => ComReleaseScope.Own(mp.get_PrincipleAxesOfInertia(axis)) as double[]);
                break;
        }
    }

    private static void Apply(MetadataModel metadata, double[] moments, double[] principalMoments,
        Func<int, double[]> principalAxis)
    {
        // The moments array is stored as returned, so an array longer than nine values is kept
        // whole.
        if (moments is { Length: >= InertiaTensorValues })
            metadata.MomentsOfInertia = moments;

        if (principalMoments is { Length: >= PrincipalAxisCount })
            metadata.PrincipalMomentsOfInertia = principalMoments;

        // The axes are flattened row by row: axis k fills indices 3k to 3k+2, so axis 1 occupies
        // indices 3 to 5.
        var axes = new double[InertiaTensorValues];
        for (var axis = 0; axis < PrincipalAxisCount; axis++)
        {
            var vector = principalAxis(axis);
            // The moments already assigned above stay set even when the axes are abandoned here.
            if (vector is not { Length: >= PrincipalAxisCount })
                return; // a partial tensor is worse than an absent one

            Array.Copy(vector, 0, axes, axis * PrincipalAxisCount, PrincipalAxisCount);
        }

        metadata.PrincipalAxesOfInertia = axes;
    }
}
