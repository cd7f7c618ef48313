/*
 * Starts the launcher at most once per user and application id. A named global mutex, built from
 * the assembly's "UUID" metadata and the current user's SID, gates the process, and a second
 * instance exits at once. The instance that wins creates and starts the LauncherEngine. A
 * cancellation while the engine is stopping exits quietly, and any other failure shows a window
 * with the error message; closing that window ends the app.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bravitra.ApplicationLauncher;

public partial class App : Application
{
    public static Window MWindow;
    /// <summary>
    /// Static, so the mutex, and with it the single-instance claim, stays alive for the whole
    /// process.
    /// </summary>
    private static Mutex _instanceMutex;
    private LauncherEngine _engine;
    private bool _launchStarted;

    public App()
    {
        this.InitializeComponent();
        this.RequestedTheme = ApplicationTheme.Dark;
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The flag is set before the first await, so a repeated launch during startup returns
        // instead of starting a second engine.
        if (_launchStarted) return;
        _launchStarted = true;
        // First throws when no metadata attribute with key "UUID" exists, and that happens outside
        // the try below.
        var applicationId = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(attribute => attribute.Key == "UUID").Value!;
        using var identity = WindowsIdentity.GetCurrent();
        // The SID in the name gives each user on the machine a separate instance, and the Global
        // prefix makes the name visible across sessions.
        _instanceMutex = new Mutex(false, @"Global\Bravitra.ApplicationLauncher." + applicationId + "." + identity.User!.Value);
        bool acquired;
        // An abandoned mutex still passes ownership to this thread, so it counts as acquired.
        try { acquired = _instanceMutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
        if (!acquired)
        {
            _instanceMutex.Dispose(); _instanceMutex = null;
            Exit();
            return;
        }
        try
        {
            _engine = await LauncherEngine.CreateAsync();
            await _engine.Start();
        }
        catch (OperationCanceledException) when (_engine?.IsStopping == true)
        {
            Exit();
        }
        catch(Exception ex)
        {
            MWindow = new Microsoft.UI.Xaml.Window { Title = "Application could not start" };
            
            var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new StackPanel { Padding = new Microsoft.UI.Xaml.Thickness(24), Spacing = 16 };
            panel.Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
            panel.Children.Add(close);
            MWindow.Content = new ScrollViewer { Content = panel };
            
            close.Click += (a, b) => MWindow.Close();
            // Closing by the button or the title bar both end the app.
            MWindow.Closed += (a, b) => Exit();
            MWindow.Activate();
        }
    }
}
