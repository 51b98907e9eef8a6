using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ShellCreate;

/// <summary>
/// What create_shell read back off the LANDED shell feature's own definition.
/// </summary>
public readonly record struct ShellDefinitionReading(double ThicknessMeters, int FacesRemoved);

/// <summary>
/// Reads the landed shell feature's own IShellFeatureData so the evidence names the value that
/// was committed instead of restating what was asked for: ask 2 mm, land 15 mm, and the evidence
/// record shows 2 asked and 15 committed.
///
/// The per-face multi-thickness overrides are not read back here. The open-face count is
/// DECLARED from the open-face marking the tool just performed.
/// </summary>
public static class ShellDefinitionReadback
{
    /// <summary>
    /// The thickness is in metres and the ask is in millimetres, so the two are reconciled
    /// through a 1e-6 m band that absorbs the mm↔m round trip and nothing coarser.
    /// </summary>
    public const double ThicknessToleranceMeters = 1e-06;

    /// <summary>
    /// These strings name the evidence source, so renaming them changes the evidence records.
    /// </summary>
    public const string ThicknessSource = "ShellDefinitionReadback.IShellFeatureData.Thickness";
    public const string OpenFaceSource = "ShellDefinitionReadback.IShellFeatureData.FacesRemovedCount";

    /// <summary>
    /// The landed shell's thickness and open-face count, or null when the feature cannot be read
    /// back. The feature is keyed by its recorded NAME.
    /// </summary>
    public static ShellDefinitionReading? Read(IModelDoc2? doc, string? featureName)
    {
        // The feature is found by name, so a missing name means nothing can be read back.
        if (string.IsNullOrWhiteSpace(featureName)) return null;

        try
        {
            // A feature that is missing or is not a shell yields null rather than an error.
            if (SketchEditHelper.FindFeatureByName(doc, featureName)?.GetDefinition() is not IShellFeatureData definition)
                return null;

            return new ShellDefinitionReading(definition.Thickness, definition.FacesRemovedCount);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// What was ASKED, and what the landed feature says it IS — only the values the feature can
    /// actually carry.
    /// </summary>
    public static IReadOnlyList<VerificationEvidence> For(
        ShellDefinitionReading? reading, ShellCreateSpec spec, int markedOpenFaceCount,
        string? mutationId, string toolName)
    {
        // No reading yields empty evidence rather than a failed check.
        if (reading is not { } observed) return Array.Empty<VerificationEvidence>();

        var evidence = new List<VerificationEvidence>();

        // Only a finite, positive landed thickness is scored against the ask.
        if (double.IsFinite(observed.ThicknessMeters) && observed.ThicknessMeters > 0)
        {
            evidence.Add(CommittedParameterReadback.Evidence(
                ThicknessSource, mutationId, spec.ComponentPath, toolName,
                quantity: "wall thickness",
                requested: UnitConvert.MetersToMm(spec.ThicknessMeters),
                committed: UnitConvert.MetersToMm(observed.ThicknessMeters),
                tolerance: UnitConvert.MetersToMm(ThicknessToleranceMeters),
                unit: "mm"));
        }

        // The open faces are an ASK ONLY when the tool marked a real one.
        if (markedOpenFaceCount > 0)
        {
            evidence.Add(CommittedParameterReadback.Evidence(
                OpenFaceSource, mutationId, spec.ComponentPath, toolName,
                quantity: "opened face count",
                requested: markedOpenFaceCount,
                committed: observed.FacesRemoved,
                tolerance: 0,
                unit: "face(s)"));
        }

        return evidence;
    }
}
