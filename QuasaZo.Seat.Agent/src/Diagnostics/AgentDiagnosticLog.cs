using Microsoft.Extensions.Logging;
using QuasaZo.Shared.Diagnostics;

namespace QuasaZo.Seat.Agent.Diagnostics;

/// <summary>
/// The agent's diagnostic log: rolling files in the logs folder beside the program. Logging never
/// throws.
/// </summary>
internal static class AgentDiagnosticLog
{
    private const string ServiceName = "seat-agent";
    private static readonly RollingFileLoggerProvider Provider =
        new(QuasaZoLogPaths.Resolve(ServiceName, AppContext.BaseDirectory), ServiceName);
    private static readonly ILogger Logger = Provider.CreateLogger("QuasaZo.Seat.Agent");

    public static void Write(string message)
    {
        try
        {
            Logger.LogInformation("{Message}", message);
        }
        catch
        {
            // A diagnostic line must never stop enrollment or route discovery.
        }
    }

    /// <summary>
    /// Writes out the queued lines; called once when the agent stops.
    /// </summary>
    public static void Flush() => Provider.Dispose();
}
