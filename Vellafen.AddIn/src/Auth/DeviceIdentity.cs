using System;
using System.Text;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Auth
{
    /// <summary>
    /// A key that names one of a signed-in user's devices, and a short human label for that device.
    /// Both are derived locally.
    ///
    /// <para><b>The key</b> is <see cref="Current"/>: the first 16 bytes (32 lowercase hex characters)
    /// of <c>SHA-256("vellafen-device:" + MachineGuid + "|" + UserName)</c>, with the machine name
    /// standing in for MachineGuid when the registry value cannot be read.</para>
    ///
    /// <para>MachineGuid alone is the shared base of the seed above, not the whole seed. MachineGuid
    /// is the same on every profile on a machine; folding the Windows user name in keeps two profiles
    /// of one installation from producing the same key.</para>
    ///
    /// <para><b>The label</b> is <see cref="FriendlyName"/>, <see cref="Environment.MachineName"/> —
    /// the human name Windows gives the machine, e.g. <c>"DESKTOP-AB12CD"</c>.</para>
    ///
    /// <para><b>Invariants this file must keep:</b></para>
    /// <list type="number">
    /// <item><description>Stable: the same machine and Windows user yield byte-identical key
    /// output across calls.</description></item>
    /// <item><description>Never throws. Registry or hostname read failure returns <c>null</c> (key)
    /// or a fixed fallback label, and the caller degrades.</description></item>
    /// </list>
    /// </summary>
    internal static class DeviceIdentity
    {
        /// <summary>
        /// HKLM subkey that holds the MachineGuid value.
        /// </summary>
        private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";

        /// <summary>
        /// Static and set only on success. A null key is not cached, so a failed derivation is
        /// retried on the next call.
        /// </summary>
        private static string _cached;
        private static string _cachedName;

        /// <summary>
        /// This installation's stable device key, or <c>null</c> when the seed cannot be read.
        /// </summary>
        public static string Current()
        {
            if (_cached is not null)
            {
                return _cached;
            }

            try
            {
                var seed = MachineSeed();
                // Blank only when both MachineGuid and the machine name are missing; the result is
                // then null rather than a hash of the prefix alone.
                if (string.IsNullOrWhiteSpace(seed))
                {
                    return null;
                }

                using var hash = System.Security.Cryptography.SHA256.Create();
                // The digest is 32 bytes. Only the first 16 are kept below, giving 32 hex
                // characters, lowercased because Convert.ToHexString writes uppercase.
                var digest = hash.ComputeHash(Encoding.UTF8.GetBytes("vellafen-device:" + seed));
                // 16 bytes = 128 bits — comfortably collision-resistant for one account's few devices.
                _cached = Convert.ToHexString(digest, 0, 16).ToLowerInvariant();
                return _cached;
            }
            catch (Exception e)
            {
                // Whatever fails here, treat it as "no key this time" rather than an account-level error.
                Logger.Warn("DeviceIdentity: could not derive a device id: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The suggested name for this device.
        /// </summary>
        /// <remarks>Not refreshed after first read. <c>null</c>/exception falls back to a
        /// fixed label rather than reporting a failure.</remarks>
        public static string FriendlyName()
        {
            if (_cachedName is not null)
            {
                return _cachedName;
            }

            try
            {
                // Read once. Later calls return this value even if the machine is renamed.
                _cachedName = Environment.MachineName;
            }
            catch
            {
                _cachedName = "Windows PC";
            }

            // A blank name also takes the fixed label, so the cached name is never null and the
            // first result sticks.
            if (string.IsNullOrWhiteSpace(_cachedName))
            {
                _cachedName = "Windows PC";
            }

            return _cachedName;
        }

        /// <remarks>
        /// MachineGuid, or the machine name when MachineGuid cannot be read, then the Windows user
        /// name appended. Empty when neither MachineGuid nor the machine name is available.
        /// </remarks>
        private static string MachineSeed()
        {
            string id = null;
            try
            {
                // Registry64 view, so a 32-bit host process reads the same MachineGuid as a 64-bit
                // one instead of a redirected view.
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64);
                using var crypto = hklm.OpenSubKey(CryptographyKey);
                // A missing key or a non-string value reads as null and falls back to the machine
                // name.
                id = crypto?.GetValue("MachineGuid") as string;
            }
            catch (Exception e)
            {
                // Hardened-host restriction: degrade rather than surface as failure.
                Logger.Warn("DeviceIdentity: MachineGuid unreadable: " + e.Message);
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                // The machine name still yields a stable hash for this machine rather than
                // disabling device identity entirely.
                id = SafeMachineName();
            }
            // Empty, not null. Current treats both as having no seed.
            if (string.IsNullOrWhiteSpace(id))
            {
                return "";
            }

            // An empty user name still yields a stable seed that ends in "|".
            return id + "|" + SafeUserName();
        }

        /// <summary>
        /// The Windows user name the installation is scoped by.
        /// Empty rather than <c>null</c> on an access failure, like hostname.
        /// </summary>
        private static string SafeUserName()
        {
            try
            {
                return Environment.UserName ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string SafeMachineName()
        {
            try
            {
                return Environment.MachineName ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
