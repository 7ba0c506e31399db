/*
 * Builds a read-only snapshot of the local Windows machine: installed programs from the registry
 * uninstall keys, hardware and OS details and installed hotfixes from WMI queries, and a device
 * identity from the host name, the BIOS serial and the registry MachineGuid. Each source is read
 * in its own try block and falls back to "N/A", "PC", an empty string or an empty list, so one
 * failing source does not stop the others. When an installed program's registry entry lacks
 * version values, the version is read from the file version resources of executables found on
 * disk. The class keeps no state between calls.
 */
using System.Globalization;
using System.IO;
using AssetCollector.Models;
using Microsoft.Win32;

namespace AssetCollector.Services.Collectors;

internal sealed class AssetSnapshotCollector
{
    /// <summary>
    /// Runs the three collectors one after another on a thread-pool thread, so the caller awaits a
    /// single task; each collector swallows its own failures, so the task completes with whatever
    /// could be read.
    /// </summary>
    public Task<CollectedSnapshot> CollectAsync()
    {
        return Task.Run(() =>
        {
            var software = CollectSoftware();
            var hardware = CollectHardware();
            var updates = CollectWindowsUpdates();
            return new CollectedSnapshot(software, hardware, updates);
        });
    }

    /// <summary>
    /// Runs synchronously on the calling thread; unreadable sources appear as "N/A" rather than as
    /// an exception.
    /// </summary>
    public DeviceIdentity CollectDeviceIdentity()
    {
        var hostname = Environment.MachineName;
        var serialNumber = GetBiosSerialNumber();
        var machineId = GetMachineGuid();
        return new DeviceIdentity(hostname, serialNumber, machineId);
    }

    /// <summary>
    /// The dictionary is keyed by name|version|publisher, ignoring case, and ReadUninstallRegistry
    /// never overwrites an existing key. For duplicates, the first hive and view in this read order
    /// decides which record is kept. The result is sorted by name, ignoring case.
    /// </summary>
    private static IReadOnlyList<CollectedSoftware> CollectSoftware()
    {
        var found = new Dictionary<string, CollectedSoftware>(StringComparer.OrdinalIgnoreCase);

        ReadUninstallRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, found);
        ReadUninstallRegistry(RegistryHive.LocalMachine, RegistryView.Registry32, found);
        ReadUninstallRegistry(RegistryHive.CurrentUser, RegistryView.Registry64, found);
        ReadUninstallRegistry(RegistryHive.CurrentUser, RegistryView.Registry32, found);

