using AssetCollector.Services;

namespace AssetCollector;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        new DatabaseInitializer().EnsureInitialized();
        return CliRunner.Run(args, Console.Out, Console.Error);
    }
}
