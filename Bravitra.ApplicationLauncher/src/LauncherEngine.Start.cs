using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace Bravitra.ApplicationLauncher;

public partial class LauncherEngine
{
    /// <summary>
    /// Starts the version chosen in F5, or else the current mode's installed version (paths are stored
    /// without ".exe"). With START_APP_ANONYMOUS_PIPE the session payload goes through a pipe.
    /// A failure is logged and shown on the splash; the launcher closes either way.
    /// </summary>
    private async Task OnApplicationStart()
    {
        if (_explicitMainAppPath == null) _mainAppVersionManager!.SetCurrentVersionAsSelected();
        string exePath = (_explicitMainAppPath ?? _mainAppVersionManager!.GetSelectedVersionExecutablePath()) + ".exe";
        _exitResult.MainAppExeFilePath = exePath;
        try
        {
            _loggingManager?.Info("Starting Medical Application...");
            using var process = START_APP_ANONYMOUS_PIPE ? StartWithPipe(exePath, BuildPipeInjectionString()) : Process.Start(exePath);
            GetRequiredSoftwareService<SessionHistory>().Record(SessionHistory.MainAppStarted, $"Main app started: {exePath}");
        }
        catch (Exception ex)
        {
            _loggingManager?.Error($"Starting {exePath} failed: {ex.Message}");
            await _window.ShowWindow(CurrentExecutionState.SPLASH);
            _window.UpdateSplashStatusText("Error starting application: " + ex.Message, true);
            await Task.Delay(3000); // user feedback
        }
    }

    /// <summary>
    /// Starts exePath with "--pipe &lt;handle&gt;", the client end of an inheritable anonymous pipe,
    /// then writes the payload as UTF-8 and closes the pipe, so the reader sees its end.
    /// </summary>
    internal static Process StartWithPipe(string exePath, string payload)
    {
        using var pipe = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        // UseShellExecute must stay false, else the child does not inherit the handle.
        var process = Process.Start(new ProcessStartInfo(exePath) { ArgumentList = { "--pipe", pipe.GetClientHandleAsString() }, UseShellExecute = false })!;
        pipe.DisposeLocalCopyOfClientHandle();
        pipe.Write(Encoding.UTF8.GetBytes(payload));
        return process;
    }
}
