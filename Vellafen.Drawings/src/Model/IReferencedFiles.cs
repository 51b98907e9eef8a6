namespace Vellafen.Drawings.Model;

/// <summary>
/// What <see cref="ReferencedFileProbe"/> asks of the disk: whether a volume root answers at all,
/// and whether one file exists.
/// </summary>
public interface IReferencedFiles
{
    bool RootAnswers(string root);

    bool Exists(string file);
}
