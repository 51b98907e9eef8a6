using System;
using System.Collections.Generic;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The equivalence drawing configurations share: two configuration names are the same
/// configuration when they are equal ignoring letter case.
/// </summary>
public static class ConfigurationNames
{
    /// <summary>Ordinal, ignoring letter case: names that differ in anything but case are different configurations.</summary>
    public static StringComparer Comparer { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>Are two configuration names the same configuration.</summary>
    public static bool Same(string one, string other) => Comparer.Equals(one, other);
}
