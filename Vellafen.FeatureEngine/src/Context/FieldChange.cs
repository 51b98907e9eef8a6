namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One field's before and after during a change — the field's key, the value it had
/// before and the value reported after.
/// </summary>
public sealed record FieldChange(string Key, string Before, string After);
