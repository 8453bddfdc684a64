/*
 * Reads the current user's microphone consent records from the registry and treats an entry as
 * active when its start timestamp is set and later than its stop timestamp. Active non-packaged
 * entries are matched by executable path against a snapshot of running processes. Other subkeys
 * become packaged entries named by the text before their first underscore. Results are
 * deduplicated by display name, sorted, capped at three and cached for three seconds, so both
 * description methods can share one scan; any exception during the scan is logged and yields an
 * empty list.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Heard.Windows;

internal sealed record MicrophoneOwnerInfo(
    string DisplayName,
    string ExecutablePath,
    int? ProcessId,
    bool PackagedApplication);

internal static class MicrophoneOwnerDetector
{
    private const string MicrophoneConsentPath =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    private static readonly object CacheGate = new();
    private static DateTimeOffset _cacheExpiresAt;
    private static IReadOnlyList<MicrophoneOwnerInfo> _cachedOwners = [];

    /// <summary>
    /// Returns the most recently active programs that Windows reports as using the microphone. The
    /// short cache keeps repeated checks responsive without scanning the registry and every
    /// process each time.
    /// </summary>
    public static IReadOnlyList<MicrophoneOwnerInfo> FindActiveOwners()
    {
        // The lock guards the expiry and the list together, so concurrent callers either reuse the
        // cached list or wait while one caller rescans. A failed scan is also cached for three
        // seconds, as an empty list.
        lock (CacheGate)
        {
            if (DateTimeOffset.UtcNow < _cacheExpiresAt)
            {
                return _cachedOwners;
            }

            _cachedOwners = FindActiveOwnersUncached();
            _cacheExpiresAt = DateTimeOffset.UtcNow.AddSeconds(3);
            return _cachedOwners;
        }
    }

    private static IReadOnlyList<MicrophoneOwnerInfo> FindActiveOwnersUncached()
    {
        try
        {
            using var consent = Registry.CurrentUser.OpenSubKey(MicrophoneConsentPath);
            if (consent is null)
            {
                return [];
            }

            var processes = ReadProcesses();
            var owners = new List<MicrophoneOwnerInfo>();

            using (var nonPackaged = consent.OpenSubKey("NonPackaged"))
            {
                if (nonPackaged is not null)
                {
                    foreach (var encodedPath in nonPackaged.GetSubKeyNames())
                    {
                        using var application = nonPackaged.OpenSubKey(encodedPath);
                        if (!IsActive(application))
                        {
                            continue;
                        }

                        // Subkey names store the path with '#' in place of each backslash, so
                        // C:#Tools#rec.exe becomes C:\Tools\rec.exe before it is compared with the
                        // process paths.
                        var executablePath = encodedPath.Replace('#', '\\');
                        var process = processes.FirstOrDefault(candidate =>
                            string.Equals(candidate.ExecutablePath, executablePath,
                                StringComparison.OrdinalIgnoreCase));
                        // An entry with no running process at that path is dropped, and so is an
                        // entry whose process is the current one.
                        if (process is null || process.ProcessId == Environment.ProcessId)
                        {
                            continue;
                        }

                        owners.Add(new MicrophoneOwnerInfo(
                            FriendlyName(executablePath, process.ProcessName),
                            executablePath,
                            process.ProcessId,
                            false));
                    }
                }
            }

            // Packaged apps are only identified by their package-family prefix in this registry key.
            // That is enough for a useful diagnostic name and avoids invoking package APIs.
            foreach (var packageName in consent.GetSubKeyNames()
                         .Where(name => !string.Equals(name, "NonPackaged", StringComparison.OrdinalIgnoreCase)))
            {
                using var application = consent.OpenSubKey(packageName);
                if (!IsActive(application))
                {
                    continue;
                }

                // For example, Vendor.App_abc123 gives Vendor.App. A name with no underscore, or
                // one starting with an underscore (index 0), is used whole.
                var underscore = packageName.IndexOf('_');
                var packageFamily = underscore > 0 ? packageName[..underscore] : packageName;
                // A package family containing "heard" in any case is skipped, in the same way the
                // non-packaged loop skips the current process.
                if (!string.IsNullOrWhiteSpace(packageFamily) &&
                    !packageFamily.Contains("heard", StringComparison.OrdinalIgnoreCase))
                {
                    owners.Add(new MicrophoneOwnerInfo(packageFamily, string.Empty, null, true));
                }
            }

            // Grouping keeps the first owner for each display name, ignoring case. Non-packaged
            // entries are added first, so they win over a packaged entry with the same name.
            // Take(3) then keeps the first three alphabetically.
            return owners
                .GroupBy(owner => owner.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(owner => owner.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .ToArray();
        }
        catch (Exception ex)
        {
            AppLog.Error("Windows microphone-owner detection failed.", ex);
            return [];
        }
    }

    /// <summary>
    /// Builds the user-facing names shown for app-busy resolution.
    /// </summary>
    public static string DescribeActiveOwners()
    {
        var owners = FindActiveOwners();
        var names = owners.Select(owner => owner.DisplayName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray();
        return names.Length == 0 ? string.Empty : string.Join(", ", names);
    }

    /// <summary>
    /// Builds the diagnostic equivalent, with process identifiers when Windows exposes them.
    /// </summary>
    public static string DescribeActiveOwnersForLog()
    {
        var owners = FindActiveOwners();
        // Owners from non-packaged entries carry a process id and print as "(PID n)". Packaged
        // owners have a null id and print as "(packaged app)".
        return owners.Count == 0
            ? "Windows did not disclose another active microphone application"
            : string.Join(", ", owners.Select(owner => owner.ProcessId is int processId
                ? $"{owner.DisplayName} (PID {processId})"
                : $"{owner.DisplayName} (packaged app)"));
    }

    private static bool IsActive(RegistryKey? application)
    {
        if (application is null)
        {
            return false;
        }

        // Windows writes both timestamps as FILETIME values. A start greater than the stop value
        // means the application currently owns or is actively recording from the microphone.
        var start = ReadInt64(application.GetValue("LastUsedTimeStart"));
        var stop = ReadInt64(application.GetValue("LastUsedTimeStop"));
        // With start 200 and stop 100 the entry is active; with start 100 and stop 200 it is not.
        // Start 100 with a missing stop (read as 0) is active, and a missing start is never
        // active.
        return start > 0 && (stop == 0 || start > stop);
    }

    private static long ReadInt64(object? value)
    {
        try
        {
            // Any value that cannot be converted reads as 0, which IsActive treats as not set.
            return value is null ? 0 : Convert.ToInt64(value);
        }
        catch
        {
            return 0;
        }
    }

    private static IReadOnlyList<ProcessSnapshot> ReadProcesses()
    {
        var processes = new List<ProcessSnapshot>();
        foreach (var process in Process.GetProcesses())
        {
            // Each Process is disposed once its values are copied, including when reading its
            // module throws.
            using (process)
            {
                try
                {
                    // Some protected system processes reject module-path reads. Those entries cannot
                    // match an interactive microphone owner, so skipping them is the correct outcome.
                    var executablePath = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(executablePath))
                    {
                        // Only the id, name and path are kept, so the returned list holds no
                        // process handles.
                        processes.Add(new ProcessSnapshot(process.Id, process.ProcessName, executablePath));
                    }
                }
                catch
                {
                }
            }
        }

        return processes;
    }

    private static string FriendlyName(string executablePath, string processName)
    {
        try
        {
            // FileDescription is the localized product name many executables already supply.
            var description = FileVersionInfo.GetVersionInfo(executablePath).FileDescription?.Trim();
            if (!string.IsNullOrWhiteSpace(description))
            {
                return description;
            }
        }
        catch
        {
        }

        // Names fall back in order: file description, then process name, then the file name
        // without its extension.
        return string.IsNullOrWhiteSpace(processName)
            ? Path.GetFileNameWithoutExtension(executablePath)
            : processName;
    }

    private sealed record ProcessSnapshot(int ProcessId, string ProcessName, string ExecutablePath);
}
