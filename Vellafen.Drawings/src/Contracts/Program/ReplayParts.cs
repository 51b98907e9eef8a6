using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Program;

/// <summary>A view recorded in a replayed reference: where it sits, how it looks, and its cuts.</summary>
public sealed class ReplayView
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("direction")] public string Direction { get; set; } = "";
    [JsonPropertyName("baseView")] public string? BaseView { get; set; }
    /// <summary>The view's position on the sheet in millimetres; null when not recorded.</summary>
    [JsonPropertyName("positionMm")] public double[]? PositionMm { get; set; }
    [JsonPropertyName("scale")] public double? Scale { get; set; }
    [JsonPropertyName("sectionLines")] public List<ReplaySectionLine> SectionLines { get; set; } = new();
    [JsonPropertyName("detail")] public ReplayDetail? Detail { get; set; }
}

/// <summary>A section line recorded on a replayed view, in view millimetres [x0, y0, x1, y1].</summary>
public sealed class ReplaySectionLine
{
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("lineViewMm")] public double[]? LineViewMm { get; set; }
}

/// <summary>A note recorded in a replayed reference.</summary>
public sealed class ReplayNote
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("positionMm")] public double[]? PositionMm { get; set; }
}

/// <summary>A table recorded in a replayed reference.</summary>
public sealed class ReplayTable
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("positionMm")] public double[]? PositionMm { get; set; }
    [JsonPropertyName("anchored")] public bool? Anchored { get; set; }
    [JsonPropertyName("columns")] public List<string> Columns { get; set; } = new();
}

/// <summary>A remark a program carries: a code, its message, and the view or feature it is about.</summary>
public sealed class ProgramMarker
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("view")] public string? View { get; set; }
    [JsonPropertyName("feature")] public string? Feature { get; set; }
}
