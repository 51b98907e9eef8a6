namespace Vellafen.Drawings.Contracts.Agent;

using System.Collections.Generic;

/// <summary>Names only. The schemas sent to the Agent are <see cref="DrawingsAgentToolSchemas"/>.</summary>
public static class DrawingsAgentToolNames
{
    /// <summary>
    /// These strings are the tool names the Agent calls, so renaming one changes the contract the
    /// Agent sees.
    /// </summary>
    public const string Query = "cad_query";
    public const string Ops   = "cad_ops";
    public const string Run   = "cad_run";
    public const string Undo  = "cad_undo";

    /// <summary>Every tool this assistant puts before the Agent, in the order the Agent is shown them.</summary>
    public static readonly IReadOnlyList<string> All = new[] { Query, Ops, Run, Undo };

    /// <summary>Only these change the drawing.</summary>
    public static readonly IReadOnlyList<string> Writing = new[] { Run, Undo };
}
