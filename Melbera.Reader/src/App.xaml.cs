/*
 * Starts the reader. The constructor initializes the PDF graphics runtime and stores any exception
 * instead of throwing it, so OnStartup can report it and exit with code 1. Otherwise a splash is
 * shown and storage is checked as writable. The main window is then built from the default client
 * state path and shown once the splash has been up for at least 650 ms. After that the session is
 * restored and update checks begin. AppInfo supplies the title and release text.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace Melbera.Reader;

public partial class App : System.Windows.Application
{
    private readonly System.Exception? graphicsInitializationError;

    public App()
    {
        try
        {
            InitializePdfGraphics();
        }
        catch (System.Exception ex)
        {
            graphicsInitializationError = ex;
        }
    }

    public static void InitializePdfGraphics() => PdfGraphicsRuntime.EnsureInitialized();

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Explicit shutdown keeps the process alive while the splash or an error box closes. It
        // becomes OnMainWindowClose only after the main window is visible.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        if (graphicsInitializationError is not null)
        {
            System.Windows.MessageBox.Show("Impossibile avviare il motore PDF di Windows. " + graphicsInitializationError.Message, AppInfo.Title);
            Shutdown(1);
            return;
        }

        var splash = new StartupSplash();
        var timer = Stopwatch.StartNew();
        splash.Show();
        // Yielding at Render priority lets the splash paint before the blocking setup work below.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            ApplicationStorage.Current.EnsureWritable();
            var window = new MainWindow(ClientState.DefaultPath);
            MainWindow = window;
            // For example, if 200 ms have elapsed, 450 ms more are waited; past 650 ms there is no
            // delay.
            var remaining = 650 - (int)timer.ElapsedMilliseconds;
            if (remaining > 0) await Task.Delay(remaining);
            window.Show();
            splash.Close();
            ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            await window.RestoreSessionAsync(e.Args.FirstOrDefault());
            window.StartUpdateChecks();
        }
        catch (System.Exception startup)
        {
            splash.Close();
            System.Windows.MessageBox.Show(startup.Message, AppInfo.Title);
            Shutdown(1);
        }
    }
}

public static class AppInfo
{
    public const string Title = "MELBERA READER";
    /// <summary>
    /// ToString(3) keeps major.minor.build; the literal is used only when the assembly has no
    /// version.
    /// </summary>
    public static string Release => typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.40.6";
    public static string ReleaseLabel => "Release " + Release;
}
