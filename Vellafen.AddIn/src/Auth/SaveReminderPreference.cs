using System;
using System.IO;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Auth
{
    /// <summary>
    /// The save reminder preference — whether the reminder dialog keeps coming back, stored in
    /// <c>keep-save-reminder.txt</c> in the cache directory.
    /// </summary>
    /// <remarks>
    /// Defaults OFF: a missing or unreadable file reads as not enabled.
    /// </remarks>
    public static class SaveReminderPreference
    {
        private const string FileName = "keep-save-reminder.txt";

        private static string FilePath => CacheFileIo.VellafenCacheDir(FileName);

        public static bool KeepEnabled
        {
            get
            {
                try
                {
                    // Only "1" after trimming enables. "true", "0", a missing file and any read
                    // error all read as off.
                    return File.ReadAllText(FilePath).Trim() == "1";
                }
                catch
                {
                    return false;
                }
            }
        }

        public static void Save(bool keepEnabled)
        {
            try
            {
                var path = FilePath;
                var dir = Path.GetDirectoryName(path);
                // The cache directory may not exist yet. File.WriteAllText does not create
                // folders.
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText(path, keepEnabled ? "1" : "0");
            }
            catch (Exception e)
            {
                // A failed save is only logged. The next read returns whatever the file already
                // held, or off.
                Logger.Warn("SaveReminderPreference.Save failed (non-fatal): " + e.Message);
            }
        }
    }
}
