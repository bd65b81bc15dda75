/*
 * Holds the app's name, version and storage paths, and runs startup. OnStartup loads settings,
 * applies the theme and checks for Npcap; if that check reports a problem it offers the download
 * page and exits with code 1, otherwise it builds the main view model and window from the loaded
 * settings. Each read of DataDir creates the LocalAppData folder if needed, so the paths built on
 * it can be written at once. Unhandled UI-thread exceptions are appended to error.log and marked
 * handled, so the app keeps running after showing the message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using NetFinder.App.ViewModels;

namespace NetFinder.App;

public static class AppInfo
{
    public const string Name = "Network Device Finder";

    // Read from the assembly's informational version, falling back to the assembly version.
    public static string Version { get; } = ProductVersion();
    public static string Title => $"{Name} {Version}";

    private static string ProductVersion()
    {
        string? v = typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3);
        // For example "1.4.0+a1b2c3" becomes "1.4.0". A value without '+' passes through
        // unchanged, and "0.0.0" is used when neither attribute gives a version.
        return (v ?? "0.0.0").Split('+')[0];   // strip the "+commit" suffix
    }
}

public static class AppPaths
{
    public static string OuiUpdateDir => Path.Combine(DataDir, "oui");
    public static string ExeDir => AppContext.BaseDirectory;
    public static string DataDir
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NetworkDeviceFinder");
            // This runs on every read of DataDir, including inside the exception handler. It is
            // harmless when the folder already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
    public static string TempIpStateFile => Path.Combine(DataDir, "temp-ips.json");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    // brands.json sits next to the exe so users can edit it; falls back to
    // LocalAppData if the folder isn't writable (e.g. "Program Files")
    public static string BrandsFile
    {
        get
        {
            string next = Path.Combine(ExeDir, "brands.json");
            // An existing file next to the exe is used without testing whether the folder is
            // writable.
            if (File.Exists(next)) return next;
            try
            {
                // The folder is probed by writing and deleting an empty file. Any exception,
                // including a failed delete, sends brands.json to DataDir instead.
                string probe = Path.Combine(ExeDir, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return next;
            }
            catch { return Path.Combine(DataDir, "brands.json"); }
        }
    }
}

public partial class App : Application
{
    private MainViewModel? _vm;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;
        var settings = AppSettings.Load();
        ThemeManager.Apply(settings.Theme);

        // Packet capture needs Npcap (a kernel driver that only admins can install)
        string? npcap = NetFinder.Core.Capture.AdapterService.CheckNpcap();
        if (npcap != null)
        {
            if (MessageBox.Show(npcap + "\n\nInstall Npcap from npcap.com with the default options, then start this app again.\n\nOpen the download page now?",
                    "Npcap needed", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // A failure to open the browser is ignored, and the app still shuts down.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(NetFinder.Core.Capture.AdapterService.NpcapDownloadUrl) { UseShellExecute = true }); }
                catch { }
            }
            // The return stops the main view model and window from being created after shutdown is
            // requested.
            Shutdown(1);
            return;
        }

        _vm = new MainViewModel(settings);

        var win = new MainWindow(_vm);
        MainWindow = win;
        win.Show();
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // If logging fails, the message box must still appear, so errors here are swallowed.
        try { File.AppendAllText(Path.Combine(AppPaths.DataDir, "error.log"), $"{DateTime.Now:u} {e.Exception}\n\n"); }
        catch { }
        MessageBox.Show($"Something went wrong:\n\n{e.Exception.Message}\n\nThe app keeps running. Details are in {AppPaths.DataDir}\\error.log.",
            AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
        // Without this, the exception would end the application.
        e.Handled = true;
    }
}
