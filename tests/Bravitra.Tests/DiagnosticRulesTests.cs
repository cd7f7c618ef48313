/*
 * Covers three diagnostic helpers. DiagnosticTestRunner.RunAsync calls named validators in order
 * and turns their rows, exceptions, nulls and cancellation into numbered, prefixed TestItems with
 * summary totals. DiagnosticConsoleFilter forwards to an inner console but hides probe-category
 * entries and stops forwarding after Detach. NuGetPackageInventory.Read lists package entries from
 * a .deps.json manifest. Validator wraps a plain row factory as the runner's cancellable delegate,
 * and ReadManifest writes JSON to a temp file, reads it and deletes it.
 */
using Bravitra.ApplicationLauncher;
using Bravitra.Logging.Shared;
using Microsoft.Extensions.Logging;

namespace Bravitra.Tests;

public class DiagnosticRulesTests
{
    /// <summary>
    /// The token is ignored and the factory runs when the runner invokes the delegate, so an
    /// exception it throws reaches the runner at that call.
    /// </summary>
    private static (string, Func<CancellationToken, Task<List<TestItem>?>>) Validator(string name, Func<List<TestItem>?> rows) =>
        (name, _ => Task.FromResult(rows()));

    private static TestItem Row(string id, TestStatus status) => new() { ID = id, Status = status, Message = "m" };

    [Fact]
    public async Task Runner_KeepsGoingAfterFailures_NumbersRowsAndAddsUpTotals()
    {
        var reported = new List<TestItem>();
        // Expected results per validator: a thrown exception gives one Failed ValidatorFailure
        // row, and repeated IDs get .2 and .3. An empty ID becomes its three-digit position 004
        // and is marked Skipped with "Check did not complete." prefixed. A null row becomes a
        // Failed InvalidRow005, and status 42 is Failed. A null list gives ValidatorFailure, and
        // an empty list gives a Warning NoChecks row.
        var (summary, tests) = await DiagnosticTestRunner.RunAsync(
        [
            Validator("Boom", () => throw new IOException()),
            Validator("Net", () => [Row("Ping", TestStatus.Success), Row("Ping", TestStatus.Warning), Row("Ping", TestStatus.Failed), Row("", TestStatus.NotStarted), null!, Row("Odd", (TestStatus)42)]),
            Validator("Null", () => null),
            Validator("Empty", () => []),
            Validator("Todo", () => [Row("X", TestStatus.NotImplemented)])
        ], reported.Add, CancellationToken.None);

        Assert.Equal(["Boom.ValidatorFailure", "Net.Ping", "Net.Ping.2", "Net.Ping.3", "Net.004", "Net.InvalidRow005", "Net.Odd", "Null.ValidatorFailure", "Empty.NoChecks", "Todo.X"],
            tests.Select(t => t.ID));
        // The callback receives each row in the same order as the returned list.
        Assert.Equal(tests, reported);
        // IDIndex runs from 1 across all validators, not per validator.
        Assert.Equal(Enumerable.Range(1, 10), tests.Select(t => t.IDIndex));
        Assert.Equal([TestStatus.Failed, TestStatus.Success, TestStatus.Warning, TestStatus.Failed, TestStatus.Skipped, TestStatus.Failed, TestStatus.Failed, TestStatus.Failed, TestStatus.Warning, TestStatus.NotImplemented],
            tests.Select(t => t.Status));
        Assert.Equal("Check did not complete. m", tests[4].Message);
        // Only Success rows set Success; Warning and NotImplemented rows do not.
        Assert.Equal(["Net.Ping"], tests.Where(t => t.Success).Select(t => t.ID));
        // Totals: 10 rows, 1 passed, 5 failed, 2 warnings (Ping.2 and NoChecks), 1 skipped and 1
        // not implemented.
        Assert.Equal((10, 1, 5, 2, 1, 1), (summary.TotalTests, summary.PassedTests, summary.FailedTests, summary.WarningTests, summary.SkippedTests, summary.NotImpemlementedTests));
    }

    [Fact]
    public async Task Runner_AfterCancellation_EachValidatorGivesOneSkippedRow()
    {
        using var cts = new CancellationTokenSource();
        // The token is canceled before the run, so no validator is called, yet each still yields
        // one Canceled row counted as skipped.
        cts.Cancel();
        int calls = 0;
        var (summary, tests) = await DiagnosticTestRunner.RunAsync(
            [Validator("A", () => { calls++; return []; }), Validator("B", () => [])], _ => { }, cts.Token);

        Assert.Equal(0, calls);
        Assert.Equal(["A.Canceled", "B.Canceled"], tests.Select(t => t.ID));
        Assert.Equal((2, 2), (summary.TotalTests, summary.SkippedTests));
    }

