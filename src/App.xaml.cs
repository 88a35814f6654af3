/*
 * Enforces one running instance through a named mutex. A second launch sets a named auto-reset
 * event so the first instance shows its main window through the tray service, and then the second
 * launch quits. The first instance sets up fonts and stays alive until an explicit shutdown. It
 * then bootstraps the rest of the app.
 */
using System.Threading;
using System.Windows;

namespace PeldeNor;

public partial class App : System.Windows.Application
{
    private const string MutexName = "PeldeNor.SingleInstance.v1";
    private const string ShowEventName = "PeldeNor.ShowMain.v1";

    private Mutex? _singleInstance;
    private EventWaitHandle? _showEvent;

    public static AppLifecycle.TrayService? Tray { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // createdNew is false when another process already holds the named mutex. The true
        // argument gives this instance ownership, which the ReleaseMutex call in OnExit depends
        // on.
        _singleInstance = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            // Tell the running instance to show its window (second launch = "open app").
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);
        Util.AppFontResources.Init();
        // Keep running in tray after the last window closes (mirrors macOS tray app).
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // The wait never times out (-1) and is not one-shot (false), so every later launch's Set
        // lands here. The callback runs on a pool thread, so showing the window is posted to the
        // UI dispatcher.
        ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
            Dispatcher.BeginInvoke(() => Tray?.ShowMain()), null, -1, false);

        AppLifecycle.LormeTroAppDelegate.Bootstrap(this);
    }

    /// <summary>
    /// Only the first call creates the tray; any later call is ignored, whatever window it passes.
    /// </summary>
    public static void AttachTray(Window main)
    {
        if (Tray == null)
            Tray = new AppLifecycle.TrayService(main);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Tray?.Dispose();
        _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
