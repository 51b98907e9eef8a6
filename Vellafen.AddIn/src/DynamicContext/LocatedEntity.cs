namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// A single-dispatch <c>locate_feature_entity</c> result: the entity id and, when the
/// located entity is a component of an assembly, which one. Top-level features carry
/// <see cref="ComponentName"/> == null.
///
/// <see cref="ComponentName"/> does not guard against state drift, so the memo keys entries
/// by the owning document and its revision.
/// </summary>
internal readonly record struct LocatedEntity(string Pid, string? ComponentName);