        return found.Values.OrderBy(value => value.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Adds one CollectedSoftware for each uninstall subkey with a non-blank DisplayName. Entries
    /// whose InstallLocation is set but does not exist are skipped, and so are entries whose
    /// name|version|publisher key is already present. A hive or view without the uninstall key adds
    /// nothing.
    /// </summary>
    private static void ReadUninstallRegistry(
        RegistryHive hive,
        RegistryView view,
        IDictionary<string, CollectedSoftware> target)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstallKey is null)
            {
                return;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                try
                {
                    using var subKey = uninstallKey.OpenSubKey(subKeyName);
                    if (subKey is null)
                    {
                        continue;
                    }

                    // A DisplayName that is not a string value becomes null through "as", and the
                    // entry is skipped.
                    var name = (subKey.GetValue("DisplayName") as string)?.Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    // The version may be empty when no source yields one; the empty value still
                    // becomes part of the key.
                    var version = ResolveSoftwareVersion(subKey, name, subKeyName);

                    var publisher = (subKey.GetValue("Publisher") as string ?? string.Empty).Trim();
                    var installLocation = (subKey.GetValue("InstallLocation") as string ?? string.Empty).Trim();
                    // A blank InstallLocation is accepted. Only a non-blank path to a folder that
                    // is missing drops the entry.
                    if (!string.IsNullOrWhiteSpace(installLocation) && !Directory.Exists(installLocation))
                    {
                        continue;
                    }

                    // For example "Tool|2.1|Vendor". Two entries that differ only in publisher are
                    // kept as separate records.
                    var compositeKey = $"{name}|{version}|{publisher}";
                    // Keeps the record read first instead of letting later hives or views replace
                    // it.
                    if (target.ContainsKey(compositeKey))
                    {
                        continue;
                    }

                    target[compositeKey] = new CollectedSoftware(name, version, publisher);
                }
                catch
                {
                    // An entry that cannot be opened or read is skipped, and the rest of the
                    // hive is still read.
                }
            }
        }
        catch
        {
            // 収集できない環境でもCLI全体を止めない
        }
    }

    /// <summary>
    /// Each field is queried on its own, so a failing WMI class leaves only that field as "N/A".
    /// </summary>
    private static CollectedHardware CollectHardware()
    {
        var processor = QueryWmiFirstValue("SELECT Name FROM Win32_Processor", "Name");
        var ram = QueryTotalRam();
        var diskSummary = QueryDiskSummary();
        var osName = QueryWmiFirstValue("SELECT Caption FROM Win32_OperatingSystem", "Caption");
        var manufacturer = QueryWmiFirstValue("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer");
        var model = QueryWmiFirstValue("SELECT Model FROM Win32_ComputerSystem", "Model");
        var productVersion = QueryWmiFirstValue("SELECT Version FROM Win32_ComputerSystemProduct", "Version");
        var deviceType = QueryDeviceType();

        return new CollectedHardware(
            processor,
            ram,
            diskSummary,
            osName,
            manufacturer,
            model,
            productVersion,
            deviceType);
    }

    /// <summary>
    /// Only the first enclosure with a non-empty ChassisTypes array decides, and only the first
    /// code in that array. Codes outside the three listed groups, no enclosure at all, or a WMI
    /// error all give "PC".
    /// </summary>
    private static string QueryDeviceType()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ChassisTypes FROM Win32_SystemEnclosure");

            foreach (var result in searcher.Get())
            {
                using var item = (System.Management.ManagementObject)result;
                var chassisTypes = item["ChassisTypes"] as ushort[];
                if (chassisTypes is null || chassisTypes.Length == 0)
                {
                    continue;
                }

                return chassisTypes[0] switch
                {
                    8 or 9 or 10 or 11 or 14 or 15 => "ノートPC",
                    3 or 4 or 5 or 6 or 7 or 13 => "デスクトップPC",
                    17 => "サーバー",
                    _ => "PC"
                };
            }
        }
        catch
        {
        }

        return "PC";
    }

    /// <summary>
    /// Hotfixes without an ID are dropped. InstalledOn is kept as the raw WMI text, or empty when
    /// absent, and is not parsed as a date. The list lives outside the try block, so an error part
    /// way through still returns the entries read before it. The result is sorted by ID, ignoring
    /// case.
    /// </summary>
    private static IReadOnlyList<CollectedWindowsUpdate> CollectWindowsUpdates()
    {
        var items = new List<CollectedWindowsUpdate>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering");
            foreach (var result in searcher.Get())
            {
                using var item = (System.Management.ManagementObject)result;
                var hotFixId = item["HotFixID"]?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(hotFixId))
                {
                    continue;
                }

                var installedOn = item["InstalledOn"]?.ToString() ?? string.Empty;
                items.Add(new CollectedWindowsUpdate(hotFixId, installedOn));
            }
        }
        catch
        {
        }

        return items.OrderBy(value => value.HotFixId, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Walks the result instances in order and returns the first one that has at least one
    /// non-blank requested field. Its trimmed non-blank values are joined with single spaces; for
    /// example, values " A1 " and null give "A1". Returns "N/A" when no instance qualifies or the
    /// query throws, so the result is never blank.
    /// </summary>
    private static string QueryWmiFirstValue(string query, params string[] fields)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            foreach (var result in searcher.Get())
            {
                using var item = (System.Management.ManagementObject)result;
                var values = new List<string>();
                foreach (var field in fields)
                {
                    var value = item[field]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        values.Add(value.Trim());
                    }
                }

                if (values.Count > 0)
                {
                    return string.Join(" ", values);
                }
            }
        }
        catch
        {
        }

        return "N/A";
    }

    /// <summary>
    /// Sums Capacity in bytes over every memory module and skips values that don't parse as ulong.
    /// For example, two modules of 8589934592 bytes total 17179869184, which divided by 1024³ gives
    /// 16, formatted as "16.0 GB". The interpolation formats with the current culture.
    /// </summary>
    private static string QueryTotalRam()
    {
        try
        {
            double totalBytes = 0;
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Capacity FROM Win32_PhysicalMemory");
            foreach (var result in searcher.Get())
            {
                using var item = (System.Management.ManagementObject)result;
                if (ulong.TryParse(item["Capacity"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var capacity))
                {
                    totalBytes += capacity;
                }
            }

            // A zero total, when no module was found or none had a parseable capacity, falls
            // through to "N/A".
            if (totalBytes > 0)
            {
                var totalGb = totalBytes / 1024d / 1024d / 1024d;
                return $"{totalGb:F1} GB";
            }
        }
        catch
        {
        }

        return "N/A";
    }

    /// <summary>
    /// Lists each disk with a non-blank model as "Model (size GB)", with size in 1024³ units
    /// rounded to a whole number. For example, 512110190592 bytes is about 476.94, shown as "477
    /// GB". A disk whose size is missing or unparseable is listed by model alone. Parts are joined
    /// with "; ", and parts gathered before an error are kept.
    /// </summary>
    private static string QueryDiskSummary()
    {
        var values = new List<string>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Model, Size FROM Win32_DiskDrive");
            foreach (var result in searcher.Get())
            {
                using var item = (System.Management.ManagementObject)result;
                var model = item["Model"]?.ToString()?.Trim();
                var sizeText = item["Size"]?.ToString();
                if (string.IsNullOrWhiteSpace(model))
                {
                    continue;
                }

                if (ulong.TryParse(sizeText, NumberStyles.Any, CultureInfo.InvariantCulture, out var size))
                {
                    var sizeGb = size / 1024d / 1024d / 1024d;
                    values.Add($"{model} ({sizeGb:F0} GB)");
                }
                else
                {
                    values.Add(model);
                }
            }
        }
        catch
        {
        }

        return values.Count == 0 ? "N/A" : string.Join("; ", values);
    }

    /// <summary>
    /// Returns the first non-blank BIOS serial from WMI, or "N/A".
    /// </summary>
    private static string GetBiosSerialNumber()
    {
        var biosSerial = QueryWmiFirstValue("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
        if (!string.IsNullOrWhiteSpace(biosSerial))
        {
            return biosSerial;
        }

        return "N/A";
    }

    /// <summary>
    /// Uses the 64-bit registry view, so a 32-bit process on 64-bit Windows is not redirected to
    /// the WOW6432Node copy. A missing key, a blank value or any error gives "N/A".
    /// </summary>
    private static string GetMachineGuid()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            return string.IsNullOrWhiteSpace(value) ? "N/A" : value;
        }
        catch
        {
            return "N/A";
        }
    }

    /// <summary>
    /// Tries sources in a fixed order and returns the first non-blank one: DisplayVersion, Version,
    /// VersionMajor.VersionMinor, the DisplayIcon executable, the first versioned .exe in
    /// InstallLocation, and then Program Files folders named after the program. If none yields a
    /// value, the result is an empty string. For example, VersionMajor 3 and VersionMinor 0 with no
    /// DisplayVersion or Version give "3.0".
    /// </summary>
    private static string ResolveSoftwareVersion(RegistryKey subKey, string displayName, string subKeyName)
    {
        var displayVersion = (subKey.GetValue("DisplayVersion") as string ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(displayVersion))
        {
            return displayVersion;
        }

        // Uses ToString instead of "as string", so a Version stored as a number is still read.
        var version = (subKey.GetValue("Version")?.ToString() ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(version))
        {
            return version;
        }

        var versionMajor = TryParseInt(subKey.GetValue("VersionMajor"));
        var versionMinor = TryParseInt(subKey.GetValue("VersionMinor"));
        // Both parts are required; a major number alone is not used.
        if (versionMajor.HasValue && versionMinor.HasValue)
        {
            return $"{versionMajor.Value}.{versionMinor.Value}";
        }

        var displayIcon = (subKey.GetValue("DisplayIcon") as string ?? string.Empty).Trim();
        var executablePath = NormalizeExecutablePath(displayIcon);
        var fileVersion = TryGetFileVersion(executablePath);
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            return fileVersion;
        }

        var installLocation = (subKey.GetValue("InstallLocation") as string ?? string.Empty).Trim();
        fileVersion = TryGetVersionFromInstallLocation(installLocation);
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            return fileVersion;
        }

        fileVersion = TryGetVersionFromCommonInstallPaths(displayName, subKeyName);
        return fileVersion ?? string.Empty;
    }

    /// <summary>
    /// Returns an int value as it is and otherwise parses its text with the invariant culture; null
    /// or unparseable input gives null.
    /// </summary>
    private static int? TryParseInt(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is int rawInt)
        {
            return rawInt;
        }

        return int.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Strips surrounding quotes and a trailing ",index" icon suffix. For example,
    /// "C:\App\app.exe",0 loses its leading quote, is cut at the comma to C:\App\app.exe" and loses
    /// the last quote, leaving C:\App\app.exe. A comma at position 0 is not treated as a separator.
    /// </summary>
    private static string NormalizeExecutablePath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return string.Empty;
        }

        var path = rawPath.Trim().Trim('"');
        var commaIndex = path.IndexOf(',');
        if (commaIndex > 0)
        {
            path = path[..commaIndex].Trim().Trim('"');
        }

        return path;
    }

    /// <summary>
    /// Checks at most 20 .exe files in the top folder, in enumeration order, and returns the first
    /// with a version; subfolders are not searched. A missing folder or an error gives null.
    /// </summary>
    private static string? TryGetVersionFromInstallLocation(string installLocation)
    {
        if (string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation))
        {
            return null;
        }

        try
        {
            foreach (var exePath in Directory.EnumerateFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly).Take(20))
            {
                var version = TryGetFileVersion(exePath);
                if (!string.IsNullOrWhiteSpace(version))
                {
                    return version;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Prefers ProductVersion over FileVersion. ?? moves on only for null, so an empty but non-null
    /// ProductVersion gives null without consulting FileVersion.
    /// </summary>
    private static string? TryGetFileVersion(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return null;
        }

        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(executablePath);
            var value = (info.ProductVersion ?? info.FileVersion ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For each root, Program Files and then Program Files (x86), and for each name, display name
    /// and then subkey name, looks for a folder with that exact trimmed name. Inside it,
    /// "&lt;name&gt;.exe" is tried first, then the first versioned .exe. For example, display name
    /// "Editor" checks Program Files\Editor\Editor.exe. Blank or missing roots are skipped.
    /// </summary>
    private static string? TryGetVersionFromCommonInstallPaths(string displayName, string subKeyName)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var roots = new[] { programFiles, programFilesX86 };
        var candidates = new[] { displayName, subKeyName };

        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                var folderName = candidate.Trim();
                var candidatePath = Path.Combine(root, folderName);
                if (!Directory.Exists(candidatePath))
                {
                    continue;
                }

                var exePathByName = Path.Combine(candidatePath, folderName + ".exe");
                var fileVersion = TryGetFileVersion(exePathByName);
                if (!string.IsNullOrWhiteSpace(fileVersion))
                {
                    return fileVersion;
                }

                fileVersion = TryGetVersionFromInstallLocation(candidatePath);
                if (!string.IsNullOrWhiteSpace(fileVersion))
                {
                    return fileVersion;
                }
            }
        }

        return null;
    }
}
