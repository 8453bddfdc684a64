using Xunit;

namespace Heard.Windows.Tests;

public class ListeningDiagnosticsStoreTests
{
    [Fact]
    public void Records_read_back_newest_first_past_a_torn_line()
    {
        var now = DateTimeOffset.Now;
        ListeningDiagnosticsStore.Append(TestSupport.DiagnosticRecord("older", now.AddMinutes(-2)));
        File.AppendAllText(ListeningDiagnosticsStore.HistoryPath, """{"id":"torn","recordedAt":""" + Environment.NewLine);
        ListeningDiagnosticsStore.Append(TestSupport.DiagnosticRecord("newer", now.AddMinutes(-1)));

        var ids = ListeningDiagnosticsStore.ReadRecent().Select(record => record.Id).ToList();

        Assert.True(ids.IndexOf("newer") < ids.IndexOf("older"));
        Assert.DoesNotContain("torn", ids);
        Assert.Single(ListeningDiagnosticsStore.ReadRecent(0));
    }

    [Fact]
    public void Records_older_than_14_days_are_pruned_at_first_use()
    {
        // TestSupport seeded one record 15 days old and one 13 days old before the store's first use.
        var ids = ListeningDiagnosticsStore.ReadRecent(2_000).Select(record => record.Id).ToList();

        Assert.Contains("retained", ids);
        Assert.DoesNotContain("expired", ids);
        Assert.DoesNotContain("\"expired\"", File.ReadAllText(ListeningDiagnosticsStore.HistoryPath));
    }
}
