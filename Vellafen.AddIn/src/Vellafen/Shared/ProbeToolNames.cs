using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.Shared;

/// <summary>The name of every tool the agent's registry serves.</summary>
internal static class ProbeToolNames
{
    public static IReadOnlyList<string> All { get; } = AgentToolRegistry.All.Select(tool => tool.Name).ToList();
}
