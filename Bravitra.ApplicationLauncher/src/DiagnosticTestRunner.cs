
/*
 * Runs each named validator in turn and turns its rows into one numbered list with unique IDs,
 * plus a summary of counts and start and end times. Each row is copied, its status is coerced into
 * a reportable value, and its ID is prefixed with the validator name and made unique. It is then
 * appended, counted and passed to report before the next row. A validator that throws, is
 * canceled, returns null or returns no rows still adds one synthetic row, so every validator
 * appears in the results.
 */
namespace Bravitra.ApplicationLauncher;
internal static class DiagnosticTestRunner
{
    public static async Task<(TestSummary Summary, List<TestItem> Tests)> RunAsync(
        IEnumerable<(string Name, Func<CancellationToken, Task<List<TestItem>?>> Validate)> validators,
        Action<TestItem> report, CancellationToken ct)
    {
        TestSummary summary = new() { Start = DateTime.UtcNow };
        List<TestItem> items = [];
        HashSet<string> ids = new(StringComparer.Ordinal);

        foreach ((string name, Func<CancellationToken, Task<List<TestItem>?>> validate) in validators)
        {
            List<TestItem> results;
            try
            {
                // Checked before each validator, so after cancellation every remaining validator
                // still gets a Canceled row instead of being dropped.
                ct.ThrowIfCancellationRequested();
                // ConfigureAwait(true) resumes on the captured context, so report and the later
                // steps run there; a null list is thrown and becomes the ValidatorFailure row
                // below.
                results = await validate(ct).ConfigureAwait(true) ?? throw new InvalidOperationException("Validator returned null.");
                if (results.Count == 0)
                    results = [new TestItem { ID = "NoChecks", Status = ct.IsCancellationRequested ? TestStatus.Skipped : TestStatus.Warning, Description = "Diagnostic coverage", Message = ct.IsCancellationRequested ? "Diagnostics canceled before checks completed." : "This validator returned no checks." }];
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of ct counts as a skip; an OperationCanceledException from any
                // other token falls through to the failure catch below.
                results = [new TestItem { ID = "Canceled", Status = TestStatus.Skipped, Description = "Validation canceled", Message = "Diagnostics canceled; checks for this service were not completed." }];
            }
            catch (Exception ex)
            {
                results = [new TestItem { ID = "ValidatorFailure", Status = TestStatus.Failed, Description = "Validator failure", Message = $"Validator threw {ex.GetType().Name}. Independent services will still be checked." }];
            }
            for (int index = 0; index < results.Count; index++)
            {
                // A fresh copy is made so the validator's own objects are never mutated; a null
                // row becomes a numbered failure, e.g. index 0 gives InvalidRow001.
                TestItem item = results[index] == null ? new TestItem { ID = $"InvalidRow{index + 1:D3}", Status = TestStatus.Failed, Description = "Validator failure", Message = "Validator returned a null test row." } : new() { ID = results[index].ID, Start = results[index].Start, Status = results[index].Status, Description = results[index].Description, Message = results[index].Message, Type = results[index].Type };
                // Unfinished states are reported as skipped, with the reason prepended to the
                // message.
                if (item.Status is TestStatus.NotStarted or TestStatus.Running)
                {
                    item.Status = TestStatus.Skipped;
                    item.Message = $"Check did not complete. {item.Message}";
                }
                // A status cast from an undefined number is reported as a failure, with that
                // number in the message.
                if (!Enum.IsDefined(typeof(TestStatus), item.Status))
                {
                    item.Message = $"Invalid test status ({(int)item.Status}). {item.Message}";
                    item.Status = TestStatus.Failed;
                }
                item.Success = item.Status == TestStatus.Success;
                // A blank ID falls back to the 1-based row number, e.g. row 3 of validator Net
                // gives Net.003.
                item.ClassName = name; string baseId = $"{name}.{(string.IsNullOrWhiteSpace(item.ID) ? (index + 1).ToString("D3") : item.ID)}";
                item.ID = baseId;
                // The set is ordinal and spans all validators; a second Net.Ping becomes
                // Net.Ping.2, a third Net.Ping.3.
                for (int suffix = 2; !ids.Add(item.ID); suffix++) item.ID = $"{baseId}.{suffix}";
                // 1-based position in the combined list across all validators.
                item.IDIndex = items.Count + 1;
                items.Add(item);
                summary.TotalTests++;
                // A status with no case here counts only toward TotalTests.
                switch (item.Status)
                {
                    case TestStatus.Success: summary.PassedTests++; break;
                    case TestStatus.Failed: summary.FailedTests++; break;
                    case TestStatus.Warning: summary.WarningTests++; break;
                    case TestStatus.Skipped: summary.SkippedTests++; break;
                    case TestStatus.NotImplemented: summary.NotImpemlementedTests++; break;
                }
                report(item);
            }
        }
        summary.End = DateTime.UtcNow;
        return (summary, items);
    }
}
