using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Bravitra.ApplicationLauncher;

/// <summary>
/// The program's entry point, written once (DISABLE_XAML_GENERATED_MAIN). The UI-thread
/// synchronization context is set so that the engine's awaits resume on the UI thread.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
