/*
 * Named time limits that callers pass as timeouts or to Deadline; the send methods use Interactive
 * when given none. Several limits come from shared budgets.
 */
using System;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Api;

public static class VellafenApiTimeouts
{
    /// <summary>
    /// A property, so the ceiling is read on each access.
    /// </summary>
    public static TimeSpan Inference => GatewayLimits.TurnCeiling;

    public static readonly TimeSpan Interactive = TimeSpan.FromSeconds(60);

    public static readonly TimeSpan Background = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan AccountReadAttempt = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan Download = TimeSpan.FromMinutes(30);

    public static readonly TimeSpan Prompt = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan Preflight = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan Telemetry = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Static readonly, so it is copied once when this type initializes.
    /// </summary>
    public static readonly TimeSpan ConceptTurn = ConceptTurnBudget.ClientCeiling;

    public static readonly TimeSpan WebResearch = WebResearchBudget.ClientCeiling;
}
