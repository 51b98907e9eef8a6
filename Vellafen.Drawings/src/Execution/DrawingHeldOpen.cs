using System.IO;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Why an edit could not even be set out: the drawing it would go into is held
/// open, so nothing was created.
/// </summary>
public abstract record DrawingHeldOpen
{
    /// <summary>
    /// The constructor is private, so the three nested records are the only kinds of refusal there
    /// can be.
    /// </summary>
    private DrawingHeldOpen(string path)
    {
        Path = path;
    }

    /// <summary>
    /// The full path as given; each refusal shows only the file name from it.
    /// </summary>
    public string Path { get; }

    /// <summary>The sentence that tells the user why nothing was created.</summary>
    public abstract string Refusal { get; }

    public sealed record WithUnsavedChanges : DrawingHeldOpen
    {
        public WithUnsavedChanges(string path) : base(path)
        {
        }

        public override string Refusal => $"{System.IO.Path.GetFileName(Path)} is open in SolidWorks with unsaved changes, so nothing was created — save it or close it, then ask again";
    }

    public sealed record ByANamesake : DrawingHeldOpen
    {
        public ByANamesake(string path) : base(path)
        {
        }

        /// <summary>
        /// The wording of the namesake case comes from NamesakeRefusal, which is given both the
        /// file name and the full path.
        /// </summary>
        public override string Refusal => $"{new NamesakeRefusal(System.IO.Path.GetFileName(Path), Path).Clause}, so nothing was created — close it, then ask again";
    }

    public sealed record LeftByAnEarlierRun : DrawingHeldOpen
    {
        public LeftByAnEarlierRun(string path) : base(path)
        {
        }

        public override string Refusal => $"{System.IO.Path.GetFileName(Path)}, left open by an earlier run, could not be closed, so nothing was built. Close it in SolidWorks and try again.";
    }
}
