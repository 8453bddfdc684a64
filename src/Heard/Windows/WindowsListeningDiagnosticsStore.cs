/*
 * Keeps a history of listening diagnostic records as one JSON object per line in a file under the
 * app data directory. Append and ReadRecent both call Initialize first; the first time it
 * succeeds, it creates the directory and prunes the file. Pruning drops records older than 14 days
 * and keeps at most the 10,000 newest. All file access runs under one lock, and failures are
 * logged and swallowed, so callers never see an exception.
 */
using System.IO;
using System.Text.Json;

namespace Heard.Windows;

internal sealed record ListeningDiagnosticRecord(
    string Id,
    DateTimeOffset RecordedAt,
    DateTimeOffset CompletedAt,
    int SampleSeconds,
    int AudioBytes,
    double CaptureRms,
    bool? MusicDetected,
    double? MusicConfidence,
    string MusicDetectionReason,
    bool ExternalApiCalled,
    bool? ExternalApiSucceeded,
    bool SongIdentified,
    string SongTitle,
    string SongArtist,
    string Outcome,
    string ErrorMessage,
    string DeviceName = "");

internal static class ListeningDiagnosticsStore
{
    private const int RetentionDays = 14;
    private const int MaximumRecords = 10_000;
    private static readonly object Gate = new();
    /// <summary>
    /// Web defaults write camelCase property names and match them case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static bool _initialized;

    public static string HistoryPath =>
        Path.Combine(AppSettings.AppDataDirectory, "listening-diagnostics.jsonl");

    public static void Initialize()
    {
        lock (Gate)
        {
            if (_initialized)
                return;

            Directory.CreateDirectory(AppSettings.AppDataDirectory);
            PruneLocked();
            // This is set even when pruning failed, because PruneLocked logs its own errors, so
            // pruning is not retried in this process.
            _initialized = true;
        }
    }

    public static void Append(ListeningDiagnosticRecord record)
    {
        try
        {
            Initialize();
            // Serialization runs outside the lock; only the write is serialized, so appends from
            // this process don't interleave.
            var line = JsonSerializer.Serialize(record, JsonOptions);
            lock (Gate)
            {
                File.AppendAllText(HistoryPath, line + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Listening diagnostic history could not be updated.", ex);
        }
    }

    public static IReadOnlyList<ListeningDiagnosticRecord> ReadRecent(int maximum = 500)
    {
        try
        {
            Initialize();
            lock (Gate)
            {
                if (!File.Exists(HistoryPath))
                    return [];

                // The whole file is parsed on every call, then sorted newest first.
                return ReadValidRecordsLocked()
                    .OrderByDescending(record => record.RecordedAt)
                    .Take(Math.Clamp(maximum, 1, 2_000))
                    .ToArray();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Listening diagnostic history could not be read.", ex);
            return [];
        }
    }

    private static List<ListeningDiagnosticRecord> ReadValidRecordsLocked()
    {
        var records = new List<ListeningDiagnosticRecord>();
        foreach (var line in File.ReadLines(HistoryPath))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            try
            {
                var record = JsonSerializer.Deserialize<ListeningDiagnosticRecord>(line, JsonOptions);
                if (record is not null)
                    records.Add(record);
            }
            catch (JsonException)
            {
                // Ignore a partial record from an interrupted write. Future records continue normally.
            }
        }

        return records;
    }

    private static void PruneLocked()
    {
        if (!File.Exists(HistoryPath))
            return;

        try
        {
            var cutoff = DateTimeOffset.Now.AddDays(-RetentionDays);
            // Records are sorted newest first to keep the latest 10,000, then re-sorted oldest
            // first so the file stays chronological; with 12,000 recent records, the oldest 2,000
            // are dropped.
            var retained = ReadValidRecordsLocked()
                .Where(record => record.RecordedAt >= cutoff)
                .OrderByDescending(record => record.RecordedAt)
                .Take(MaximumRecords)
                .OrderBy(record => record.RecordedAt)
                .Select(record => JsonSerializer.Serialize(record, JsonOptions))
                .ToArray();

            // Writing a temporary file and moving it over the history means an interrupted write
            // leaves the existing history in place.
            var temporary = HistoryPath + ".tmp";
            File.WriteAllLines(temporary, retained);
            File.Move(temporary, HistoryPath, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLog.Error("Old listening diagnostic history could not be pruned.", ex);
        }
    }
}
