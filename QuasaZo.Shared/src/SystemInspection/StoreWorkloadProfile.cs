/*
 * Workload settings record; seat count is optional, and retention defaults to 14 days.
 */
namespace QuasaZo.Shared.SystemInspection;

public sealed record StoreWorkloadProfile(
    int? ExpectedSeatCount = null,
    int RetentionDays = 14,
    bool EnableScreenPreview = true);
