using Bravitra.Utilities.Console;

namespace Bravitra.Tests;

// The older console in Bravitra.Utilities is built without its window, but every line it writes
// reads its static colors (Microsoft.UI.Colors), which need WinUI; so only what its constructor and
// Dispose do is run here.
public sealed class UtilitiesConsoleTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravitra-utilities-console-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void LogFile_GivenAsABareFileName_IsWritten()
    {
        string log = "bravitra-utilities-console-" + Guid.NewGuid() + ".log";
        try
        {
            new StarConsole("Utilities", null, _folder, log).Dispose();

            var lines = File.ReadAllLines(log);
            Assert.StartsWith("--- Logfile of Utilities ", lines[0]);
            Assert.Equal("--- End of log ---", lines[^1]);
        }
        finally
        {
            File.Delete(log);
        }
    }
}
