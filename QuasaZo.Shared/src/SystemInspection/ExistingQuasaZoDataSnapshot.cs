/*
 * Record of the collector's install state and byte sizes of existing data.
 */
namespace QuasaZo.Shared.SystemInspection;

public sealed record ExistingQuasaZoDataSnapshot(
    bool CollectorInstalled,
    long DatabaseBytes,
    long LogBytes,
    long BackupBytes,
    long UpdateCacheBytes);
