namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// A picked or attached reference file that is not taken: its path and the refusal code; a
/// refusal over a same-named file open elsewhere names that file as <see cref="NamesakePath"/>,
/// and one that carries more to say (the part type it is of) has it as <see cref="Detail"/>.
/// </summary>
public sealed record RefusedReference(string Path, string Reason, string? NamesakePath = null, string? Detail = null)
{
    public static RefusedReference Of(string path, PickRefusal why) => new(path, why.Reason, why.NamesakePath, why.Detail);
}
