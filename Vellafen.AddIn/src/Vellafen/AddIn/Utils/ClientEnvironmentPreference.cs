using System;
using System.IO;
using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// The environment preference: <c>update-channel.txt</c> in the roaming folder, holding an environment name.
/// One place reads it and one place writes it.
/// </summary>
public static class ClientEnvironmentPreference
{
    private const string FileName = "update-channel.txt";
    private static string FilePath => VellafenFolders.Current.Roaming(FileName);

    /// <summary>
    /// True once the user has <i>explicitly</i> chosen an environment, as opposed to merely being on the one baked in.
    /// </summary>
    public static bool HasChoice
    {
        get
        {
            try
            {
                // Only the file's existence counts, so even a file holding an unknown name reads
                // as a choice.
                return File.Exists(FilePath);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>The environment this client serves from. A missing or unreadable file is the baked-in default.</summary>
    public static string ReadEnvironment()
    {
        try
        {
            // The content is trimmed, and unknown names fall back to the default, so a stray value
            // never selects an unlisted environment.
            return EnvironmentOf(File.ReadAllText(FilePath).Trim());
        }
        catch
        {
            // Any read failure, including a missing file, means the default environment.
            return VellafenApiBase.DefaultEnvironment;
        }
    }

    /// <summary>Serve from the environment behind <paramref name="channel"/> from here on; null on success, otherwise the error message.</summary>
    public static string Choose(string channel)
    {
        // An unrecognised channel falls back to the default environment's channel before being
        // mapped to an environment.
        var environment = Vellafen.Shared.VellafenEnvironments.ForChannel(
            Vellafen.Shared.VellafenEnvironments.NormalizeChannel(channel, Vellafen.Shared.VellafenEnvironments.ChannelOf(VellafenApiBase.DefaultEnvironment)));

        // Choosing the environment already recorded is a no-op.
        if (string.Equals(environment, ReadEnvironment(), StringComparison.Ordinal) && HasChoice)
        {
            return null;
        }

        try
        {
            // The parent folder is created first because writing to a missing folder would throw.
            var file = FilePath;
            var directory = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(file, environment);
            Logger.Info("ClientEnvironmentPreference: now serving from the " + environment + " environment.");
            return null;
        }
        catch (Exception e)
        {
            Logger.Warn("ClientEnvironmentPreference.Choose could not record '" + environment + "': " + e.Message);
            // Returns the exception message instead of throwing, so callers must check for
            // non-null.
            return e.Message;
        }
        finally
        {
            // The base URLs must reflect the new choice everywhere from now on, so the cache is dropped.
            VellafenApiBase.ClearCache();
        }
    }

    /// <summary>Which channel <see cref="ReadEnvironment"/> answers for. The default environment's channel unless chosen.</summary>
    public static string ReadChannel() => Vellafen.Shared.VellafenEnvironments.ChannelOf(ReadEnvironment());

    // An unknown stored value falls back to the default environment.
    private static string EnvironmentOf(string stored) => !Vellafen.Shared.VellafenEnvironments.IsKnown(stored)
        ? VellafenApiBase.DefaultEnvironment
        : Vellafen.Shared.VellafenEnvironments.Normalize(stored, "prod");
}
