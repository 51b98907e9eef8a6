using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Agent;

/// <summary>One params shape offered to the model and the operations that take it.</summary>
public sealed record OfferedParams(IReadOnlyList<string> Ops, JsonObject Shape);
