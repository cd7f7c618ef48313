/*
 * Records a download's outcome, target file, timing and size.
 */
using System;

namespace Bravitra.ApplicationLauncher
{
    public class DownloadResult
    {
        public ServerCommunicationResult ServerResponse { get; set; } = new ServerCommunicationResult();
        public string LocalFilePath { get; set; } = string.Empty;
        public bool Success { get; set; } = false;
        public string ErrorMessage { get; set; } = string.Empty;
        /// <summary>
        /// Both timestamps take local time when the object is built, so EndTime equals StartTime
        /// and DownloadTime stays zero until they are filled.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.Now;
        public DateTime EndTime { get; set; } = DateTime.Now;
        public TimeSpan DownloadTime { get; set; } = TimeSpan.Zero;
        public double DownloadedMB { get; set; } = 0.0;
    }
}
