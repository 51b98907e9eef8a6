using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context;

/// <summary>One changed feature, with generic field-by-field changes. <paramref name="Changes"/> includes a <c>"type"</c> entry when the feature type changed and a <c>"suppressed"</c> entry when the suppression state changed; everything else is read from the serialized fact pairs.</summary>
public sealed record FeatureChange(string Name, string TypeName, IReadOnlyList<FieldChange> Changes);
