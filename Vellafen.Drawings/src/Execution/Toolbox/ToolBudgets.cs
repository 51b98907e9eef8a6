/*
 * Holds fixed time budgets in milliseconds; WholeDocument returns the same 180000 as
 * WholeDocumentMs, but as a TimeSpan.
 */
using System;

namespace Vellafen.Drawings.Execution.Toolbox;

public static class ToolBudgets
{
	public const int DefaultMs = 20000;

	public const int ViewCreationMs = 60000;

	public const int TableMs = 120000;

	public const int ReadMs = 30000;

	public const int SnapshotMs = 60000;

	public const int WholeDocumentMs = 180000;

	public static TimeSpan WholeDocument => TimeSpan.FromMilliseconds(180000L, 0L);
}
