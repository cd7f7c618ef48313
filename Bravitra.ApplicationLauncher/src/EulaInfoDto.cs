/*
 * Deserialization target whose camelCase property names match the JSON keys. lastModified stays
 * null when the key is absent.
 */
using System.Text.Json.Serialization;
using System;

namespace Bravitra.ApplicationLauncher
{
    public sealed class EulaInfoDto
    {
        public string applicationUUID { get; set; } = string.Empty;
        public string version { get; set; } = string.Empty;
        public string url { get; set; } = string.Empty;
        public long size { get; set; }
        public DateTimeOffset? lastModified { get; set; }
    }

}
