/*
 * A mutable record describing one installed build of the main application. Its defaults are
 * version 0.0.0, empty strings, both flags false and DateTime.MinValue, so an unset entry is never
 * null.
 */
using System;

namespace Bravitra.ApplicationLauncher
{
    public class InstalledMainAppDetail
    {
        public Version Version { get; set; } = new Version(0, 0, 0);
        public BuildMode BuildMode { get; set; }
        public string VersionString { get; set; } = "";
        public string buildModeString { get; set; } = "";
        public string executablePath { get; set; } = "";
        public string InstallationFolder { get; set; } = "";
        public bool isCurrentVersion { get; set; } = false;
        public bool isSelected { get; set; } = false;
        public DateTime InstalledUtc { get; set; } = DateTime.MinValue;
        public string InstallInfoPath { get; set; } = "";
    }
}
