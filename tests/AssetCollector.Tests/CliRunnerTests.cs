using AssetCollector.Services;

namespace AssetCollector.Tests;

public sealed class CliRunnerTests
{
    public CliRunnerTests() => TestDatabase.Reset();

    private static (int Code, string Output, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = CliRunner.Run(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public void ListDevicesPrintsEachDevice()
    {
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("7-Zip 23.01 (x64)", "23.01", "Igor Pavlov"));

        var (code, output, _) = Run("list-devices");

        Assert.Equal(0, code);
        Assert.Contains($"{deviceId}\tPC-01\tSN-01\tGUID-01\t", output);
    }
}
