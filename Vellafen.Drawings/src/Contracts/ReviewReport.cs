using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>The items a review of a drawing sheet found.</summary>
public sealed record ReviewReport(
    [property: JsonPropertyName("items")] IReadOnlyList<ReviewItem> Items);
