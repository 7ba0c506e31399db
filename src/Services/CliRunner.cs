/*
 * Parses command-line arguments into one of several subcommands. These list devices, recompute or
 * print software-to-CPE match results, summarise them, or diagnose a single product name, writing
 * tab-separated text to the output writer and messages to the error writer. Run dispatches on the
 * first argument. Device-based commands share ParseDeviceSelection and ResolveTargetDevices to
 * turn --device/--all into a device list, then query a freshly created repository per device.
 * show-results and analyze-results read each device's rows once through LoadSnapshots into
 * DeviceSnapshot objects. Exit codes are 0 on success, 1 when no target device is found and 2 for
 * argument or command errors.
 */
using AssetCollector.ViewModels;

namespace AssetCollector.Services;

internal static class CliRunner
{
    /// <summary>
    /// Only the first argument selects the command; it is trimmed and lower-cased, so "
    /// Show-Results " routes to show-results, and the remaining arguments become the subcommand's
    /// options. No arguments, or a help alias in first position, prints help and returns 0.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        if (args.Length == 0 || IsHelp(args[0]))
        {
            WriteHelp(output);
            return 0;
        }

        var command = args[0].Trim().ToLowerInvariant();
        switch (command)
        {
            case "list-devices":
                return RunListDevices(output);
            case "refresh-matches":
                return RunRefreshMatches(args.Skip(1).ToArray(), output, error);
            // refresh-matches-all discards any further arguments and behaves exactly like
            // refresh-matches --all.
            case "refresh-matches-all":
                return RunRefreshMatches(["--all"], output, error);
            case "show-unmatched":
                return RunShowUnmatched(args.Skip(1).ToArray(), output, error);
            case "show-results":
                return RunShowResults(args.Skip(1).ToArray(), output, error);
            case "analyze-results":
                return RunAnalyzeResults(args.Skip(1).ToArray(), output, error);
            case "evaluate-all-matches":
                return RunEvaluateAllMatches(args.Skip(1).ToArray(), output, error);
            case "diagnose-cpe":
                return RunDiagnoseCpe(args.Skip(1).ToArray(), output, error);
            case "diagnose-product":
                return RunDiagnoseProduct(args.Skip(1).ToArray(), output, error);
            // The trimmed, lower-cased form of the command is what gets echoed in the error
            // message.
            default:
                return RunUnknownCommand(command, error);
        }
    }

    /// <summary>
    /// Prints a fixed header, then one tab-separated row per device in the order GetDevices returns
    /// them; arguments after the command are not inspected and the result is always 0.
    /// </summary>
    private static int RunListDevices(TextWriter output)
    {
        var deviceRepo = new DeviceRepository();
        var devices = deviceRepo.GetDevices();
        output.WriteLine("DeviceId\tHostname\tSerialNumber\tMachineGuid\tLastSeenUtc");
        foreach (var device in devices)
        {
            output.WriteLine($"{device.DeviceId}\t{device.Hostname}\t{device.SerialNumber}\t{device.MachineGuid}\t{device.LastSeenUtc}");
        }

        return 0;
    }

    /// <summary>
    /// Recomputes matches for the selected devices (one by default, every device with --all) and
    /// reports, per device, the count returned by the refresh and the count of latest unmatched
    /// rows. Parse errors return 2 before any repository is created; an empty target list returns
    /// 1.
    /// </summary>
    private static int RunRefreshMatches(string[] args, TextWriter output, TextWriter error)
    {
        var (deviceId, allDevices, parseError) = ParseDeviceSelection(args);
        if (!string.IsNullOrWhiteSpace(parseError))
        {
            error.WriteLine(parseError);
            return 2;
        }

        var deviceRepo = new DeviceRepository();
        var matchRepo = new SoftwareCveMatchRepository();
        var targets = ResolveTargetDevices(deviceRepo, deviceId, allDevices);
        if (targets.Count == 0)
        {
            error.WriteLine("No target device found.");
            return 1;
        }

        foreach (var device in targets)
        {
            // Unmatched rows are fetched after the refresh call returns, so the printed pair is
            // taken after this device's refresh; devices are processed one at a time in list
            // order.
            var matched = matchRepo.RefreshMatchesForDevice(device.DeviceId);
            var unmatched = matchRepo.GetLatestUnmatchedForDevice(device.DeviceId);
            output.WriteLine($"[{device.Hostname}] matched={matched.Count}, unmatched={unmatched.Count}, deviceId={device.DeviceId}");
        }

        return 0;
    }

    private static int RunShowUnmatched(string[] args, TextWriter output, TextWriter error)
    {
        var (deviceId, allDevices, parseError) = ParseDeviceSelection(args);
        if (!string.IsNullOrWhiteSpace(parseError))
        {
            error.WriteLine(parseError);
            return 2;
        }

        // ParseDeviceSelection accepts --all, so it has to be rejected here explicitly; without
        // --device the command falls back to the first device chosen by ResolveTargetDevices.
        if (allDevices)
        {
            error.WriteLine("--all is not supported for show-unmatched. Use a single device.");
            return 2;
        }

        var deviceRepo = new DeviceRepository();
        var targets = ResolveTargetDevices(deviceRepo, deviceId, allDevices);
        if (targets.Count == 0)
        {
            error.WriteLine("No target device found.");
            return 1;
        }

        // ResolveTargetDevices returns at most one device when allDevices is false, so index 0 is
        // the only entry.
        var device = targets[0];
        var matchRepo = new SoftwareCveMatchRepository();
        var unmatched = matchRepo.GetLatestUnmatchedForDevice(device.DeviceId);

        output.WriteLine($"Device: {device.Hostname} ({device.DeviceId})");
        output.WriteLine("Software\tSoftwareVersion\tPublisher\tReasonCode\tReasonDetail\tTopCandidateCpe\tTopVersion\tScore");
        foreach (var row in unmatched)
        {
            output.WriteLine(
                $"{row.SoftwareName}\t{row.SoftwareVersion}\t{row.Publisher}\t{row.ReasonCode}\t{row.ReasonDetail}\t{row.TopCandidateCpe23Uri}\t{row.TopCandidateVersion}\t{row.TopCandidateScore}");
        }

        return 0;
    }

    /// <summary>
    /// Options may come in any order, and a repeated option keeps its last value. Any token that is
    /// not a known option fails the whole command with exit code 2. Only --name is mandatory;
    /// version and publisher default to empty strings and top to 20, and all are handed unchanged
    /// to DiagnoseSoftware.
    /// </summary>
    private static int RunDiagnoseCpe(string[] args, TextWriter output, TextWriter error)
    {
        string name = string.Empty;
        string version = string.Empty;
        string publisher = string.Empty;
        int top = 20;

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index].Trim();
            if (arg.Equals("--name", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 >= args.Length)
                {
                    return WriteArgError("--name requires a value.", error);
                }

                // The pre-increment consumes the value so the loop resumes after it; a value that
                // looks like an option, as in "--name --top", is taken literally as the name.
                name = args[++index];
                continue;
            }

            if (arg.Equals("--version", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 >= args.Length)
                {
                    return WriteArgError("--version requires a value.", error);
                }

                version = args[++index];
                continue;
            }

            if (arg.Equals("--publisher", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 >= args.Length)
                {
                    return WriteArgError("--publisher requires a value.", error);
                }

                publisher = args[++index];
                continue;
            }

            if (arg.Equals("--top", StringComparison.OrdinalIgnoreCase))
            {
                // The length check short-circuits before args[++index] can run past the end. Any
                // integer int.TryParse accepts, including zero or negative ones, is passed on,
                // while "--top ten" fails with exit code 2.
                if (index + 1 >= args.Length || !int.TryParse(args[++index], out top))
                {
                    return WriteArgError("--top requires an integer value.", error);
                }

                continue;
            }

            return WriteArgError("Unknown option: " + arg, error);
        }

        // Whitespace-only names count as missing; because this check runs after the loop, unknown
        // or incomplete options are reported before a missing name.
        if (string.IsNullOrWhiteSpace(name))
        {
            return WriteArgError("--name is required.", error);
        }

        var repo = new SoftwareCveMatchRepository();
        // The report prints the diagnosis's own echo of the inputs, then the detected signature,
        // the chosen match and candidate counts, the candidate table and the hints, in that fixed
        // order.
        var diagnosis = repo.DiagnoseSoftware(name, version, publisher, top);

        output.WriteLine("=== Input ===");
        output.WriteLine("Name:      " + diagnosis.SoftwareName);
        output.WriteLine("Version:   " + diagnosis.SoftwareVersion);
        output.WriteLine("Publisher: " + diagnosis.Publisher);
        output.WriteLine();

        output.WriteLine("=== Detected Signature ===");
        output.WriteLine("Vendor:  " + diagnosis.DetectedVendor);
        output.WriteLine("Product: " + diagnosis.DetectedProduct);
        output.WriteLine("Version: " + diagnosis.DetectedVersion);
        output.WriteLine();

        output.WriteLine("=== Result ===");
        output.WriteLine("Matched CPE: " + diagnosis.MatchedCpe23Uri);
        output.WriteLine($"Match Score: {diagnosis.MatchedScore}");
        output.WriteLine("ReasonCode:  " + diagnosis.ReasonCode);
        output.WriteLine("Reason:      " + diagnosis.ReasonDetail);
        output.WriteLine($"Candidates:  total={diagnosis.CandidateCount}, coreToken={diagnosis.CoreTokenCandidateCount}, versionMismatch={diagnosis.VersionMismatchCandidateCount}, wildcard={diagnosis.WildcardVersionCandidateCount}");
        output.WriteLine($"TopCandidate: {diagnosis.TopCandidateCpe23Uri} (version={diagnosis.TopCandidateVersion}, score={diagnosis.TopCandidateScore})");
        output.WriteLine();

        output.WriteLine("=== Candidate Details ===");
        output.WriteLine("Vendor\tProduct\tVersion\tNameVendor\tTotal\tCoreToken\tVersionRel\tCPE");
        foreach (var candidate in diagnosis.Candidates)
        {
            // HasCoreToken is printed as 1 or 0 so the column stays numeric like the neighbouring
            // score columns.
            output.WriteLine($"{candidate.Vendor}\t{candidate.Product}\t{candidate.Version}\t{candidate.NameVendorScore}\t{candidate.TotalScore}\t{(candidate.HasCoreToken ? 1 : 0)}\t{candidate.VersionRelation}\t{candidate.Cpe23Uri}");
        }

        output.WriteLine();
        output.WriteLine("=== Suggested Improvements ===");
        var hints = BuildHints(diagnosis);
        foreach (var hint in hints)
        {
            output.WriteLine("- " + hint);
        }

        return 0;
    }

    /// <summary>
    /// Ranks product names for a fixed CPE vendor via GetProductCandidatesForVendor. Parsing
    /// follows the same rules as RunDiagnoseCpe; both --vendor and --name are required, with vendor
    /// checked first, and top defaults to 20.
    /// </summary>
    private static int RunDiagnoseProduct(string[] args, TextWriter output, TextWriter error)
    {
        string vendor = string.Empty;
        string name = string.Empty;
        int top = 20;

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index].Trim();
            if (arg.Equals("--vendor", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 >= args.Length)
                {
                    return WriteArgError("--vendor requires a value.", error);
                }

                vendor = args[++index];
                continue;
            }

            if (arg.Equals("--name", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 >= args.Length)
                {
                    return WriteArgError("--name requires a value.", error);
                }

                name = args[++index];
                continue;
            }

            if (arg.Equals("--top", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 >= args.Length || !int.TryParse(args[++index], out top))
                {
                    return WriteArgError("--top requires an integer value.", error);
                }

                continue;
            }

            return WriteArgError("Unknown option: " + arg, error);
        }

        if (string.IsNullOrWhiteSpace(vendor))
        {
            return WriteArgError("--vendor is required.", error);
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return WriteArgError("--name is required.", error);
        }

        var repo = new SoftwareCveMatchRepository();
        var rows = repo.GetProductCandidatesForVendor(vendor, name, top);

        output.WriteLine("Vendor: " + vendor);
        output.WriteLine("Name:   " + name);
        output.WriteLine($"Rows:   {rows.Count}");
        output.WriteLine("Rank\tProduct\tMatchedChars\tScore");

        // Rank is the 1-based position in the list as returned by the repository; no re-sorting
        // happens here.
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            output.WriteLine($"{i + 1}\t{row.Product}\t{row.MatchedChars}\t{row.Score}");
        }

        return 0;
    }

    /// <summary>
    /// Prints all matched rows for the targets, then all unmatched rows. Both sections walk the
    /// same snapshots list, so devices appear in the same order in each and no repository call is
    /// repeated between them.
    /// </summary>
    private static int RunShowResults(string[] args, TextWriter output, TextWriter error)
    {
        var (deviceId, allDevices, parseError) = ParseDeviceSelection(args);
        if (!string.IsNullOrWhiteSpace(parseError))
        {
            error.WriteLine(parseError);
            return 2;
        }

        var deviceRepo = new DeviceRepository();
        var matchRepo = new SoftwareCveMatchRepository();
        var targets = ResolveTargetDevices(deviceRepo, deviceId, allDevices);
        if (targets.Count == 0)
        {
            error.WriteLine("No target device found.");
            return 1;
        }

        var snapshots = LoadSnapshots(matchRepo, targets);

        output.WriteLine("=== Matched Results ===");
        output.WriteLine("Device\tSoftware\tVersion\tPublisher\tCPE\tCVEs");
        foreach (var snapshot in snapshots)
        {
            foreach (var row in snapshot.Matched)
            {
                output.WriteLine(
                    $"{snapshot.Device.Hostname}\t{row.SoftwareName}\t{row.SoftwareVersion}\t{row.Publisher}\t{row.Cpe23Uri}\t{row.CveCount}");
            }
        }

        output.WriteLine();
        output.WriteLine("=== Unmatched Results ===");
        output.WriteLine("Device\tSoftware\tVersion\tPublisher\tReasonCode\tReasonDetail\tTopCandidateCpe\tTopVersion\tScore");
        foreach (var snapshot in snapshots)
        {
            foreach (var row in snapshot.Unmatched)
            {
                output.WriteLine(
                $"{snapshot.Device.Hostname}\t{row.SoftwareName}\t{row.SoftwareVersion}\t{row.Publisher}\t{row.ReasonCode}\t{row.ReasonDetail}\t{row.TopCandidateCpe23Uri}\t{row.TopCandidateVersion}\t{row.TopCandidateScore}");
            }
        }

        return 0;
    }

    /// <summary>
    /// Summarises the targets' snapshots: totals, match rate, and three breakdowns each limited to
    /// 20 groups.
    /// </summary>
    private static int RunAnalyzeResults(string[] args, TextWriter output, TextWriter error)
    {
        var (deviceId, allDevices, parseError) = ParseDeviceSelection(args);
        if (!string.IsNullOrWhiteSpace(parseError))
        {
            error.WriteLine(parseError);
            return 2;
        }

        var deviceRepo = new DeviceRepository();
        var matchRepo = new SoftwareCveMatchRepository();
        var targets = ResolveTargetDevices(deviceRepo, deviceId, allDevices);
        if (targets.Count == 0)
        {
            error.WriteLine("No target device found.");
            return 1;
        }

        var snapshots = LoadSnapshots(matchRepo, targets);

        var totalMatched = snapshots.Sum(s => s.Matched.Count);
        var totalUnmatched = snapshots.Sum(s => s.Unmatched.Count);
        var total = totalMatched + totalUnmatched;
        // The match rate is a percentage of all rows: with 30 matched and 10 unmatched it is
        // 30*100/40 = 75, printed as 75.0%. The cast to double keeps the fraction, and zero rows
        // yields 0 instead of dividing by zero.
        var matchRate = total == 0 ? 0 : (double)totalMatched * 100 / total;

        output.WriteLine("=== Analysis Summary ===");
        output.WriteLine($"Devices: {snapshots.Count}");
        output.WriteLine($"Total Software: {total}");
        output.WriteLine($"Matched: {totalMatched}");
        output.WriteLine($"Unmatched: {totalUnmatched}");
        output.WriteLine($"Match Rate: {matchRate:F1}%");
        output.WriteLine();

        output.WriteLine("=== Unmatched Reason Breakdown ===");
        // Blank reason codes are folded into "(empty)" before grouping. Grouping is
        // case-insensitive, so "version_mismatch" and "VERSION_MISMATCH" form one group whose key
        // keeps the spelling seen first. Groups are ordered by size, ties alphabetically, and cut
        // to 20.
        var reasonBreakdown = snapshots
            .SelectMany(static s => s.Unmatched)
            .GroupBy(static r => string.IsNullOrWhiteSpace(r.ReasonCode) ? "(empty)" : r.ReasonCode, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(static g => g.Count())
            .ThenBy(static g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Take(20);
        foreach (var item in reasonBreakdown)
        {
            output.WriteLine($"{item.Key}\t{item.Count()}");
        }

        output.WriteLine();
        output.WriteLine("=== Top Unmatched Publishers ===");
        // Same grouping, ordering and limit as the reason breakdown, keyed on publisher instead.
        var publisherBreakdown = snapshots
            .SelectMany(static s => s.Unmatched)
            .GroupBy(static r => string.IsNullOrWhiteSpace(r.Publisher) ? "(empty)" : r.Publisher, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(static g => g.Count())
            .ThenBy(static g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Take(20);
        foreach (var item in publisherBreakdown)
        {
            output.WriteLine($"{item.Key}\t{item.Count()}");
        }

        output.WriteLine();
        output.WriteLine("=== Top Matched Vendors ===");
        // The vendor comes from each matched CPE string. Unlike the other breakdowns, an empty key
        // is replaced by "(empty)" only when printed, so all rows without a parsable vendor still
        // share one group.
        var vendorBreakdown = snapshots
            .SelectMany(static s => s.Matched)
            .GroupBy(static r => ExtractCpeVendor(r.Cpe23Uri), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(static g => g.Count())
            .ThenBy(static g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Take(20);
        foreach (var item in vendorBreakdown)
        {
            output.WriteLine($"{(string.IsNullOrWhiteSpace(item.Key) ? "(empty)" : item.Key)}\t{item.Count()}");
        }

        return 0;
    }

    /// <summary>
    /// Runs refresh, show and analyze over every device, in that order, stopping at the first step
    /// that returns non-zero and returning its code. With --skip-refresh the first step is left out
    /// and whatever results the repository already holds are shown.
    /// </summary>
    private static int RunEvaluateAllMatches(string[] args, TextWriter output, TextWriter error)
    {
        var skipRefresh = args.Any(static a => a.Equals("--skip-refresh", StringComparison.OrdinalIgnoreCase));
        // Arguments are rejected only when --skip-refresh is absent; when it is present, other
        // tokens next to it are not checked.
        if (args.Length > 0 && !skipRefresh)
        {
            return WriteArgError("Unknown option. Use only --skip-refresh.", error);
        }

        if (!skipRefresh)
        {
            output.WriteLine("=== Step 1: Refresh All Matches ===");
            var refreshCode = RunRefreshMatches(["--all"], output, error);
            if (refreshCode != 0)
            {
                return refreshCode;
            }

            output.WriteLine();
        }

        output.WriteLine("=== Step 2: Show All Results ===");
        var showCode = RunShowResults(["--all"], output, error);
        if (showCode != 0)
        {
            return showCode;
        }

        output.WriteLine();
        output.WriteLine("=== Step 3: Analyze Results ===");
        return RunAnalyzeResults(["--all"], output, error);
    }

    /// <summary>
    /// Builds one snapshot per device in input order, making two repository calls per device. This
    /// lets show-results and analyze-results walk matched and unmatched rows several times without
    /// further queries.
    /// </summary>
    private static List<DeviceSnapshot> LoadSnapshots(
        SoftwareCveMatchRepository matchRepo,
        IReadOnlyList<Models.DeviceEntry> devices)
    {
        var snapshots = new List<DeviceSnapshot>(devices.Count);
        foreach (var device in devices)
        {
            var matched = matchRepo.GetLatestMatchesForDevice(device.DeviceId);
            var unmatched = matchRepo.GetLatestUnmatchedForDevice(device.DeviceId);
            snapshots.Add(new DeviceSnapshot(device, matched, unmatched));
        }

        return snapshots;
    }

    /// <summary>
    /// Returns the vendor field of a CPE 2.3 formatted string, which is the fourth colon-separated
    /// part. For example, "cpe:2.3:a:examplevendor:tool:1.0" splits into "cpe", "2.3", "a",
    /// "examplevendor", ... and yields "examplevendor". Blank input or fewer than four parts yields
    /// an empty string.
    /// </summary>
    private static string ExtractCpeVendor(string cpe23Uri)
    {
        if (string.IsNullOrWhiteSpace(cpe23Uri))
        {
            return string.Empty;
        }

        var parts = cpe23Uri.Split(':');
        if (parts.Length < 4)
        {
            return string.Empty;
        }

        return parts[3];
    }

    /// <summary>
    /// Accepts only --all and --device &lt;id&gt;, case-insensitively and in any order; any other
    /// token is an error. A repeated --device keeps the last id. The Error element is empty on
    /// success, and --all combined with a non-blank id is rejected.
    /// </summary>
    private static (string DeviceId, bool AllDevices, string Error) ParseDeviceSelection(string[] args)
    {
        var deviceId = string.Empty;
        var allDevices = false;

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index].Trim();
            if (arg.Equals("--all", StringComparison.OrdinalIgnoreCase))
            {
                allDevices = true;
                continue;
            }

            if (arg.Equals("--device", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 >= args.Length)
                {
                    return (string.Empty, false, "--device requires a value.");
                }

                // The value is trimmed, so a whitespace-only id leaves deviceId blank and the
                // caller falls back to the default device. It is consumed unconditionally, so
                // "--device --all" selects a device whose id is "--all" instead of setting the
                // flag.
                deviceId = args[index + 1].Trim();
                index++;
                continue;
            }

            return (string.Empty, false, "Unknown option: " + arg);
        }

        if (allDevices && !string.IsNullOrWhiteSpace(deviceId))
        {
            return (string.Empty, false, "Use either --all or --device <id>, not both.");
        }

        return (deviceId, allDevices, string.Empty);
    }

    /// <summary>
    /// Chooses targets from a single GetDevices call: every device for --all, the device whose id
    /// equals the given one ignoring case, or otherwise the first device listed. An unknown id or
    /// an empty repository yields an empty list, which callers turn into exit code 1.
    /// </summary>
    private static List<Models.DeviceEntry> ResolveTargetDevices(
        DeviceRepository deviceRepo,
        string deviceId,
        bool allDevices)
    {
        var devices = deviceRepo.GetDevices().ToList();
        if (allDevices)
        {
            return devices;
        }

        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            // If several ids differ only by case, only the first one in list order is selected.
            var selected = devices.FirstOrDefault(d => d.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
            return selected is null ? [] : [selected];
        }

        if (devices.Count == 0)
        {
            return [];
        }

        return [devices[0]];
    }

    private static int RunUnknownCommand(string command, TextWriter error)
    {
        error.WriteLine("Unknown command: " + command);
        error.WriteLine("Run with --help to see available commands.");
        return 2;
    }

    /// <summary>
    /// The match is case-insensitive and is only applied to the first argument, so "show-results
    /// --help" reaches the subcommand parser and fails there as an unknown option.
    /// </summary>
    private static bool IsHelp(string arg)
    {
        return arg.Equals("--help", StringComparison.OrdinalIgnoreCase) ||
               arg.Equals("-h", StringComparison.OrdinalIgnoreCase) ||
               arg.Equals("/?", StringComparison.OrdinalIgnoreCase) ||
               arg.Equals("help", StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteHelp(TextWriter output)
    {
        // Falls back to "0.0.0" when the assembly name carries no version.
        var version = typeof(CliRunner).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        output.WriteLine("AssetCollector CLI v" + version);
        output.WriteLine();
        output.WriteLine("Usage:");
        output.WriteLine("  AssetCollector.exe --help");
        output.WriteLine("  AssetCollector.exe list-devices");
        output.WriteLine("  AssetCollector.exe refresh-matches [--device <deviceId> | --all]");
        output.WriteLine("  AssetCollector.exe refresh-matches-all");
        output.WriteLine("  AssetCollector.exe show-unmatched [--device <deviceId>]");
        output.WriteLine("  AssetCollector.exe show-results [--device <deviceId> | --all]");
        output.WriteLine("  AssetCollector.exe analyze-results [--device <deviceId> | --all]");
        output.WriteLine("  AssetCollector.exe evaluate-all-matches [--skip-refresh]");
        output.WriteLine("  AssetCollector.exe diagnose-cpe --name <name> [--version <ver>] [--publisher <publisher>] [--top <n>]");
        output.WriteLine("  AssetCollector.exe diagnose-product --vendor <cpeVendor> --name <softwareName> [--top <n>]");
        output.WriteLine();
        output.WriteLine("Notes:");
        output.WriteLine("  - If no --device is specified, the most recent device is used.");
        output.WriteLine("  - show-unmatched outputs reasons from the latest match run.");
        output.WriteLine("  - show-results prints matched and unmatched rows.");
        output.WriteLine("  - analyze-results prints aggregate metrics and top breakdowns.");
        output.WriteLine("  - evaluate-all-matches runs refresh -> show-results -> analyze-results.");
        output.WriteLine("  - diagnose-cpe does not write to DB; it runs matching logic in diagnostic mode.");
        output.WriteLine("  - diagnose-product shows product ranking for a fixed vendor using character-match scoring.");
    }

    /// <summary>
    /// Shared by the option parsers so every argument error goes to the error writer and yields
    /// exit code 2.
    /// </summary>
    private static int WriteArgError(string message, TextWriter error)
    {
        error.WriteLine(message);
        return 2;
    }

    /// <summary>
    /// Maps the diagnosis to advice lines. Each reason-code check compares the same single value
    /// case-insensitively, so at most one of the four code-specific hints is added. The success
    /// hint requires a blank reason code together with a non-blank matched CPE.
    /// </summary>
    private static IReadOnlyList<string> BuildHints(SoftwareCveMatchRepository.SoftwareCpeDiagnosis diagnosis)
    {
        var hints = new List<string>();

        if (string.Equals(diagnosis.ReasonCode, "NO_CANDIDATE", StringComparison.OrdinalIgnoreCase))
        {
            hints.Add("Product検索で候補が0件です。製品名の正規化ルール（サフィックス除去、別名辞書）を追加してください。");
        }

        if (string.Equals(diagnosis.ReasonCode, "PRODUCT_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
        {
            hints.Add("Vendorは近いがProductのコアトークン一致が弱いです。製品名同義語マップ（例: vs_code <-> visual_studio_code）を追加してください。");
        }

        if (string.Equals(diagnosis.ReasonCode, "VERSION_MISMATCH", StringComparison.OrdinalIgnoreCase))
        {
            hints.Add("候補はあるが版不一致です。近傍バージョン許容ポリシー（patch差のみ許可など）を定義してください。");
        }

        if (string.Equals(diagnosis.ReasonCode, "VERSION_UNSPECIFIED_BLOCKED", StringComparison.OrdinalIgnoreCase))
        {
            hints.Add("ワイルドカードCPEのみです。製品ごとに許可例外（allowlist）を設けると実運用で扱いやすくなります。");
        }

        if (string.IsNullOrWhiteSpace(diagnosis.ReasonCode) && !string.IsNullOrWhiteSpace(diagnosis.MatchedCpe23Uri))
        {
            hints.Add("マッチ成功です。Version Match列で Exact/Prefix を確認し、Prefixが多い製品は閾値見直し候補です。");
        }

        // A generic hint is emitted when no other applies, so the section is never empty, for
        // example for unrecognised reason codes.
        if (hints.Count == 0)
        {
            hints.Add("候補詳細の NameVendor/Total/VersionRel を見て、抽出署名（Vendor/Product/Version）の精度を調整してください。");
        }

        return hints;
    }

    /// <summary>
    /// Read-only holder pairing a device with the matched and unmatched rows that LoadSnapshots
    /// loaded for it.
    /// </summary>
    private sealed class DeviceSnapshot
    {
        public DeviceSnapshot(
            Models.DeviceEntry device,
            IReadOnlyList<SoftwareCveMatchRow> matched,
            IReadOnlyList<SoftwareCpeUnmatchedRow> unmatched)
        {
            Device = device;
            Matched = matched;
            Unmatched = unmatched;
        }

        public Models.DeviceEntry Device { get; }
        public IReadOnlyList<SoftwareCveMatchRow> Matched { get; }
        public IReadOnlyList<SoftwareCpeUnmatchedRow> Unmatched { get; }
    }
}
