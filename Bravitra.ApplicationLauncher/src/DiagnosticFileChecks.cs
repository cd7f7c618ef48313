/*
 * Checks the file system for launcher diagnostics. FindActiveLog finds the file the logger writes
 * by emitting a unique marker and searching recent files for it, and CheckActiveLog then confirms
 * that file is readable and non-empty. ProbeDirectoryAsync tests create, write, read and delete in
 * a folder and reports the outcome as a TestItem, throwing only on cancellation.
 */
namespace Bravitra.ApplicationLauncher;

internal static class DiagnosticFileChecks
{
  internal const string LogProbeCategory = "Launcher.LogVerification";

  /// <summary>
  /// Searches files written in the last minute, newest first, for the marker, making up to 20
  /// attempts 50 ms apart, about one second in total. Shared read/write/delete access lets the read
  /// proceed while the logger holds a file open, and locked or denied files are skipped. Returns an
  /// empty string when nothing matches.
  /// </summary>
  public static string FindActiveLog(string directory, Action<string> writeProbe)
  {
    var marker = $"Launcher log verification {Guid.NewGuid():N}";
    var since = DateTime.UtcNow.AddMinutes(-1);
    writeProbe(marker);

    for (var attempt = 0; attempt < 20; attempt++)
    {
      if (Directory.Exists(directory))
      {
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles()
          .Where(file => file.LastWriteTimeUtc >= since)
          .OrderByDescending(file => file.LastWriteTimeUtc))
        {
          try
          {
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
              FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            string? text;
            while ((text = reader.ReadLine()) != null)
              if (text.Contains(marker, StringComparison.Ordinal)) return file.FullName;
          }
          catch (IOException) { }
          catch (UnauthorizedAccessException) { }
        }
      }
      if (attempt < 19) Thread.Sleep(50);
    }
    return string.Empty;
  }

  public static Task<TestItem> ProbeDirectoryAsync(string directory, CancellationToken ct)
  {
    return ProbeDirectoryAsync(directory, VerifyContentsAsync, ct);
  }

  internal static async Task<TestItem> ProbeDirectoryAsync(
    string directory,
    Func<FileStream, CancellationToken, Task> probe,
    CancellationToken ct)
  {
    ct.ThrowIfCancellationRequested();
    var result = new TestItem
    {
      Description = "Folder read/write/delete",
      Type = TestType.FileSystem
    };
    // A random name combined with CreateNew never overwrites an existing file.
    var path = Path.Combine(directory, $".launcher-diag-{Guid.NewGuid():N}.tmp");
    var owned = false;
    try
    {
      await using (var file = new FileStream(path, FileMode.CreateNew,
        FileAccess.ReadWrite, FileShare.None,
        4096, FileOptions.Asynchronous))
      {
        // Set only after creation succeeds, so cleanup never deletes a file this call did not
        // create.
        owned = true;
        await probe(file, ct);
      }
      result.Success = true;
      result.Status = TestStatus.Success;
      result.Message = $"Read/write probe succeeded in '{directory}'.";
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested)
    {
      // Only cancellation on this call's token propagates; any other exception becomes a failed
      // result naming just the exception type.
      throw;
    }
    catch (Exception ex)
    {
      result.Status = TestStatus.Failed;
      result.Message = $"Read/write probe failed in '{directory}' ({ex.GetType().Name}).";
    }
    finally
    {
      if (owned)
      {
        // A failed delete overrides an earlier success, because the delete step is part of what is
        // checked.
        try { File.Delete(path); }
        catch (Exception ex)
        {
          result.Success = false;
          result.Status = TestStatus.Failed;
          result.Message = $"Could not remove diagnostic probe '{path}' ({ex.GetType().Name}).";
        }
      }
    }
    return result;
  }

  private static async Task VerifyContentsAsync(FileStream file, CancellationToken ct)
  {
    // Writes 16 random bytes, flushes, rewinds and reads them back, so a mismatch means the data
    // did not round-trip.
    var content = Guid.NewGuid().ToByteArray();
    await file.WriteAsync(content, ct);
    await file.FlushAsync(ct);
    file.Position = 0;
    var actual = new byte[content.Length];
    await file.ReadExactlyAsync(actual, ct);
    if (!content.AsSpan().SequenceEqual(actual))
      throw new IOException("Probe contents did not match.");
  }

  public static TestItem CheckActiveLog(string path)
  {
    var result = new TestItem
    {
      ID = "ActiveLog",
      Description = "Active launcher log",
      Type = TestType.FileSystem
    };
    try
    {
      if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        throw new InvalidDataException("The logger did not provide an absolute path.");
      using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete);
      if (stream.Length == 0) throw new InvalidDataException("The active log is empty.");
      result.Success = true;
      result.Status = TestStatus.Success;
      result.Message = $"Active logger file exists, is readable and contains output: {path}";
    }
    catch (Exception ex)
    {
      result.Status = TestStatus.Failed;
      result.Message = $"Active logger file could not be verified ({ex.GetType().Name}): {path}";
    }
    return result;
  }
}
