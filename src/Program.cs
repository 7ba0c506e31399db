using AssetCollector.Services;

namespace AssetCollector;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        new DatabaseInitializer().EnsureInitialized();
#if WINDOWS
        // With no arguments the Windows build opens the window; with arguments it is the command-line mode.
        if (args.Length == 0)
        {
            return new System.Windows.Application().Run(new Views.MainWindow { DataContext = new ViewModels.MainViewModel() });
        }
#endif
        return CliRunner.Run(args, Console.Out, Console.Error);
    }
}
