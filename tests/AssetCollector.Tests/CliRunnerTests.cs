/*
 * Drives CliRunner.Run with string writers in place of the console, against a database seeded with
 * two devices. Each test checks the printed lines and the exit code of one command. The
 * constructor resets the database before every test, so any command that reads stored results must
 * run refresh-matches first. The tests expect exit code 0 on success, 2 for a bad argument and 1
 * for a device id that matches nothing. The last test checks those failure codes case by case.
 */
using AssetCollector.Services;

namespace AssetCollector.Tests;

public sealed class CliRunnerTests
{
    /// <summary>
    /// The exact-version CPE that the older device's Firefox should resolve to. The seeded CVEs
    /// name a wildcard version instead.
    /// </summary>
    private const string FirefoxCpe = "cpe:2.3:a:mozilla:firefox:115.0:*:*:*:*:*:*:*";
    private readonly string _olderDeviceId;
    private readonly string _newerDeviceId;

    /// <summary>
    /// Two devices: the older one has Firefox 115.0, which matches a CPE with one CVE in range and
    /// one out of range, and a Contoso program that has no CPE; the newer one has only the latter.
    /// </summary>
    public CliRunnerTests()
    {
        TestDatabase.Reset();
        TestDatabase.AddCpe("mozilla", "firefox", "115.0");
        TestDatabase.AddCpe("mozilla", "firefox", "116.0");
        // CVE-2026-0001 covers versions below 116.0 and CVE-2026-0002 covers 116.0 and up. Firefox
        // 115.0 should therefore count exactly one CVE, the trailing 1 in the show-results line
        // below.
        TestDatabase.AddCve("CVE-2026-0001", "cpe:2.3:a:mozilla:firefox:*:*:*:*:*:*:*:*", "HIGH", 8.1, endExcluding: "116.0");
        TestDatabase.AddCve("CVE-2026-0002", "cpe:2.3:a:mozilla:firefox:*:*:*:*:*:*:*:*", "LOW", 3.1, startIncluding: "116.0");
        // The returned ids are kept so tests can target a single device with --device.
        _olderDeviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01",
            ("Mozilla Firefox (x64 ja)", "115.0", "Mozilla Corporation"), ("Contoso Widget", "1.0", "Contoso Ltd."));
        _newerDeviceId = TestDatabase.AddDevice("PC-02", "SN-02", "GUID-02", ("Contoso Widget", "1.0", "Contoso Ltd."));
    }

    /// <summary>
    /// Captures both writers into strings so assertions can search them, and returns them with the
    /// exit code.
    /// </summary>
    private static (int Code, string Output, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = CliRunner.Run(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public void HelpListsTheCommandsAlsoWithoutArguments()
    {
        // Run calls CliRunner directly, so an empty argument list reaches it here. The Windows
        // build of Program would open the window for that case instead.
        foreach (var args in new[] { new[] { "--help" }, Array.Empty<string>() })
        {
            var (code, output, _) = Run(args);

            Assert.Equal(0, code);
            Assert.Contains("Usage:", output);
            Assert.Contains("AssetCollector.exe evaluate-all-matches [--skip-refresh]", output);
        }
    }

    [Fact]
    public void ListDevicesPrintsEachDevice()
    {
        var (code, output, _) = Run("list-devices");

        Assert.Equal(0, code);
        Assert.Contains($"{_olderDeviceId}\tPC-01\tSN-01\tGUID-01\t", output);
        Assert.Contains($"{_newerDeviceId}\tPC-02\tSN-02\tGUID-02\t", output);
    }

    [Fact]
    public void RefreshMatchesTakesTheNewestDeviceOneDeviceOrAll()
    {
        // Firefox matches and the Contoso program does not, which gives 1 and 1 for the older
        // device. The newer device has only the Contoso program, which gives 0 and 1.
        var older = $"[PC-01] matched=1, unmatched=1, deviceId={_olderDeviceId}";
        var newer = $"[PC-02] matched=0, unmatched=1, deviceId={_newerDeviceId}";

        // With no option only the newest device is refreshed, so the whole output is the newer
        // device's line.
        var (code, output, _) = Run("refresh-matches");
        Assert.Equal(0, code);
        Assert.Equal(newer, output.Trim());

        // Upper-casing the id checks that --device finds the device regardless of case.
        Assert.Equal(older, Run("refresh-matches", "--device", _olderDeviceId.ToUpperInvariant()).Output.Trim());
        // Both --all and the refresh-matches-all alias must refresh every device.
        foreach (var args in new[] { new[] { "refresh-matches", "--all" }, new[] { "refresh-matches-all" } })
        {
            (code, output, _) = Run(args);
            Assert.Equal(0, code);
            Assert.Contains(older, output);
            Assert.Contains(newer, output);
        }
    }

    [Fact]
    public void ShowUnmatchedPrintsTheReasonOfTheLatestRun()
    {
        // show-unmatched reads the latest stored run, so one is made first.
        Run("refresh-matches", "--device", _olderDeviceId);

        var (code, output, _) = Run("show-unmatched", "--device", _olderDeviceId);

        Assert.Equal(0, code);
        Assert.Contains($"Device: PC-01 ({_olderDeviceId})", output);
        Assert.Contains("Contoso Widget\t1.0\tContoso Ltd.\tNO_CANDIDATE\t", output);
        // Matched software must not be listed among the unmatched rows.
        Assert.DoesNotContain("Firefox", output);
    }

    [Fact]
    public void ShowResultsPrintsTheMatchedCpeWithItsCveCount()
    {
        Run("refresh-matches", "--device", _olderDeviceId);

        var (code, output, _) = Run("show-results", "--device", _olderDeviceId);

        Assert.Equal(0, code);
        Assert.Contains($"PC-01\tMozilla Firefox (x64 ja)\t115.0\tMozilla Corporation\t{FirefoxCpe}\t1", output);
        Assert.Contains("PC-01\tContoso Widget\t1.0\tContoso Ltd.\tNO_CANDIDATE\t", output);
    }

    [Fact]
    public void AnalyzeResultsSumsUpAllDevices()
    {
        Run("refresh-matches-all");

        var (code, output, _) = Run("analyze-results", "--all");

        Assert.Equal(0, code);
        // Three software rows over two devices with one match gives 1/3, printed as 33.3%. Line
        // endings are normalized so the check holds on any platform.
        Assert.Contains("Devices: 2\nTotal Software: 3\nMatched: 1\nUnmatched: 2\nMatch Rate: 33.3%", output.ReplaceLineEndings("\n"));
        // NO_CANDIDATE and the Contoso publisher each count 2, one for the Contoso program on each
        // device; the mozilla vendor counts 1.
        Assert.Contains("NO_CANDIDATE\t2", output);
        Assert.Contains("Contoso Ltd.\t2", output);
        Assert.Contains("mozilla\t1", output);
    }

    [Fact]
    public void EvaluateAllMatchesRefreshesUnlessSkipped()
    {
        // With --skip-refresh and no earlier run nothing is stored, so the summary shows Matched:
        // 0 and there is no Step 1 heading.
        var (code, output, _) = Run("evaluate-all-matches", "--skip-refresh");
        Assert.Equal(0, code);
        Assert.DoesNotContain("Step 1", output);
        Assert.Contains("Matched: 0", output);

        (code, output, _) = Run("evaluate-all-matches");
        Assert.Equal(0, code);
        // Without the flag the command refreshes first and then reports on that run.
        Assert.Contains("=== Step 1: Refresh All Matches ===", output);
        Assert.Contains($"PC-01\tMozilla Firefox (x64 ja)\t115.0\tMozilla Corporation\t{FirefoxCpe}\t1", output);
        Assert.Contains("Matched: 1", output);
    }

    [Fact]
    public void DiagnoseCpeShowsTheMatchAndItsCandidates()
    {
        var (code, output, _) = Run("diagnose-cpe", "--name", "Mozilla Firefox (x64 ja)", "--version", "115.0", "--publisher", "Mozilla Corporation");

        Assert.Equal(0, code);
        Assert.Contains("Matched CPE: " + FirefoxCpe, output);
        // The 116.0 entry is still listed as a candidate even though 115.0 is the match.
        Assert.Contains("mozilla\tfirefox\t116.0\t", output);
        // Diagnosing must not record a match run, so the runs table stays empty.
        Assert.Equal(0, TestDatabase.Count("SELECT COUNT(*) FROM SoftwareCpeMatchRuns;"));
    }

    [Fact]
    public void DiagnoseProductRanksTheVendorsProducts()
    {
        var (code, output, _) = Run("diagnose-product", "--vendor", "mozilla", "--name", "Mozilla Firefox");

        Assert.Equal(0, code);
        // mozilla has one product in the dictionary, so one row appears, ranked 1.
        Assert.Contains("Rows:   1", output);
        Assert.Contains("1\tfirefox\t7\t7", output);
    }

    [Fact]
    public void BadArgumentsGiveTwoAndAnUnknownDeviceGivesOne()
    {
        // Each pair holds an argument list and the start of the message expected on the error
        // writer. Every case must exit with 2.
        var badArguments = new (string[] Args, string Message)[]
        {
            (new[] { "no-such-command" }, "Unknown command: no-such-command"),
            (new[] { "show-results", "--bogus" }, "Unknown option: --bogus"),
            (new[] { "evaluate-all-matches", "--bogus" }, "Unknown option. Use only --skip-refresh."),
            (new[] { "refresh-matches", "--all", "--device", _olderDeviceId }, "Use either --all or --device <id>, not both."),
            (new[] { "refresh-matches", "--device" }, "--device requires a value."),
            (new[] { "show-unmatched", "--all" }, "--all is not supported for show-unmatched. Use a single device."),
            (new[] { "diagnose-cpe", "--version", "1.0" }, "--name is required."),
            (new[] { "diagnose-cpe", "--name", "x", "--top", "many" }, "--top requires an integer value."),
            (new[] { "diagnose-product", "--name", "Firefox" }, "--vendor is required."),
            (new[] { "diagnose-product", "--vendor", "mozilla" }, "--name is required."),
        };
        foreach (var (args, message) in badArguments)
        {
            var (code, _, error) = Run(args);
            // The joined arguments name the failing case in the assertion message.
            Assert.True(code == 2, string.Join(' ', args));
            Assert.StartsWith(message, error);
        }

        // A well-formed but unknown device id is not an argument error, so these four commands
        // exit with 1.
        foreach (var command in new[] { "refresh-matches", "show-unmatched", "show-results", "analyze-results" })
        {
            var (code, _, error) = Run(command, "--device", "no-such-device");
            Assert.Equal(1, code);
            Assert.Contains("No target device found.", error);
        }
    }
}
