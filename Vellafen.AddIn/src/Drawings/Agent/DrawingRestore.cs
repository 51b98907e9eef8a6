using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>
/// How a drafting turn left the drawing: put back, not put back, or refused.
/// </summary>
internal abstract record DrawingRestore
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so PutBack, NotPutBack and
    /// Refused are the only possible outcomes.
    /// </summary>
    private DrawingRestore()
    {
    }

    /// <summary>The drawing is back on screen.</summary>
    public sealed record PutBack(string Kept, string NotReopened, IReadOnlyList<string> Unrecorded) : DrawingRestore;

    /// <summary>The drawing was not put back, for the given reason.</summary>
    public sealed record NotPutBack(string Reason) : DrawingRestore;

    /// <summary>Restoring the drawing was refused, for the given reason.</summary>
    public sealed record Refused(string Reason) : DrawingRestore;
}
