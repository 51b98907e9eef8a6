namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The one file picker the chat panel's browse buttons open.
/// </summary>
internal static class HostFilePicker {
  /// <summary>
  /// One showing's file selection, or nothing: a picker that fails ends exactly as an owner's
  /// cancel does, and no exception escapes — an escape here would visit every message handler
  /// around it and read them all as broken.
  /// </summary>
  internal static string[] Show(
      Vellafen.AddIn.Utils.ISolidWorksThreadDispatcher dispatcher,
      string title,
      string filter,
      bool multiselect) {
    try {
      // The dialog is opened through the SolidWorks thread dispatcher, and disposed on that same
      // thread.
      return dispatcher.Invoke(() => {
        using var openFileDialog = new System.Windows.Forms.OpenFileDialog { Multiselect = multiselect, Title = title, Filter = filter };
        return openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
            ? openFileDialog.FileNames
            : [];
      });
    } catch (Exception e) {
      Vellafen.AddIn.Utils.Logger.Error($"[Bridge] file picker '{title}' failed: {e.Message}");
      return [];
    }
  }

  internal static string ShowSingle(
      Vellafen.AddIn.Utils.ISolidWorksThreadDispatcher dispatcher,
      string title,
      string filter) =>
      Show(dispatcher, title, filter, multiselect: false) is [var path, ..] ? path : string.Empty;
}
