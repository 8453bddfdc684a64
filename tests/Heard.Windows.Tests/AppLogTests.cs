using Xunit;

namespace Heard.Windows.Tests;

public class AppLogTests
{
    [Fact]
    public void A_line_lands_in_the_days_file()
    {
        var marker = Guid.NewGuid().ToString("N");

        AppLog.Warning(marker);

        Assert.Equal($"heard-{DateTime.Now:yyyyMMdd}.log", Path.GetFileName(AppLog.CurrentLogPath));
        using var log = new FileStream(AppLog.CurrentLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Assert.Contains(new StreamReader(log).ReadToEnd().Split('\n'), line => line.EndsWith("[WARN] [T" + Environment.CurrentManagedThreadId + "] " + marker));
    }
}
