namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>Resolves a feature's definition reader by its detected family.</summary>
internal static class FeatureFamilyReaderRegistry
{
    // Extrude and CutExtrude share one definition implementation: a real cut extrude routes to its
    // own reader, which defers the boss path back to ExtrudeFamilyReader. Boss extrudes route via
    // resolved family Extrude.
    private static readonly ExtrudeFamilyReader Extrude = new();

    private static readonly IReadOnlyDictionary<FeatureParameterExtractor.FeatureFamily, IFeatureFamilyReader> ByFamily =
        new Dictionary<FeatureParameterExtractor.FeatureFamily, IFeatureFamilyReader>
        {
            [FeatureParameterExtractor.FeatureFamily.Extrude] = Extrude,
            [FeatureParameterExtractor.FeatureFamily.CutExtrude] = new CutExtrudeFamilyReader(Extrude),
            [FeatureParameterExtractor.FeatureFamily.Fillet] = new FilletFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Chamfer] = new ChamferFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Rib] = new RibFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.ReferencePlane] = new ReferencePlaneFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Hole] = new HoleFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Revolve] = new RevolveFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Shell] = new ShellFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Loft] = new LoftFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Sweep] = new SweepFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Draft] = new DraftFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Mirror] = new MirrorFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.SheetMetal] = new SheetMetalFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Pattern] = new PatternFamilyReader(),
            [FeatureParameterExtractor.FeatureFamily.Sketch] = new SketchFamilyReader(),
        };

    /// <summary>The family's definition reader, or <c>null</c> when the family has no definition implementation.</summary>
    public static IFeatureFamilyReader Resolve(FeatureParameterExtractor.FeatureFamily family) =>
        ByFamily.TryGetValue(family, out var reader) ? reader : null;
}
