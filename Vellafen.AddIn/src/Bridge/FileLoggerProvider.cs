namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// An ILoggerProvider over the addin's own <see cref="Vellafen.AddIn.Utils.Logger"/>
/// so engine logs come out in the user's addin log too.
/// </summary>
internal sealed class FileLoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider {
  public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) =>
      new FileLogger(categoryName);

  // The logger writes to the addin's own static log, so nothing here owns a resource to release.
  public void Dispose() { }
}

internal sealed class FileLogger : Microsoft.Extensions.Logging.ILogger {
  private readonly string _categoryName;

  public FileLogger(string categoryName) {
    _categoryName = categoryName;
  }

  /// <summary>
  /// Scopes are not kept, so scope state never appears in the log.
  /// </summary>
  public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

  /// <summary>
  /// Every level is enabled, so any filtering has to happen in the logging pipeline, not here.
  /// </summary>
  public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;

  public void Log<TState>(
      Microsoft.Extensions.Logging.LogLevel logLevel,
      Microsoft.Extensions.Logging.EventId eventId,
      TState state,
      Exception? exception,
      Func<TState, Exception?, string> formatter) {
    if (!this.IsEnabled(logLevel)) {
      return;
    }

    // The category prefix lets engine lines be told apart in the shared add-in log.
    var msg = $"[{_categoryName}] {formatter(state, exception)}";
    switch (logLevel) {
      case Microsoft.Extensions.Logging.LogLevel.Error:
      case Microsoft.Extensions.Logging.LogLevel.Critical:
        // Only errors and critical entries pass the exception on; the other levels log the
        // formatted message alone.
        Vellafen.AddIn.Utils.Logger.Error(msg, exception);
        break;
      case Microsoft.Extensions.Logging.LogLevel.Warning:
        Vellafen.AddIn.Utils.Logger.Warn(msg);
        break;
      case Microsoft.Extensions.Logging.LogLevel.Trace:
      case Microsoft.Extensions.Logging.LogLevel.Debug:
        Vellafen.AddIn.Utils.Logger.Debug(msg);
        break;
      // Information and any other level fall back to Info.
      default:
        Vellafen.AddIn.Utils.Logger.Info(msg);
        break;
    }
  }
}
