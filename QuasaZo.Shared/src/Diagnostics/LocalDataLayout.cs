/*
 * Derives the service's data folders from the application base directory and copies legacy data
 * from the common application data folder into them without overwriting anything already there.
 * Loggers from RollingFileLoggerProvider format each entry as one text line and push it into a
 * bounded channel. A single background task drains that channel, appends to a per-day file, rolls
 * over to numbered segments by size, and deletes files past retention. Dispose closes the channel
 * and waits briefly for the writer to drain it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace QuasaZo.Shared.Diagnostics;

/// <summary>
/// Local machine data is kept below the installation directory. ProgramData is only a migration
/// source and is never written by new services.
/// </summary>
public static class LocalDataLayout
{
    private static string CommonData =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// Recomputed on every access; each location and migration destination below is derived from
    /// it.
    /// </summary>
    public static string Root =>
        Path.GetFullPath(AppContext.BaseDirectory);

    public static string Logs => Path.Combine(Root, "logs");
    public static string Updates => Path.Combine(Root, "update");
    public static string Diagnostics => Path.Combine(Root, "diagnostics");
    public static string Settings => Path.Combine(Root, "settings");
    public static string State => Path.Combine(Root, "state");

    public static string LegacyCollectorLogs =>
        Path.Combine(CommonData, "QuasaZo", "Logs", "Collector");

    public static string LegacyCollectorUpdates =>
        Path.Combine(CommonData, "QuasaZo", "CollectorUpdate");

    public static string LegacyCollectorDiagnostics =>
        Path.Combine(CommonData, "QuasaZo", "Diagnostics");

    public static void MigrateCollectorLegacyData()
    {
        MigrateDirectory(
            Path.Combine(CommonData, "QuasaZo", "CollectorEnrollment"),
            Path.Combine(State, "enrollment"));
    }

    public static void MigrateAgentLegacyData(string machineName)
    {
        MigrateDirectory(
            Path.Combine(CommonData, "QuasaZo", "SeatAgent", machineName),
            Path.Combine(State, machineName));
        MigrateDirectory(
            Path.Combine(CommonData, "QuasaZo", "Agent"),
            Path.Combine(State, machineName, "monitoring"));
    }

    /// <summary>
    /// Copy-only: the source is never modified and an existing destination file is never
    /// overwritten. Missing targets are copied as-is. A target that may differ is left alone, and
    /// the source is copied beside it under a suffix taken from the source's UTC write time.
    /// </summary>
    public static void MigrateDirectory(string source, string destination)
    {
        if (!Directory.Exists(source))
            return;

        Directory.CreateDirectory(destination);
        foreach (var sourceFile in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, sourceFile);
            var targetFile = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
            if (!File.Exists(targetFile))
            {
                // If the copy fails because the target appeared in the meantime, the existing file
                // wins; any other IOException propagates and ends the migration.
                try { File.Copy(sourceFile, targetFile, overwrite: false); }
                catch (IOException) when (File.Exists(targetFile)) { }
                continue;
            }

            var sourceInfo = new FileInfo(sourceFile);
            var targetInfo = new FileInfo(targetFile);
            // Same length and a target at least as new is treated as already migrated; otherwise
            // the contents may differ.
            if (sourceInfo.Length == targetInfo.Length &&
                sourceInfo.LastWriteTimeUtc <= targetInfo.LastWriteTimeUtc)
                continue;

            // The suffix carries the source's timestamp, so rerunning the migration makes at most
            // one retained copy per source version.
            var retainedCopy = targetFile + $".legacy-{sourceInfo.LastWriteTimeUtc:yyyyMMddHHmmss}";
            if (!File.Exists(retainedCopy))
            {
                try { File.Copy(sourceFile, retainedCopy, overwrite: false); }
                catch (IOException) when (File.Exists(retainedCopy)) { }
            }
        }
    }
}

public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;
    private readonly string _serviceName;
    private readonly long _maximumBytes;
    private readonly int _retentionDays;
    private readonly int _maximumSegmentsPerDay;
    private readonly Channel<string> _queue;
    private readonly Task _writerTask;
    private readonly ConcurrentDictionary<string, RollingFileLogger> _loggers =
        new(StringComparer.Ordinal);

    public RollingFileLoggerProvider(
        string directory,
        string serviceName,
        long maximumBytes = 10 * 1024 * 1024,
        int retentionDays = 14,
        int maximumSegmentsPerDay = 12)
    {
        _directory = directory;
        _serviceName = serviceName;
        // Inputs are forced into range: segment size is at least 1 MiB, retention is 2 to 90 days,
        // and segments per day are 2 to 100.
        _maximumBytes = Math.Max(1024 * 1024, maximumBytes);
        _retentionDays = Math.Clamp(retentionDays, 2, 90);
        _maximumSegmentsPerDay = Math.Clamp(maximumSegmentsPerDay, 2, 100);
        // When the writer falls behind, the oldest queued lines are discarded, so logging callers
        // never block. Once the writer is completed, TryWrite returns false and new lines are
        // dropped.
        _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(4096)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
            AllowSynchronousContinuations = false,
        });
        // The only reader, started with the provider; every file operation happens on this task.
        _writerTask = Task.Run(WriteQueuedLinesAsync);
    }

    /// <summary>
    /// One logger per category name, compared ordinally, and each logger forwards to the shared
    /// queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, category => new RollingFileLogger(this, category));

    public void Dispose()
    {
        _queue.Writer.TryComplete();
        // Lines still queued after five seconds may never reach disk.
        try { _writerTask.Wait(TimeSpan.FromSeconds(5)); }
        catch
        {
            // Logging is best-effort and must never mask the service shutdown exception.
        }
        _loggers.Clear();
    }

    private void Write(string category, LogLevel level, EventId eventId, string message, Exception? exception)
    {
        var traceId = System.Diagnostics.Activity.Current?.TraceId.ToString();
        // Local time with offset, then level and category; the event id appears only when non-zero
        // and the trace id only when an Activity is current. Exception text follows on new lines.
        var line = $"{DateTimeOffset.Now:O} [{level}] [{category}]"
            + (eventId.Id == 0 ? string.Empty : $" [{eventId.Id}]")
            + (string.IsNullOrWhiteSpace(traceId) ? string.Empty : $" [trace:{traceId}]")
            + $" {message}";
        if (exception is not null)
            line += $"{Environment.NewLine}{exception}";
        _queue.Writer.TryWrite(line);
    }

    private async Task WriteQueuedLinesAsync()
    {
        try
        {
            Directory.CreateDirectory(_directory);
            await foreach (var line in _queue.Reader.ReadAllAsync())
            {
                try
                {
                    // The date is taken when the line is written, not when it was logged, so a
                    // line queued just before midnight can land in the next day's file.
                    var date = DateTimeOffset.Now.ToString("yyyyMMdd");
                    var basePath = Path.Combine(_directory, $"{_serviceName}-{date}.log");
                    File.AppendAllText(SelectPath(basePath), line + Environment.NewLine);
                    // Runs after every line, re-enumerating the directory each time.
                    CleanupOldFiles();
                }
                catch
                {
                    // A full disk or temporary file lock must not affect real-time player routing.
                }
            }
        }
        catch
        {
            // Ignore shutdown races when the provider disposes the queue.
        }
    }

    /// <summary>
    /// With 12 segments, the candidates are the base file, then .1.log through .11.log;
    /// ChangeExtension replaces ".log". The first candidate that is missing or under the size limit
    /// is used. Size is checked before appending, so a segment can exceed the limit by one line.
    /// When all are full, the least recently written segment is deleted and reused.
    /// </summary>
    private string SelectPath(string basePath)
    {
        var candidates = new List<string>(_maximumSegmentsPerDay) { basePath };
        for (var index = 1; index < _maximumSegmentsPerDay; index++)
            candidates.Add(Path.ChangeExtension(basePath, $".{index}.log"));

        foreach (var candidate in candidates)
        {
            if (!File.Exists(candidate) || new FileInfo(candidate).Length < _maximumBytes)
                return candidate;
        }

        var overwrite = candidates.MinBy(File.GetLastWriteTimeUtc) ?? basePath;
        File.Delete(overwrite);
        return overwrite;
    }

    private void CleanupOldFiles()
    {
        // Age is judged by last write time, and the pattern also matches numbered segments and
        // other days' files for this service.
        var oldest = DateTime.UtcNow.AddDays(-_retentionDays);
        foreach (var file in Directory.EnumerateFiles(_directory, _serviceName + "-*.log"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < oldest)
                    File.Delete(file);
            }
            catch
            {
                // Cleanup is opportunistic; the next write will retry after the file is unlocked.
            }
        }
    }

    private sealed class RollingFileLogger : ILogger
    {
        private readonly RollingFileLoggerProvider _provider;
        private readonly string _category;

        public RollingFileLogger(RollingFileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        /// <summary>
        /// Scopes are not supported, so scope data never appears in the output.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Trace and Debug entries are rejected here, before their message is formatted.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            _provider.Write(_category, logLevel, eventId, formatter(state, exception), exception);
        }
    }
}
