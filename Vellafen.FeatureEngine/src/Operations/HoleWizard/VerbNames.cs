namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>The wire name of the tool, as its messages name it.</summary>
public static class VerbNames
{
    public const string CreateHoleWizard = "create_hole_wizard";
}
