using System.Windows;

namespace FreeVideoConverter;

public partial class App : Application
{
    public static bool IsDiagnosticMode { get; private set; }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        IsDiagnosticMode = e.Args.Contains("--diagnostic", StringComparer.OrdinalIgnoreCase);
        var window = new MainWindow();
        MainWindow = window;
        window.LoadInitialPaths(e.Args.Where(argument => !argument.Equals("--diagnostic", StringComparison.OrdinalIgnoreCase)));
        window.Show();
    }
}
