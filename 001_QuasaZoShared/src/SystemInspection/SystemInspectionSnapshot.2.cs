namespace QuasaZo.Shared.SystemInspection;

/// <summary>
/// Record equality compares Disks and NetworkPorts by list reference, not by their contents.
/// </summary>
public sealed record SystemInspectionSnapshot(
    string MachineName,
    string OperatingSystem,
    bool Is64BitOperatingSystem,
    int LogicalProcessorCount,
    long TotalPhysicalMemoryBytes,
    IReadOnlyList<SystemDiskSnapshot> Disks,
    IReadOnlyList<NetworkPortSnapshot> NetworkPorts,
    ExistingQuasaZoDataSnapshot ExistingData);
