/*
 * Deserialization target for launcher update metadata. version and buildMode stay strings, so
 * parsing them is left to the code reading this object, and lastModified is null when absent.
 */
using System;
using System.Text.Json.Serialization;

namespace Bravitra.ApplicationLauncher
{
    public sealed class LauncherUpdateInfoDto
    {
            public string applicationUUID { get; set; } = string.Empty;
            public string version { get; set; } = string.Empty;
            public string buildMode { get; set; } = string.Empty;
            public string url { get; set; } = string.Empty;
            public long size { get; set; }
            public DateTimeOffset? lastModified { get; set; }
            public string releaseNotes { get; set; } = string.Empty;

    }
}
