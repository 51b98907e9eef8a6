using System;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>
/// What a drafting turn is given: the host, the skills and standard source, the group ledger,
/// the offer, the operation catalog and the callbacks the turn reports through.
/// </summary>
internal sealed record DrawingsTurnSetup(
    IDrawingsSolidWorks SolidWorks,
    IDrawingsSkills Skills,
    IDrawingsStandardSource Standard,
    DrawingGroupLedger Groups,
    DrawingsAgentOffer Offer,
    DrawingOpCatalog Catalog,
    Action<DrawingsTurnProgress> Progress,
    Action<LocalizedText> Notice,
    Action<LocalizedText> Refusal,
    Action<string, string> Moved)
{
    /// <summary>
    /// Optional; null means no drawing path was supplied to the turn.
    /// </summary>
    public string? DrawingPath { get; init; }

    /// <summary>The reply given when no drawing is open.</summary>
    public required string NoDrawing { get; init; }

    /// <summary>
    /// Optional; null means the turn was given no model path.
    /// </summary>
    public string? ModelPath { get; init; }

    /// <summary>
    /// Defaults to "asme" when the setup does not set it; any other string is passed on unchecked
    /// here.
    /// </summary>
    public string Defaults { get; init; } = "asme";
}

/// <summary>One step report of a running turn, with the number of operations.</summary>
internal sealed record DrawingsTurnProgress(DrawingsTurnStep Step, int Operations = 0);
