using System;
using System.Collections.Generic;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// The sheet an instructions run works on, and what it reports through.
    /// </summary>
    internal sealed record DrawingInstructionsSheet(
        IDrawingSubsystem Subsystem,
        string DrawingPath,
        DrawingPlan Plan,
        IReadOnlyList<string> CreatedViews,
        ModelContextSummary Model,
        string Conversation,
        Action<LocalizedText> OnStep,
        Action<LocalizedText> OnLog);
}
