using System;
using System.IO;
using System.Reflection;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Puts the add-in's own drawing template where the host's new-document dialog can see it,
/// copying it from beside the add-in when the installed copy is missing or older.
/// </summary>
public sealed class BuiltInTemplateInstaller
{
    /// <summary>Name of the template document.</summary>
    public static readonly string FileName = "VELLAFEN Template.drwdot";

    public const string ShippedFolder = "Templates";

    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, DateTime> _lastWriteUtc;
    private readonly Action<string> _createDirectory;
    private readonly Action<string, string> _copy;

    public BuiltInTemplateInstaller(
        Func<string, bool>? fileExists = null, Func<string, DateTime>? lastWriteUtc = null,
        Action<string>? createDirectory = null, Action<string, string>? copy = null)
    {
        _fileExists = fileExists ?? File.Exists;
        _lastWriteUtc = lastWriteUtc ?? File.GetLastWriteTimeUtc;
        _createDirectory = createDirectory ?? (dir =>
        {
            Directory.CreateDirectory(dir);
        });
        _copy = copy ?? ((from, to) =>
        {
            File.Copy(from, to, overwrite: true);
        });
    }

    /// <summary>The folder the add-in assembly was loaded from — where the installer ships the template.</summary>
    public static string ShippedDirectory =>
        Path.GetDirectoryName(typeof(BuiltInTemplateInstaller).GetTypeInfo().Assembly.Location) ?? "";

    public enum Outcome
    {
        Installed,
        AlreadyCurrent,
        NotShipped,
        Failed,
    }

    /// <summary>
    /// Path is always the destination, even for NotShipped and Failed results where nothing was
    /// copied.
    /// </summary>
    public readonly record struct Result(Outcome Outcome, string Path, string? Diagnostic)
    {
        public bool Available => Outcome is Outcome.Installed or Outcome.AlreadyCurrent;
    }

    public Result Install(string? shippedDirectory = null, string? templatesDirectory = null)
    {
        // A null, empty or whitespace-only argument falls back to the default directory, for both
        // the shipped and the destination paths.
        var shipped = System.IO.Path.Combine(
            string.IsNullOrWhiteSpace(shippedDirectory) ? ShippedDirectory : shippedDirectory,
            ShippedFolder, FileName);
        var destination = System.IO.Path.Combine(
            string.IsNullOrWhiteSpace(templatesDirectory) ? DrawingTemplateLocator.DefaultTemplatesDirectory : templatesDirectory,
            FileName);

        if (!_fileExists(shipped))
        {
            return new Result(Outcome.NotShipped, destination,
                $"'{FileName}' is not beside the add-in at '{shipped}', so drawings fall back to the " +
                "host default drawing template.");
        }

        try
        {
            // Equal write times count as current, and an installed copy newer than the shipped one
            // is also left alone.
            if (_fileExists(destination) && _lastWriteUtc(destination) >= _lastWriteUtc(shipped))
            {
                return new Result(Outcome.AlreadyCurrent, destination, null);
            }

            // An empty string is passed when the destination has no directory part.
            _createDirectory(System.IO.Path.GetDirectoryName(destination) ?? "");
            _copy(shipped, destination);
            return new Result(Outcome.Installed, destination, null);
        }
        catch (Exception ex)
        {
            return new Result(Outcome.Failed, destination, $"{ex.GetType().Name}: {ex.Message}");
        }
    }
}
