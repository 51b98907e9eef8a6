/*
 * Works out which named bodies take part in a body boolean, using only the names. A subtract with
 * a main body keeps that body apart from the list. Any other operation puts the main body first in
 * the list. Duplicates are dropped without regard to case.
 */
namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>
/// Pure participant model for body booleans. Only a subtraction keeps a separate main body;
/// for the other operations the main body joins the list of participating bodies.
/// </summary>
internal readonly record struct CombineOperandPlan(
    bool UsesMainBody,
    string? MainBodyName,
    IReadOnlyList<string> ToolBodyNames)
{
    public const int MinimumParticipatingBodies = 2;

    public int ParticipatingBodies => ToolBodyNames.Count + (UsesMainBody ? 1 : 0);
    public bool HasEnoughBodies => ParticipatingBodies >= MinimumParticipatingBodies;

    public IEnumerable<string> ParticipatingNames =>
        UsesMainBody && MainBodyName is { } main ? [main, .. ToolBodyNames] : ToolBodyNames;

    public static CombineOperandPlan For(
        CombineOperation operation,
        string? mainBodyName,
        IReadOnlyList<string> toolBodyNames)
    {
        // For Subtract, main "A" and tools ["B"], the main body is kept separate and the list is
        // ["B"], so two bodies take part.
        var usesMainBody = operation == CombineOperation.Subtract && !string.IsNullOrWhiteSpace(mainBodyName);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var active = new List<string>();
        // For Common, main "A" and tools ["B", "a", "C"], the list becomes ["A", "B", "C"]. The
        // "a" is dropped because it matches the already-seen main name.
        if (!string.IsNullOrWhiteSpace(mainBodyName))
        {
            seen.Add(mainBodyName);
            if (!usesMainBody)
            {
                active.Add(mainBodyName);
            }
        }
        foreach (var body in toolBodyNames)
        {
            if (!string.IsNullOrWhiteSpace(body) && seen.Add(body))
            {
                active.Add(body);
            }
        }
        return new CombineOperandPlan(usesMainBody, usesMainBody ? mainBodyName : null, active);
    }
}
