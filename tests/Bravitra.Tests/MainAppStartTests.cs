/*
 * Starts a copy of the built MainAppStandIn program through LauncherEngine.StartWithPipe and
 * checks that the file it wrote matches the payload exactly. It also checks the text
 * FormatPipeValue produces for dates, null and an enum.
 */
using Bravitra.ApplicationLauncher;

namespace Bravitra.Tests;

public class MainAppStartTests
{
    [Fact]
    public void StartWithPipe_HandsTheWholePayloadToTheStandIn()
    {
        // The stand-in's build output (stubs/MainAppStandIn/bin/<configuration>/net10.0) is copied
        // to a temporary folder, beside which it writes received-payload.json.
        var testBin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        // From tests/Bravitra.Tests/bin/<configuration>/net10.0, five levels up is the repository
        // root, and testBin.Parent.Name is the configuration.
        string root = testBin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        string build = Path.Combine(root, "stubs", "MainAppStandIn", "bin", testBin.Parent.Name, "net10.0");
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        try
        {
            foreach (var file in Directory.GetFiles(build)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string exe = Path.Combine(dir, "MainAppStandIn");
            if (OperatingSystem.IsWindows()) exe += ".exe";
            else
            {
                // Elsewhere the stand-in runs as "dotnet MainAppStandIn.dll"; the script passes the arguments on.
                File.WriteAllText(exe, $"#!/bin/sh\nexec dotnet \"{dir}/MainAppStandIn.dll\" \"$@\"\n");
                // Without the execute bit, the script could not be started as a process.
                File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // Larger than a pipe's buffer, with non-ASCII text and a fresh id.
            string payload = $"{{\"id\":\"{Guid.NewGuid()}\",\"name\":\"Zoë ✓\",\"pad\":\"{new string('x', 200_000)}\"}}";

            // The process must exit within 60 seconds, and it has only then finished writing the
            // file.
            using (var process = LauncherEngine.StartWithPipe(exe, payload))
                Assert.True(process.WaitForExit(60_000));

            // The comparison is exact, so any truncation or change in encoding fails.
            Assert.Equal(payload, File.ReadAllText(Path.Combine(dir, "received-payload.json")));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// DateTime and DateTimeOffset give round-trip ISO 8601 text: UTC ends in Z and an offset keeps
    /// +02:00. Null gives an empty string and an enum gives its name.
    /// </summary>
    public static TheoryData<object?, string> PipeValues => new()
    {
        { new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), "2024-05-06T07:08:09.0000000Z" },
        { new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2)), "2024-05-06T07:08:09.0000000+02:00" },
        { null, "" },
        { BuildMode.NA, "NA" },
    };

    [Theory]
    [MemberData(nameof(PipeValues))]
    public void FormatPipeValue_DatesRoundTripNullEmptyOthersToString(object? value, string expected) =>
        Assert.Equal(expected, LauncherEngine.FormatPipeValue(value));
}
