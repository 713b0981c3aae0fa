using System.IO;
using System.Windows;
using ClipboardItda.App.Services;
using ClipboardItda.Platform.Bluetooth;
using ClipboardItda.Platform.Clipboard;
using ClipboardItda.Platform.Credentials;
using ClipboardItda.Platform.Discovery;

namespace ClipboardItda.App;

/// <summary>
/// The program's start: one running copy, the settings, the language and theme, the Windows
/// pieces, the engine and the main window; on exit it disposes what it made.
/// </summary>
public partial class App : Application
{
    private SingleInstance? _instance;
    private WindowsClipboard? _clipboard;
    private ClipboardEngine? _engine;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--quit"))
        {
            SingleInstance.SignalQuit();
            Shutdown();
            return;
        }

        _instance = SingleInstance.Acquire();
        if (!_instance.IsFirst)
        {
            _instance.SignalRunningCopy();
            Shutdown();
            return;
        }

        // The listener raises these on its own thread; the window is the dispatcher's.
        _instance.ShowRequested += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            MainWindow?.Show();
            if (MainWindow?.WindowState == WindowState.Minimized)
                MainWindow.WindowState = WindowState.Normal;
            MainWindow?.Activate();
        });
        _instance.QuitRequested += (_, _) => Dispatcher.BeginInvoke(() => Shutdown());
        _instance.ListenForOtherCopies();

        // The engine loads the settings and applies the language; the theme needs the application.
        var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClipboardItda", "settings.json");
        _clipboard = new WindowsClipboard();
        _engine = new ClipboardEngine(
            settings,
            new WindowsLocalClipboard(_clipboard),
            new CredentialPairingStore(new WindowsCredentialVault()),
            new MdnsPhoneDiscovery(),
            new WindowsBluetoothCentral());
        var theme = new ThemeSwitcher(this);
        theme.Apply(_engine.Settings.Theme);
        MainWindow = new MainWindow(_engine, theme);
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The router's disposal never waits on this thread, so blocking here cannot deadlock.
        _engine?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _clipboard?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
