namespace Vellafen.AddIn.Core.Version;

/// <summary>How pressing an offered update is.</summary>
public enum UpdateSeverity
{
    Optional,
    Mandatory,
}
