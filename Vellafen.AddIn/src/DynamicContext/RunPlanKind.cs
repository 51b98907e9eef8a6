namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What kind of plan a run has.</summary>
public enum RunPlanKind
{
    None,
    FlatList,
    Structured,
}