    [Fact]
    public void ConsoleFilter_HidesProbeEntries_AndGoesQuietAfterDetach()
    {
        var inner = new FakeConsole();
        var filter = new DiagnosticConsoleFilter(inner);
        var events = new List<string>();
        filter.ConsoleClosed += (_, _) => events.Add("closed");
        filter.InputReceived += (_, input) => events.Add(input);
        // Entries in DiagnosticFileChecks.LogProbeCategory are expected to be dropped by both
        // WriteLine and AppendToLastLine.
        var probe = new LogEntry { Message = "probe", Category = DiagnosticFileChecks.LogProbeCategory };

        filter.WriteLine(probe);
        filter.AppendToLastLine(probe);
        filter.WriteLine(new LogEntry { Message = "a", Category = "Launcher" });
        filter.AppendToLastLine(new LogEntry { Message = "b" });
        filter.WriteLine(LogLevel.Information, "c");
        // The expected events show the inner console's closed event and its "cmd" input reaching
        // the filter's own subscribers.
        inner.Raise();
        Assert.Equal(["line:a", "append:b", "line:c"], inner.Calls);
        Assert.Equal(["closed", "cmd"], events);
        Assert.Equal(inner.Lines, filter.GetAllEntries());

        // After Dispose and Detach, writes, Clear, SetFilterLevel and inner events are expected to
        // have no effect. The call count stays at three, no events arrive, entries come back empty
        // and the inner console has no handlers left.
        filter.Dispose();
        filter.Detach();
        filter.WriteLine(new LogEntry { Message = "late" });
        filter.WriteLine(LogLevel.Error, "late");
        filter.Clear();
        filter.SetFilterLevel(LogLevel.Trace);
        inner.Raise();
        Assert.Equal(3, inner.Calls.Count);
        Assert.Equal(2, events.Count);
        Assert.Empty(filter.GetAllEntries());
        Assert.False(inner.HasHandlers);
    }

    private static NuGetPackageInventory ReadManifest(string json)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".deps.json");
        File.WriteAllText(path, json);
        // The temp file is deleted even when Read throws.
        try { return NuGetPackageInventory.Read(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Inventory_ListsPackagesOnce_SortedByIdThenOrdinalVersion()
    {
        // The Serilog duplicate that differs only in case is expected once. "Package" counts
        // because the type match ignores case. Project entries, entries without a type and entries
        // with a non-string type are left out. Ids sort regardless of case, then versions
        // ordinally, so 1.10.0 precedes 1.9.0.
        var inventory = ReadManifest("""
            { "libraries": {
                "Serilog/3.1.1": { "type": "package" },
                "SERILOG/3.1.1": { "type": "package" },
                "zlib/1.9.0": { "type": "Package" },
                "Zlib/1.10.0": { "type": "package" },
                "Bravitra.Logging/1.0.0": { "type": "project" },
                "NoType/1.0.0": { },
                "Weird/1.0.0": { "type": 1 } } }
            """);

        Assert.True(inventory.IsAvailable);
        Assert.Equal(new NuGetPackageVersion[] { new("Serilog", "3.1.1"), new("Zlib", "1.10.0"), new("zlib", "1.9.0") }, inventory.Packages);
    }

    /// <summary>
    /// Each case breaks the manifest differently: a key with two slashes, a blank id, an entry that
    /// is not an object, libraries as an array, and truncated JSON. Each one makes the whole
    /// inventory unavailable with no partial list.
    /// </summary>
    [Theory]
    [InlineData("""{ "libraries": { "a/b/c": { "type": "package" } } }""")]
    [InlineData("""{ "libraries": { " /1.0": { "type": "package" } } }""")]
    [InlineData("""{ "libraries": { "x/1.0": "package" } }""")]
    [InlineData("""{ "libraries": [] }""")]
    [InlineData("""{ "libraries": """)]
    public void Inventory_BadManifestIsUnavailable(string json)
    {
        var inventory = ReadManifest(json);
        Assert.False(inventory.IsAvailable);
        Assert.Empty(inventory.Packages);
        Assert.StartsWith("Dependency manifest could not be read", inventory.ErrorMessage);
    }

    [Fact]
    public void Inventory_MissingManifestSaysNotFound()
    {
        var inventory = NuGetPackageInventory.Read(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.deps.json"));
        Assert.Equal("Dependency manifest not found; package versions are unavailable.", inventory.ErrorMessage);
        // An empty libraries object still counts as available, just with no packages.
        Assert.True(ReadManifest("""{ "libraries": { } }""").IsAvailable);
    }
}
