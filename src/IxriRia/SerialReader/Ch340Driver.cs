/*
 * Installs a bundled USB-serial driver package in two stages. Install runs in the normal process:
 * it checks the Windows build and the attached devices, then restarts the executing assembly
 * elevated with "--install-ch340" and turns that process's exit code back into a
 * DriverInstallResult through DecodeExitCode. RunElevatedHelper does the privileged work: it
 * repeats the checks, writes the embedded driver files into a new locked-down folder under the
 * Windows Temp directory, checks their SHA-256 hashes, runs pnputil on the INF and deletes the
 * folder. Both stages judge devices with GetEligibility, which passes WMI query results to
 * EvaluateDevices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;

namespace IxriRia.SerialReader
{
    /// <summary>
    /// Values double as process exit codes between the two stages; Cancelled and RebootRequired
    /// share their numbers with the native error 1223 and the pnputil code 3010 handled below, so
    /// those values pass through unchanged.
    /// </summary>
    internal enum DriverInstallResult
    {
        Success = 0,
        Failed = 1,
        NotNeeded = 10,
        ExistingDevice = 11,
        Unsupported = 50,
        Cancelled = 1223,
        RebootRequired = 3010
    }

    internal static class Ch340Driver
    {
        /// <summary>
        /// Each row holds a resource file name and its expected SHA-256 in uppercase hex. Resources
        /// are looked up under "IxriRia.Driver." plus that name.
        /// </summary>
        private static readonly string[,] Files = {
            {"CH341M64.sys", "D1F001401A28E43E20A3ED9CCFD5267A11FEF4A9846183BAB6A2CDB10ACB4237"},
            {"CH341PORTS.DLL", "9E79736E949897B8FF8E959E2B6B67EAD2AD061A4C63F72BFA70995023EF7E05"},
            {"CH341PORTSA64.DLL", "98707B112D079E05241298D1AB19BAC83E0A18D8334A5BC096C359A169838A0B"},
            {"CH341PT.DLL", "222F91AAEEDA5D8348552F0EDBB9125948DBFA38DACCEFAB7CA001EFC70FFC74"},
            {"CH341PTA64.DLL", "CB0FB42B6B3BA62AFF1999132DF9A41F3993F7F79EDE4B020048240934BF4F91"},
            {"CH341S64.sys", "83078D87254EE4F52F08498C0458F27308C7AB857278EDA59F8EC5BFD5E1D5CE"},
            {"CH341SER.CAT", "B5F2EF9FCDFAAC86243D47B26E77BC3378CABDEF18EBA3E04975C6403756BD28"},
            {"CH341SER.INF", "1BBB1DFE5E311F53C2AE3928493DD884CABC12F992C7414A9509B28BF1F729DF"},
            {"CH341SER.sys", "BD849760A396CE7E9B0BF04CE49D528DB63CAE2056A0B3187363C602C15110CF"}
        };
        /// <summary>
        /// Device ID prefixes accepted by EvaluateDevices; a matched device counts towards a
        /// successful install only when it matches the first entry.
        /// </summary>
        private static readonly string[] PackageIds = {
            @"USB\VID_1A86&PID_7523",
            @"USB\VID_1A86&PID_5523",
            @"USB\VID_1A86&PID_7522",
            @"USB\VID_1A86&PID_E523",
            @"USB\VID_4348&PID_5523"
        };

        /// <summary>
        /// Returns early without elevation when the build is too old or the device check does not
        /// give Success, so the elevation prompt appears only when an install can go ahead.
        /// </summary>
        internal static DriverInstallResult Install()
        {
            try
            {
                if (!SupportedWindows())
                    return DriverInstallResult.Unsupported;
                var eligibility = GetEligibility();
                if (eligibility != DriverInstallResult.Success)
                    return eligibility;
                var psi = new ProcessStartInfo();
                psi.FileName = Assembly.GetExecutingAssembly().Location;
                psi.Arguments = "--install-ch340";
                psi.WorkingDirectory = Path.GetDirectoryName(psi.FileName);
                // The runas verb requests elevation and takes effect only with shell execute,
                // which is why UseShellExecute is true here.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (var process = Process.Start(psi))
                {
                    if (process == null)
                        return DriverInstallResult.Failed;
                    // Blocks the caller until the elevated process ends.
                    process.WaitForExit();
                    return DecodeExitCode(process.ExitCode);
                }
            }
            catch (Win32Exception exception)
            {
                // Native error 1223 from starting the elevated process maps to Cancelled; any
                // other start failure is Failed.
                return exception.NativeErrorCode == 1223 ? DriverInstallResult.Cancelled : DriverInstallResult.Failed;
            }
            catch
            {
                return DriverInstallResult.Failed;
            }
        }

        /// <summary>
        /// Returns a DriverInstallResult value or the raw pnputil code as an int; a caller without
        /// the Administrator role gets Failed before anything is written.
        /// </summary>
        internal static int RunElevatedHelper()
        {
            // Set only after the folder exists and has passed the reparse point check; the finally
            // block cleans up only when it is non-null.
            string createdDirectory = null;
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                        return (int)DriverInstallResult.Failed;
                }
                if (!SupportedWindows())
                    return (int)DriverInstallResult.Unsupported;
                var eligibility = GetEligibility();
                if (eligibility != DriverInstallResult.Success)
                    return (int)eligibility;

                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // A new GUID in N format gives a fresh folder name on each run, IxriRia-CH340-
                // followed by 32 hex digits; an existing file or folder with that name ends the
                // run.
                string directory = Path.Combine(windows, "Temp", "IxriRia-CH340-" + Guid.NewGuid().ToString("N"));
                if (Directory.Exists(directory) || File.Exists(directory))
                    return (int)DriverInstallResult.Failed;
                var security = new DirectorySecurity();
                // Turns off inherited rules and copies none, so the folder carries only the two
                // explicit full-control rules for SYSTEM and Administrators, with Administrators
                // as owner, and these rules flow down to child items.
                security.SetAccessRuleProtection(true, false);
                var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                security.SetOwner(administrators);
                var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inheritance, PropagationFlags.None,
                    AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, inheritance,
                    PropagationFlags.None, AccessControlType.Allow));
                Directory.CreateDirectory(directory, security);
                // A folder that turns out to be a reparse point ends the run with Failed.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    return (int)DriverInstallResult.Failed;
                createdDirectory = directory;
                var assembly = Assembly.GetExecutingAssembly();
                var fileSecurity = new FileSecurity();
                // Each extracted file gets the same protected ACL as the folder, applied as the
                // file is created.
                fileSecurity.SetAccessRuleProtection(true, false);
                fileSecurity.SetOwner(administrators);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
                fileSecurity.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
                for (int index = 0; index < Files.GetLength(0); index++)
                {
                    string path = Path.Combine(directory, Files[index, 0]);
                    using (var source = assembly.GetManifestResourceStream("IxriRia.Driver." + Files[index, 0]))
                    {
                        if (source == null)
                            return (int)DriverInstallResult.Failed;
                        // CreateNew throws if a file with that name already exists; the exception
                        // lands in the outer catch and yields Failed.
                        using (var target = new FileStream(path, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096,
                            FileOptions.None, fileSecurity))
                        {
                            source.CopyTo(target);
                        }
                    }
                    using (var sha256 = SHA256.Create())
                    using (var stream = File.OpenRead(path))
                    {
                        // BitConverter gives uppercase pairs joined by dashes, such as 0A-FF, so
                        // removing the dashes yields the same uppercase form as the table; the
                        // ordinal comparison is case-sensitive, and any mismatch stops the run
                        // before pnputil starts.
                        string hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
                        if (!string.Equals(hash, Files[index, 1], StringComparison.Ordinal))
                            return (int)DriverInstallResult.Failed;
                    }
                }
                // Devices are queried again after extraction, so a change in the attached devices
                // since the first check stops the install.
                eligibility = GetEligibility();
                if (eligibility != DriverInstallResult.Success)
                    return (int)eligibility;

                // A 32-bit process on 64-bit Windows is redirected away from the native System32,
                // and Sysnative reaches it, so the native pnputil runs in either case.
                string sysnative = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
                string pnputil = Path.Combine(windows, sysnative, "pnputil.exe");
                // The INF path is quoted because it sits inside a single argument string; /install
                // also installs the added driver on matching devices.
                var psi = new ProcessStartInfo
                {
                    FileName = pnputil,
                    Arguments = "/add-driver \"" + Path.Combine(directory, "CH341SER.INF") + "\" /install",
                    WorkingDirectory = directory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var process = Process.Start(psi))
                {
                    if (process == null)
                        return (int)DriverInstallResult.Failed;
                    process.WaitForExit();
                    int code = process.ExitCode;
                    // pnputil returns 0 for success and 3010 when a reboot is needed; every other
                    // code becomes Failed.
                    return code == 0 || code == 3010 ? code : (int)DriverInstallResult.Failed;
                }
            }
            catch
            {
                // Any exception, including WMI, file system or ACL errors, yields Failed.
                return (int)DriverInstallResult.Failed;
            }
            finally
            {
                // Deletes each known file and then the folder non-recursively; errors are
                // swallowed, so cleanup never changes the returned code, and a leftover file makes
                // the folder delete fail without notice.
                if (createdDirectory != null)
                {
                    try
                    {
                        for (int index = 0; index < Files.GetLength(0); index++)
                            File.Delete(Path.Combine(createdDirectory, Files[index, 0]));
                        Directory.Delete(createdDirectory, false);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps an exit code from the elevated stage back to the enum; any value not listed, for
        /// example 5, becomes Failed.
        /// </summary>
        internal static DriverInstallResult DecodeExitCode(int code)
        {
            switch (code)
            {
                case (int)DriverInstallResult.Success:
                    return DriverInstallResult.Success;
                case (int)DriverInstallResult.NotNeeded:
                    return DriverInstallResult.NotNeeded;
                case (int)DriverInstallResult.ExistingDevice:
                    return DriverInstallResult.ExistingDevice;
                case (int)DriverInstallResult.Unsupported:
                    return DriverInstallResult.Unsupported;
                case (int)DriverInstallResult.Cancelled:
                    return DriverInstallResult.Cancelled;
                case (int)DriverInstallResult.RebootRequired:
                    return DriverInstallResult.RebootRequired;
                default:
                    return DriverInstallResult.Failed;
            }
        }

        /// <summary>
        /// Reads CurrentBuildNumber from the registry; a missing value or non-numeric text counts
        /// as unsupported, and builds below 14393 are rejected, so "14393" passes and "10586" does
        /// not.
        /// </summary>
        private static bool SupportedWindows()
        {
            var buildValue = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "CurrentBuildNumber",
                null);
            int build;
            return buildValue != null &&
                   int.TryParse(Convert.ToString(buildValue, CultureInfo.InvariantCulture), out build) &&
                   build >= 14393;
        }

        internal static DriverInstallResult GetEligibility()
        {
            var devices = new List<KeyValuePair<string, int>>();
            // The WMI LIKE filter narrows results to USB devices carrying either vendor ID string;
            // EvaluateDevices does the exact prefix matching.
            using (var searcher = new ManagementObjectSearcher(
                @"SELECT PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%VID_1A86%' OR PNPDeviceID LIKE 'USB%VID_4348%'"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    using (item)
                    {
                        // Entries without a device ID are skipped; a missing error code becomes
                        // -1, which matches neither special code in EvaluateDevices and so counts
                        // as unhealthy when the ID matches.
                        if (item["PNPDeviceID"] == null)
                            continue;
                        devices.Add(new KeyValuePair<string, int>(
                            Convert.ToString(item["PNPDeviceID"], CultureInfo.InvariantCulture),
                            item["ConfigManagerErrorCode"] == null ? -1 : Convert.ToInt32(item["ConfigManagerErrorCode"], CultureInfo.InvariantCulture)));
                    }
                }
            }
            return EvaluateDevices(devices);
        }

        /// <summary>
        /// Counts the devices that match PackageIds and, separately, those that match the first
        /// entry with code 28. Success needs exactly one matching device overall, and it must match
        /// the first entry with code 28; having no such device gives NotNeeded, and any extra match
        /// or other code gives ExistingDevice.
        /// </summary>
        internal static DriverInstallResult EvaluateDevices(IEnumerable<KeyValuePair<string, int>> devices)
        {
            int present = 0;
            int observed = 0;
            bool hasUnhealthyOrMismatchedDevice = false;
            foreach (var device in devices)
            {
                // Devices that report code 45 are ignored entirely.
                if (device.Value == 45)
                    continue;
                for (int index = 0; index < PackageIds.Length; index++)
                {
                    string id = device.Key;
                    string name = PackageIds[index];
                    // The ID must start with the prefix, ignoring case, and then either end or
                    // continue with a backslash or ampersand, so USB\VID_1A86&PID_7523\5&ABC
                    // matches the first entry while USB\VID_1A86&PID_75231 matches none.
                    if (id == null ||
                        !id.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                        (id.Length != name.Length && id[name.Length] != '\\' && id[name.Length] != '&'))
                    {
                        continue;
                    }
                    observed++;
                    if (device.Value != 28)
                        hasUnhealthyOrMismatchedDevice = true;
                    // Only a first-entry match with code 28 counts as present; the break after one
                    // match keeps a device from being counted twice.
                    if (index != 0 || device.Value != 28)
                        break;
                    present++;
                    break;
                }
            }
            if (present == 0)
                return DriverInstallResult.NotNeeded;
            // Example: a single device USB\VID_1A86&PID_7523\X with code 28 gives observed 1,
            // present 1 and no flag, so Success; adding USB\VID_4348&PID_5523\Y with code 0 makes
            // observed 2 and sets the flag, so ExistingDevice.
            return hasUnhealthyOrMismatchedDevice || observed != 1 || present != 1 ? DriverInstallResult.ExistingDevice : DriverInstallResult.Success;
        }
    }
}
