/*
 * Holds the four status strings used for jobs in the collector-assistance queue.
 */
namespace QuasaZo.Shared.StoreSync;

/// <summary>Collector-assistance queue status identifiers.</summary>
public static class CollectorAssistanceJobStatuses
{
    public const string Pending = "pending";
    public const string Running = "running";
    public const string Completed = "completed";
    public const string Failed = "failed";
}
