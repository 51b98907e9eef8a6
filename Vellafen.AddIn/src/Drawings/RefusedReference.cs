namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// A picked or attached reference file that is not taken: its path and the refusal code; a
/// refusal over a same-named file open elsewhere names that file as <see cref="NamesakePath"/>, and
/// <see cref="Detail"/> carries the one fact behind the reason where the reason alone does not say it.
/// </summary>
public sealed record RefusedReference(string Path, string Reason, string? NamesakePath = null, string? Detail = null)
{
    public static RefusedReference Of(string path, PickRefusal why) => new(path, why.Reason, why.NamesakePath, why.Detail);
}
