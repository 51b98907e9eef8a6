namespace Vellafen.AddIn.Utils;

/// <summary>
/// The outcome of reading one Windows Error Reporting report: its status, and the report
/// itself when one could be read.
/// </summary>
internal sealed record WerReportRead(WerReportStatus Status, WerReport? Report);
