using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>One annotation, for the census. Its handle is the proof that it is the
/// object the drawing contains; its fields are how it will be compared later.</summary>
public sealed record DdmElementReport(
    DdmElementKind Kind,
    string Key,
    string Handle,
    string? Owner,
    IReadOnlyDictionary<string, string> Fields);
