using System;

namespace Vellafen.Drawings.Replica;

/// <summary>A refusal raised while picking an ordinate.</summary>
internal sealed class OrdinatePickedException(string message) : Exception(message);
