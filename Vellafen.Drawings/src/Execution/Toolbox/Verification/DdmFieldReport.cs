using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>An alteration that was found without being announced. The handle and the
/// key say which object; the field and its values say what happened to it.</summary>
public sealed record DdmFieldReport(
    DdmElementKind Kind,
    string Key,
    string Handle,
    string Owner,
    string Field,
    bool Placement,
    string Before,
    string After,
    IReadOnlyList<double> By);
