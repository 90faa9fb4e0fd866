using System;
using System.Collections.Generic;

namespace QuasaZo.Shared.SystemInspection;

/// <summary>
/// 설치 전에 측정된 Windows 버전, 하드웨어, 저장공간, 포트와 QuasaZo 설치 상태의 불변 스냅샷.
/// Record equality compares Disks and NetworkPorts by list reference, not by their contents.
/// </summary>
public sealed record SystemInspectionSnapshot(
    DateTimeOffset MeasuredAt,
    string WindowsProductName,
    Version WindowsVersion,
    bool Is64BitOperatingSystem,
    bool ProcessIs64Bit,
    string MachineName,
    string OperatingSystem,
    int LogicalProcessorCount,
    long TotalPhysicalMemoryBytes,
    IReadOnlyList<SystemDiskSnapshot> Disks,
    IReadOnlyList<NetworkPortSnapshot> NetworkPorts,
    ExistingQuasaZoDataSnapshot ExistingData);

/// <summary>
/// The evaluator uses only the first disk with IsInstallTarget set and compares FreeBytes against
/// GiB thresholds.
/// </summary>
public sealed record SystemDiskSnapshot(
    string RootPath,
    long TotalBytes,
    long FreeBytes,
    bool IsInstallTarget);

/// <summary>
/// OwningProcessIds defaults to null. The install evaluator reads only Port and IsListening.
/// </summary>
public sealed record NetworkPortSnapshot(
    int Port,
    bool IsListening,
    string Purpose,
    IReadOnlyList<int>? OwningProcessIds = null);
