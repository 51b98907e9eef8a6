namespace Vellafen.AddIn.Utils;

/// <summary>What reading a Windows Error Reporting report found.</summary>
public enum WerReportStatus
{
    Read,
    NoReport,
    Unattributed,
    Unreadable,
    Unrecognized,
}
