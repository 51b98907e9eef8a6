namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Part-to-part mate diagnosis for a placed component.
/// </summary>
internal sealed record MateDiagnostics(
    // One entry per diagnosable mate.
    List<Dictionary<string, object?>> Mates,
    string CompletenessCaveat);
