using System;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Compact identity for one selected model object: enough to name it to another tool (pid), what it is (type), and its context (owning
/// component).
/// </summary>
public sealed record SelectionIdentity(string Pid, string Type, string Name, string ComponentName, string ComponentPid);
