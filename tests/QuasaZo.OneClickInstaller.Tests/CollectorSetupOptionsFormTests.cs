using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using QuasaZo.OneClickInstaller;

namespace QuasaZo.OneClickInstaller.Tests;

public sealed class CollectorSetupOptionsFormTests
{
  /// <summary>
  /// Private fields are read by name. Renaming one in the form fails these tests at run time, not
  /// at compile time.
  /// </summary>
  private static T Field<T>(CollectorSetupOptionsForm form, string name)
    => (T)typeof(CollectorSetupOptionsForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

  private static object? Invoke(object? target, string name, params object[] arguments)
  {
    try
    {
      return typeof(CollectorSetupOptionsForm).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(target, arguments);
    }
    catch (TargetInvocationException ex)
    {
      // Rethrowing the inner exception lets the asserts see the method's own exception type rather
      // than the reflection wrapper.
      throw ex.InnerException!;
    }
  }

  [Fact]
  public void MainOpensTheDialogWithAutoRoleAndThisMachinesAddress()
  {
    using var form = Program.CreateSetupForm();

    Assert.Equal(("auto", 100, true), (form.CollectorRole, form.CollectorPriority, form.IncludePortableAgent));
    Assert.Equal(@"C:\QuasaZo\Collector", form.CollectorDirectory);
    Assert.True(Field<TextBox>(form, "_collectorDirectory").ReadOnly);
    var local = Field<ComboBox>(form, "_localAddress");
    // A selection is expected only when the machine has a candidate address. With none, the combo
    // box stays unselected.
    Assert.Equal(Program.GetCollectorAddressCandidates().Count > 0, local.SelectedItem is not null);
    Assert.StartsWith("QuasaZo 설치 옵션 v1.0.0", form.Text);
  }

  [Fact]
  public void PackageManifestChoosesRoleAndPriorityByThisMachinesPlaceInTheSeatUrls()
  {
    // First() throws when the machine has no candidate address, so this test needs at least one.
    var local = Program.GetCollectorAddressCandidates().First();

    using var standby = Program.CreateSetupForm();
    // This machine is listed after another seat URL, so the manifest's main and 50 become standby
    // and 100. The upper-case URL is the same address as the first, so it collapses into it.
    Invoke(standby, "ApplyPackageDefaults", Package("main", 50, "http://10.9.9.9:5000", $"http://{local}:5000/", "HTTP://10.9.9.9:5000"));
    Assert.Equal(("standby", 100, $"10.9.9.9, {local}"), (standby.CollectorRole, standby.CollectorPriority, standby.CollectorAddress));

    using var main = Program.CreateSetupForm();
    // This machine is the first seat URL, so the result is main with priority 10, whatever the
    // manifest says.
    Invoke(main, "ApplyPackageDefaults", Package("standby", 50, $"http://{local}:5000", "http://10.9.9.9:5000"));
    Assert.Equal(("main", 10), (main.CollectorRole, main.CollectorPriority));

    // Without this machine among the seat URLs, the manifest's own role and priority stand.
    using var imported = Program.CreateSetupForm();
    Invoke(imported, "ApplyPackageDefaults", Package("standby", 1500, "http://10.9.9.9:5000"));
    // The 1500 in the manifest comes back as 999, so the priority is capped at 999.
    Assert.Equal(("standby", 999), (imported.CollectorRole, imported.CollectorPriority));

    // A standby needs the main's address typed in, with or without the portable agent.
    using var withoutAgent = Program.CreateSetupForm();
    Field<CheckBox>(withoutAgent, "_includeAgent").Checked = false;
    Invoke(withoutAgent, "ApplyPackageDefaults", Package("standby", 100, "http://10.9.9.9:5000"));
    Assert.True(Field<ComboBox>(withoutAgent, "_collectorAddress").Enabled);
  }

  [Fact]
  public void CallersRoleAndPriorityAreKept()
  {
    // The role and priority passed here are the last two arguments.
    using var form = new CollectorSetupOptionsForm(@"C:\QuasaZo\Collector", @"C:\QuasaZo\Agent", true, string.Empty, string.Empty, "standby", 50);
    Assert.Equal(("standby", 50), (form.CollectorRole, form.CollectorPriority));
  }

  private static string Package(string role, int priority, params string[] seatUrls)
  {
    var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
    using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
    using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
      writer.Write($"{{\"CollectorRole\":\"{role}\",\"CollectorPriority\":{priority},\"CollectorUrlsForSeats\":[\"{string.Join("\",\"", seatUrls)}\"]}}");
    return path;
  }

  [Fact]
  public void CollectorAddressListKeepsUniqueAddressesInOrder()
  {
    // Only IPv4 addresses, bare or in http or https URLs, are kept. They may be split by comma,
    // semicolon or whitespace. The first occurrence sets the order, and ftp and non-addresses are
    // dropped.
    Assert.Equal(
      new[] { "10.0.0.5", "10.0.0.6", "10.0.0.7" },
      Program.ParseCollectorAddresses("http://10.0.0.5:5000/, 10.0.0.6;10.0.0.5\tnot-an-address https://10.0.0.7 ftp://10.0.0.8 10.0.0.6"));
    Assert.Empty(Program.ParseCollectorAddresses(" , "));
  }

  [Fact]
  public async Task MainCollectorHealthCheckAcceptsOnlyAnApprovedMain()
  {
    var verify = (string address) => (Task<string?>)Invoke(null, "VerifyMainCollectorReadyAsync", address)!;

    var notRunning = await Assert.ThrowsAsync<InvalidOperationException>(() => verify("127.0.0.1"));
    Assert.Equal("메인 Collector(127.0.0.1)가 설치되지 않았거나 실행 중이 아닙니다. 메인 Collector를 먼저 설치하고 중앙 인증을 완료하세요.", notRunning.Message);

    // The value returned is the preferredCollectorAddress from /health, not the address that was
    // checked.
    Assert.Equal("192.0.2.10", await Answering("main", "approved", () => verify("127.0.0.1")));
    var standby = await Assert.ThrowsAsync<InvalidOperationException>(() => Answering("standby", "approved", () => verify("127.0.0.1")));
    Assert.Equal("선택한 서버가 메인 Collector로 설정되어 있지 않습니다.", standby.Message);
    var pending = await Assert.ThrowsAsync<InvalidOperationException>(() => Answering("main", "pending", () => verify("127.0.0.1")));
    Assert.StartsWith("메인 Collector가 아직 중앙 승인을 받지 않았습니다.", pending.Message);
  }

  /// <summary>
  /// Runs the check while a Collector on 127.0.0.1:5000 answers one /health request.
  /// </summary>
  private static async Task<string?> Answering(string role, string enrollment, Func<Task<string?>> check)
  {
    using var listener = new HttpListener();
    // The port is fixed at 5000 because the checked method probes that port. Parallel runs of
    // these tests would collide.
    listener.Prefixes.Add("http://127.0.0.1:5000/");
    listener.Start();
    var answer = Task.Run(async () =>
    {
      var context = await listener.GetContextAsync();
      var body = Encoding.UTF8.GetBytes($"{{\"service\":\"QuasaZo.Store.Collector\",\"status\":\"ok\",\"collectorRole\":\"{role}\",\"enrollmentStatus\":\"{enrollment}\",\"preferredCollectorAddress\":\"192.0.2.10\"}}");
      context.Response.ContentType = "application/json";
      await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
      context.Response.Close();
    });
    try
    {
      return await check();
    }
    finally
    {
      // Waiting here keeps the listener from being disposed before its single reply has been
      // written.
      await answer;
    }
  }
}
