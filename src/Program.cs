using Velopack;

namespace PeldeNor;

/// <summary>
/// Velopack runs first, before any window (it handles install, update and uninstall hooks and may
/// exit the process); then the WPF application starts as the generated Main would start it.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
