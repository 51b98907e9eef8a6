namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>Marks a native feature tool class as one the tool registry lists.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RegisterToolAttribute : Attribute
{
}
