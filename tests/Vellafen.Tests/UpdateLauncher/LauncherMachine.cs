using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Vellafen.Shared;

namespace Vellafen.Tests.UpdateLauncher;

/// <summary>
/// A scratch machine for launcher runs: an install directory, the add-in's data folder, and
/// stand-in installer bundles (shell scripts) that record each run and put a Vellafen.AddIn.dll
/// of the version they "install" into the install directory, or remove it on /uninstall.
/// </summary>
internal sealed class LauncherMachine : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vellafen-launcher-" + Guid.NewGuid().ToString("N"));

    public LauncherMachine()
    {
        Directory.CreateDirectory(InstallDir);
        Directory.CreateDirectory(Updates);
    }

    public string InstallDir => Path.Combine(_root, "install");

    public string DataDir => Path.Combine(_root, "data");

    /// <summary>UpdatePaths.Root as the launcher resolves it with VELLAFEN_DATA_DIR set to DataDir.</summary>
    public string Updates => VellafenFolders.Under(DataDir).Local("updates");

    public string ResultFile => Path.Combine(Updates, "update-result.json");

    public string LogFile => Path.Combine(_root, "update.log");

    public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

    /// <summary>Each bundle run as "name arguments", in order.</summary>
    public string[] BundleRuns => File.Exists(RunsFile) ? File.ReadAllLines(RunsFile) : [];

    private string RunsFile => Path.Combine(_root, "bundle-runs.txt");

    private string AddInDll => Path.Combine(InstallDir, "Vellafen.AddIn.dll");

    /// <summary>The assembly version of the installed add-in, or null when none is installed.</summary>
    public string? Installed => File.Exists(AddInDll) ? AssemblyName.GetAssemblyName(AddInDll).Version!.ToString() : null;

    public void Install(string version) => File.Copy(Payload(version), AddInDll, overwrite: true);

    /// <summary>
    /// Writes a stand-in bundle that installs <paramref name="installs"/> (or nothing) and exits with the
    /// code (a Unix exit code keeps its low 8 bits only).
    /// </summary>
    public string Bundle(string path, string name, string? installs, int exitCode = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var install = installs is null ? ":" : $"cp '{Payload(installs)}' '{AddInDll}'";
        File.WriteAllText(path,
            $"#!/bin/sh\necho \"{name} $*\" >> '{RunsFile}'\n" +
            $"case \"$1\" in\n  /uninstall) rm -f '{AddInDll}' ;;\n  *) {install} ;;\nesac\nexit {exitCode}\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public string Bundle(string name, string? installs, int exitCode = 0) =>
        Bundle(Path.Combine(_root, name + ".exe"), name, installs, exitCode);

    public static string Sha256Of(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>Runs Vellafen.UpdateLauncher.exe under mono and returns its exit code and standard error.</summary>
    public (int ExitCode, string Error) Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Vellafen.UpdateLauncher.exe"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        start.EnvironmentVariables[VellafenFolders.RedirectVariable] = DataDir;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000))
        {
            process.Kill();
            throw new TimeoutException("The launcher did not finish.");
        }
        process.WaitForExit();
        return (process.ExitCode, error.Result);
    }

    /// <summary>A Vellafen.AddIn.dll carrying only its assembly version.</summary>
    private string Payload(string version)
    {
        var directory = Path.Combine(_root, "payload", version);
        var path = Path.Combine(directory, "Vellafen.AddIn.dll");
        if (File.Exists(path))
            return path;
        Directory.CreateDirectory(directory);
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
            new AssemblyName("Vellafen.AddIn") { Version = new Version(version) }, AssemblyBuilderAccess.Save, directory);
        assembly.DefineDynamicModule("Vellafen.AddIn", "Vellafen.AddIn.dll");
        assembly.Save("Vellafen.AddIn.dll");
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
