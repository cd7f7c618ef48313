/*
 * Holds test summaries, each paired with its item list, plus metadata; both properties start
 * non-null.
 */
using System.Collections.Generic;

namespace Bravitra.ApplicationLauncher
{
    public class DiagnoticsSummary
    {
        public List<(TestSummary, List<TestItem>)> TestSummaries { get; set; } = [];
        public DiagnosticMetaData MetaData { get; set; } = new DiagnosticMetaData();
    }
}
