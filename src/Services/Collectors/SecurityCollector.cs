/*
 * Gathers host security settings on a thread-pool thread and returns them as named text metrics in
 * a fixed order. The probes read WMI, the registry or the manage-bde tool. Most probes turn a
 * failure into descriptive text instead of throwing, so the report still fills in. List-valued
 * probes are joined with commas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;
using AssetCollector.Models;

namespace AssetCollector.Services.Collectors;

internal sealed class SecurityCollector
{
    /// <summary>
    /// Task.Run moves the blocking WMI queries, registry reads and process wait off the caller's
    /// thread. Inside that task the probes run one after another, in list order.
    /// </summary>
    public Task<SecurityReport> CollectAsync()
    {
        return Task.Run(() =>
        {
            var metrics = new List<SecurityMetric>
            {
                new("Windows Defender service", GetDefenderServiceStatus()),
                new("BitLocker summary", GetBitLockerStatus()),
                new("Secure Boot mode", GetSecureBootState()),
                new("TPM status", GetTpmStatus()),
                new("Local Administrators", string.Join(", ", GetLocalAdministrators())),
                new("Installed browsers", string.Join(", ", GetInstalledBrowsers())),
            };

            return new SecurityReport(metrics);
        });
    }

    private static string GetDefenderServiceStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT State, StartMode FROM Win32_Service WHERE Name = 'WinDefend'");
            // Only the first matching service is read. If WMI returns none, the loop ends and the
            // not-found text is returned.
            foreach (ManagementObject service in searcher.Get())
            {
                using (service)
                {
                    var state = service["State"]?.ToString() ?? "Unknown";
                    var startMode = service["StartMode"]?.ToString() ?? "Unknown";
                    return $"{state} ({startMode})";
                }
            }

            return "Service not found";
        }
        catch (ManagementException ex)
        {
            return $"Service query failed ({ex.Message})";
        }
        catch (Exception ex)
        {
            return $"Service unavailable ({ex.Message})";
        }
    }

    private static string GetBitLockerStatus()
    {
        try
        {
            // Shell execution is turned off, which redirection of output and error requires, and
            // no console window is shown.
            var info = new ProcessStartInfo("manage-bde", "-status")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = Process.Start(info);
            if (process is null)
            {
                return "manage-bde command missing";
            }

            // Stdout is read to its end before the wait, so the child cannot stall on a full
            // output pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(3000);

            // Stderr is used only when stdout is empty or whitespace, so an error message from the
            // tool still reaches the summary.
            if (string.IsNullOrWhiteSpace(output))
            {
                output = process.StandardError.ReadToEnd();
            }

            // Empty lines are dropped, and the first three remaining lines are joined with " | ".
            // For example, lines A, B, C and D give "A | B | C".
            var lines = (output ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            return lines.Length == 0
                ? "manage-bde produced no output"
                : string.Join(" | ", lines.Take(3));
        }
        catch (Exception ex)
        {
            return $"Error running manage-bde ({ex.Message})";
        }
    }

    private static string GetSecureBootState()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // The pattern needs a value read as int. A missing key, a missing value or another
            // type falls through to "Not configured", and any int other than 1 counts as disabled.
            if (key?.GetValue("UEFISecureBootEnabled") is int enabled)
            {
                return enabled == 1 ? "Enabled" : "Disabled";
            }

            return "Not configured";
        }
        catch (Exception ex)
        {
            return $"Unavailable ({ex.Message})";
        }
    }

    private static string GetTpmStatus()
    {
        try
        {
            // Win32_Tpm lives in its own WMI namespace, so that scope is connected before
            // querying.
            var scope = new ManagementScope(@"\\.\root\cimv2\security\microsofttpm");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_Tpm"));
            // Only the first TPM instance is reported. A property that is missing or not a bool
            // reads as false.
            foreach (ManagementObject tpm in searcher.Get())
            {
                var isEnabled = tpm["IsEnabled"] is bool enabled && enabled;
                var isOwned = tpm["IsOwned"] is bool owned && owned;
                var spec = tpm["SpecificationVersion"]?.ToString() ?? "Unknown";
                return $"Enabled={isEnabled}, Owned={isOwned}, Version={spec}";
            }

            return "TPM not present";
        }
        catch (ManagementException ex)
        {
            return $"TPM query failed ({ex.Message})";
        }
        catch (Exception ex)
        {
            return $"TPM unavailable ({ex.Message})";
        }
    }

    private static IReadOnlyList<string> GetLocalAdministrators()
    {
        // The case-insensitive sorted set drops names that differ only in case and gives
        // alphabetical output.
        var members = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The built-in administrators group is found by its well-known SID, because its name
            // is localized.
            const string query = "SELECT * FROM Win32_Group WHERE SID = 'S-1-5-32-544' AND LocalAccount = TRUE";
            using var groupSearcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject group in groupSearcher.Get())
            {
                using (group)
                {
                    const string relatedClass = "Win32_UserAccount";
                    // GetRelated with Win32_UserAccount returns only associated user accounts, so
                    // member groups are not listed. Accounts with no name are skipped.
                    foreach (ManagementObject account in group.GetRelated(relatedClass))
                    {
                        using (account)
                        {
                            string? domain = account["Domain"]?.ToString();
                            string? name = account["Name"]?.ToString();
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                continue;
                            }

                            // For example, domain PC01 and name Admin give PC01\Admin. Without a
                            // domain, the bare name is used.
                            var principal = string.IsNullOrWhiteSpace(domain)
                                ? name
                                : $"{domain}\\{name}";
                            members.Add(principal);
                        }
                    }
                    // Stops after the first matching group.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure replaces the whole list with one error entry, discarding names already
            // found.
            return new[] { $"Error enumerating admins ({ex.Message})" };
        }

        return members.Count == 0 ? new[] { "None detected" } : members.ToList();
    }

    private static IReadOnlyList<string> GetInstalledBrowsers()
    {
        // Merges browsers registered for the current user, machine-wide and in the 32-bit registry
        // view. The set keeps a single entry when a name appears in several places.
        var browsers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        using (RegistryKey? hkcu = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet"))
        {
            AddBrowserEntries(hkcu, browsers);
        }
        using (RegistryKey? hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet"))
        {
            AddBrowserEntries(hklm, browsers);
        }
        using (RegistryKey? hkWow64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Clients\StartMenuInternet"))
        {
            AddBrowserEntries(hkWow64, browsers);
        }

        return browsers.Count == 0 ? new[] { "None detected" } : browsers.ToList();
    }

    private static void AddBrowserEntries(RegistryKey? parent, ISet<string> outSet)
    {
        if (parent is null)
        {
            return;
        }

        // Errors during enumeration are swallowed, so entries already added from this key stay and
        // the remaining keys are still read.
        try
        {
            foreach (var name in parent.GetSubKeyNames())
            {
                using RegistryKey? child = parent.OpenSubKey(name);
                // The subkey's default value gives the display name. When that value is missing or
                // not a string, the subkey name itself is used.
                var display = child?.GetValue(null) as string ?? name;
                if (!string.IsNullOrWhiteSpace(display))
                {
                    outSet.Add(display);
                }
            }
        }
        catch
        {
            // ignore
        }
    }
}
