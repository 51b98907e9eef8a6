using System.Collections.Generic;
using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What generating a drawing against a target model means: draw it (possibly after saying a few
/// lines first), or stop and tell the user to open it.
/// </summary>
public abstract record GenerationModel
{
    private GenerationModel() { }

    /// <summary>The model to draw; <see cref="Said"/> holds lines to say before drawing starts, when there are any.</summary>
    public sealed record Draw(string? Path, IReadOnlyList<LocalizedText>? Said = null) : GenerationModel;

    /// <summary>The turn ends on <see cref="Said"/>: the model must be opened before it can be drawn.</summary>
    public sealed record OpenIt(LocalizedText Said) : GenerationModel;
}
