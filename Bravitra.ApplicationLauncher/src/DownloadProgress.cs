/*
 * Fills the secondary progress fields of a ProgressUpdate from a received byte count, an optional
 * total and a transfer rate.
 */
namespace Bravitra.ApplicationLauncher;

internal static class DownloadProgress
{
    public static void Update(ProgressUpdate progress, long received, long? total, double bytesPerSecond)
    {
        received = Math.Max(0, received); bool known = total.HasValue && total.Value > 0;
        // A null or non-positive total gives an indeterminate bar at 0; otherwise e.g. 5 MiB of 10
        // MiB gives 50, clamped to 0–100.
        progress.ShowSecondary = true; progress.SecondaryIndeterminte = !known; progress.SecondaryProgress = known ? (int)Math.Clamp(received * 100d / total!.Value, 0, 100) : 0;
        // A zero, negative or non-finite rate omits the speed text.
        string speed = double.IsFinite(bytesPerSecond) && bytesPerSecond > 0 ? " (" + Size(bytesPerSecond) + "/s)" : "";
        progress.SecondaryStatus = known ? $"Downloading: {progress.SecondaryProgress}% - {Size(received)} / {Size(total!.Value)}{speed}" : "Downloading: " + Size(received) + speed;
    }
    /// <summary>
    /// Binary units with one decimal: 1536 gives 1.5 KiB, 500 gives 500 B.
    /// </summary>
    private static string Size(double bytes) => bytes >= 1024d * 1024 ? $"{bytes / 1048576d:0.0} MiB" : bytes >= 1024 ? $"{bytes / 1024d:0.0} KiB" : $"{bytes:0} B";
}
