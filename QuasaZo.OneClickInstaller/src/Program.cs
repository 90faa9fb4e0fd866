using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuasaZo.OneClickInstaller;

internal static class Program
{
  private const string CollectorDirectory = @"C:\QuasaZo\Collector";
  private const string AgentDirectory = @"C:\QuasaZo\Agent";

  /// <summary>
  /// The installer's version as its project sets it, e.g. "1.0.0".
  /// </summary>
  internal static string DisplayVersion => typeof(Program).Assembly.GetName().Version!.ToString(3);

  [STAThread]
  private static void Main()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    using var form = CreateSetupForm();
    if (form.ShowDialog() != DialogResult.OK) return;
    // The install itself is not part of this program; the chosen options go to standard output.
    Console.WriteLine("CollectorDirectory=" + form.CollectorDirectory);
    Console.WriteLine("AgentDirectory=" + form.AgentDirectory);
    Console.WriteLine("CollectorAddress=" + form.CollectorAddress);
    Console.WriteLine("IncludePortableAgent=" + form.IncludePortableAgent);
    Console.WriteLine("PackagePath=" + form.PackagePath);
    Console.WriteLine("CollectorRole=" + form.CollectorRole);
    Console.WriteLine("CollectorPriority=" + form.CollectorPriority);
  }

  /// <summary>
  /// The fixed Collector folder, the agent included, no address or package, role "auto" and
  /// priority 100 until a package says otherwise.
  /// </summary>
  internal static CollectorSetupOptionsForm CreateSetupForm()
    => new(CollectorDirectory, AgentDirectory, true, string.Empty, string.Empty, "auto", 100);

  /// <summary>
  /// Addresses in a list such as "main, local": separated by commas, semicolons or white space, an
  /// http(s) URL giving its host. Only IP addresses are kept, first occurrence first.
  /// </summary>
  internal static IReadOnlyList<string> ParseCollectorAddresses(string text)
    => text
      .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
      .Select(item => Uri.TryCreate(item, UriKind.Absolute, out var uri) &&
                      (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri.Host : item)
      .Where(item => IPAddress.TryParse(item, out _))
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToArray();

  /// <summary>
  /// This machine's IPv4 addresses on interfaces that are up, without loopback and 169.254.x.
  /// </summary>
  internal static IReadOnlyList<string> GetCollectorAddressCandidates()
    => NetworkInterface.GetAllNetworkInterfaces()
      .Where(network => network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
      .SelectMany(network => network.GetIPProperties().UnicastAddresses)
      .Select(item => item.Address)
      .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address) &&
                        !address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
      .Select(address => address.ToString())
      .Distinct()
      .ToArray();
}
