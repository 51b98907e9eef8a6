/*
 * Pairs a picked file's path with its status and optional details.
 */
namespace Vellafen.AddIn.Core.Bridge;

internal sealed record PickFileStatus(
    string Path,
    string Status,
    string? Reason = null,
    int? Limit = null,
    string? NamesakePath = null);
