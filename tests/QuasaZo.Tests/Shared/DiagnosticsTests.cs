/*
 * Tests LocalDataLayout.MigrateDirectory and RollingFileLoggerProvider inside a unique temp root.
 * The root is removed recursively in Dispose. Migration copies files the target lacks, including
 * subfolders, and leaves identical files alone. A differing legacy file is kept beside the current
 * one under a suffix taken from its UTC write time. The logger drops Debug entries, writes
 * Information entries to a dated file, and starts a numbered segment when the base file is full.
 */
using Microsoft.Extensions.Logging;
using QuasaZo.Shared.Diagnostics;

namespace QuasaZo.Tests.Shared;

public sealed class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own "quasazo-" directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("quasazo-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void MigrationCopiesSkipsIdenticalAndKeepsDifferingLegacyFilesAside()
    {
        var legacy = Path.Combine(_root, "ProgramData", "SeatAgent");
        var state = Path.Combine(_root, "state");
        Directory.CreateDirectory(Path.Combine(legacy, "queue"));
        File.WriteAllText(Path.Combine(legacy, "queue", "events.json"), "[1]");
        File.WriteAllText(Path.Combine(legacy, "same.json"), "same");
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "legacy settings");
        // The write time is pinned, so the aside suffix is predictable: 2024-01-01 12:00:00 UTC
        // becomes "legacy-20240101120000".
        var legacyTime = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(legacy, "settings.json"), legacyTime);
        File.SetLastWriteTimeUtc(Path.Combine(legacy, "same.json"), legacyTime);
        Directory.CreateDirectory(state);
        File.WriteAllText(Path.Combine(state, "same.json"), "same");
        File.WriteAllText(Path.Combine(state, "settings.json"), "current");

        LocalDataLayout.MigrateDirectory(legacy, state);
        // The second run must add nothing: no second aside copy and no rewrite of the copied
        // files.
        LocalDataLayout.MigrateDirectory(legacy, state);

        Assert.Equal("[1]", File.ReadAllText(Path.Combine(state, "queue", "events.json")));
        Assert.Equal("current", File.ReadAllText(Path.Combine(state, "settings.json")));
        Assert.Equal("legacy settings", File.ReadAllText(Path.Combine(state, "settings.json.legacy-20240101120000")));
        // GetFiles lists only top-level files. The queue folder is therefore absent, and these
        // three names show that same.json was not set aside.
        Assert.Equal(
            ["same.json", "settings.json", "settings.json.legacy-20240101120000"],
            Directory.GetFiles(state).Select(Path.GetFileName).Order());

        // A missing source is a no-op and does not create the target directory.
        LocalDataLayout.MigrateDirectory(Path.Combine(_root, "missing"), Path.Combine(_root, "never"));
        Assert.False(Directory.Exists(Path.Combine(_root, "never")));
    }

    [Fact]
    public void LoggerWritesInformationButNotDebugIntoTheResolvedLogsFolder()
    {
        // The folder resolved for the "collector" name under the root is its "logs" subfolder, as
        // the later assertion shows.
        var logs = QuasaZoLogPaths.Resolve("collector", _root);
        // The using block disposes the provider before the file is read.
        using (var provider = new RollingFileLoggerProvider(logs, "collector"))
        {
            var logger = provider.CreateLogger("Sync");
            logger.LogDebug("hidden detail");
            logger.LogInformation("sync completed");
        }

        var file = Assert.Single(Directory.GetFiles(Path.Combine(_root, "logs")));
        Assert.Equal($"collector-{DateTimeOffset.Now:yyyyMMdd}.log", Path.GetFileName(file));
        var line = Assert.Single(File.ReadAllLines(file));
        Assert.EndsWith("[Information] [Sync] sync completed", line);
    }

    [Fact]
    public void FullFileStartsTheNextSegment()
    {
        var basePath = Path.Combine(_root, $"agent-{DateTimeOffset.Now:yyyyMMdd}.log");
        // The base file is pre-filled to 1 MiB and maximumBytes is 1, so it already counts as
        // full. The warning must go to the ".1.log" segment, and the base file's length must stay
        // unchanged.
        File.WriteAllBytes(basePath, new byte[1024 * 1024]);
        using (var provider = new RollingFileLoggerProvider(_root, "agent", maximumBytes: 1))
            provider.CreateLogger("Route").LogWarning("next segment");

        Assert.Equal(1024 * 1024, new FileInfo(basePath).Length);
        // ChangeExtension turns "agent-yyyyMMdd.log" into "agent-yyyyMMdd.1.log".
        Assert.Contains("[Warning] [Route] next segment", File.ReadAllText(Path.ChangeExtension(basePath, ".1.log")));
    }
}
