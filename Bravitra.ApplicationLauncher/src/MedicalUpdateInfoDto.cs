/*
 * Same fields as the launcher update shape. Missing string keys keep their empty defaults rather
 * than null, and size stays zero.
 */
using System;
using System.Text.Json.Serialization;

namespace Bravitra.ApplicationLauncher
{
    public sealed class MedicalUpdateInfoDto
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
