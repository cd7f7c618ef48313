/*
 * Outcome of a latest-EULA lookup. IsUnavailable and NoEulaAvailable are separate flags, and
 * Version defaults to 0.0 until set.
 */
using System;

namespace Bravitra.ApplicationLauncher
{
public class LatestEULAResult
    {
        public ServerCommunicationResult ServerResponse { get; set; } = new ServerCommunicationResult();
        public bool IsUnavailable { get; set; } = false;
        public bool NoEulaAvailable { get; set; }
        public DateTimeOffset? lastModified { get; set; }
        public Version Version { get; set; } = new Version();
        /// <summary>
        /// Empty until a download address is known.
        /// </summary>
        public string DownLoadableURL { get; set; } = string.Empty;
        public bool Success { get; set; } = false;
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
