/*
 * Builds the installer's options dialog for a store collector. On the install button it checks the
 * choices and rewrites the collector address text that callers read back through the public
 * properties. The role and priority controls are hidden, so the role comes from the constructor
 * argument or from a settings ZIP's manifest. The role decides which of two control groups, drawn
 * at the same spot, is shown. For the standby role the form checks the chosen main collector
 * through its health endpoint on port 5000, and a discovery button probes many addresses in
 * parallel. Local address candidates come from the network interfaces, preferring those that share
 * a subnet with a default gateway, and they also seed the discovery sweep.
 */
using System.Diagnostics;

namespace QuasaZo.OneClickInstaller;

internal sealed class CollectorSetupOptionsForm : Form
{
  private readonly TextBox _collectorDirectory;
  private readonly TextBox _agentDirectory;
  private readonly ComboBox _collectorAddress;
  private readonly ComboBox _localAddress;
  private readonly ComboBox _collectorRole;
  private readonly NumericUpDown _collectorPriority;
  private readonly TextBox _packagePath;
  private readonly CheckBox _includeAgent;
  /// <summary>
  /// These values are read back after the dialog returns OK, and are trimmed so stray spaces from
  /// the text boxes never reach callers.
  /// </summary>
  public string CollectorDirectory => _collectorDirectory.Text.Trim();
  public string AgentDirectory => _agentDirectory.Text.Trim();
  /// <summary>
  /// Holds the address text as the install handler rewrote it: this server's address for
  /// non-standby roles, or "main, local" for standby.
  /// </summary>
  public string CollectorAddress => _collectorAddress.Text.Trim();
  public bool IncludePortableAgent => _includeAgent.Checked;
  public string PackagePath => _packagePath.Text.Trim();
  /// <summary>
  /// Index 1 maps to main, index 2 to standby, and index 0 or anything else to auto. This is the
  /// inverse of the mapping used by the constructor and ApplyPackageDefaults.
  /// </summary>
  public string CollectorRole => _collectorRole.SelectedIndex switch { 1 => "main", 2 => "standby", _ => "auto" };
  /// <summary>
  /// The control's Minimum and Maximum keep this value between 1 and 999.
  /// </summary>
  public int CollectorPriority => decimal.ToInt32(_collectorPriority.Value);

  public CollectorSetupOptionsForm(string collectorDirectory, string agentDirectory, bool includeAgent, string collectorAddress, string packagePath, string collectorRole, int collectorPriority)
  {
    Text = "QuasaZo 설치 옵션 v" + Program.DisplayVersion;
    Width = 650;
    Height = 500;
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;

    var roleLabel = new Label { Left = 24, Top = 18, Width = 250, Text = "Collector 역할 (자동)" };
    Controls.Add(roleLabel);
    _collectorRole = new ComboBox { Left = 24, Top = 42, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
    _collectorRole.Items.AddRange(["독립/자동 Collector", "기존 메인 Collector (호환)", "기존 보조 Collector (호환)"]);
    // Matching ignores case, so "Standby" selects index 2; an unknown or empty role string selects
    // index 0.
    _collectorRole.SelectedIndex = collectorRole.Equals("standby", StringComparison.OrdinalIgnoreCase) ? 2 : collectorRole.Equals("main", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    Controls.Add(_collectorRole);
    // With the selector and its label hidden, the user cannot change the role directly; it changes
    // only through the constructor argument or a package manifest.
    roleLabel.Visible = false;
    _collectorRole.Visible = false;
    var priorityLabel = new Label { Left = 286, Top = 18, Width = 180, Text = "우선순위 (자동)" };
    Controls.Add(priorityLabel);
    // The value is clamped because assigning a Value outside Minimum/Maximum throws; for example,
    // 0 becomes 1 and 5000 becomes 999.
    _collectorPriority = new NumericUpDown { Left = 286, Top = 42, Width = 120, Minimum = 1, Maximum = 999, Value = Math.Clamp(collectorPriority, 1, 999) };
    Controls.Add(_collectorPriority);
    priorityLabel.Visible = false;
    _collectorPriority.Visible = false;
    var packageLabel = new Label { Left = 24, Top = 80, Width = 570, Text = "기존 매장 HA 설정 ZIP (있는 경우만 선택)" };
    Controls.Add(packageLabel);
    _packagePath = new TextBox { Left = 24, Top = 104, Width = 500, Text = packagePath ?? string.Empty };
    var packageButton = new Button { Left = 532, Top = 102, Width = 82, Text = "찾아보기" };
    // Manifest defaults are applied only when a file is actually picked in the dialog; a path
    // typed into the box is not read.
    packageButton.Click += (_, _) => { if (BrowsePackage(_packagePath)) ApplyPackageDefaults(_packagePath.Text); };
    Controls.Add(_packagePath);
    Controls.Add(packageButton);
    Controls.Add(new Label { Left = 24, Top = 142, Width = 570, Text = "Collector 기본 설치 경로 (고정)" });
    _collectorDirectory = new TextBox { Left = 24, Top = 166, Width = 590, Text = collectorDirectory, ReadOnly = true };
    Controls.Add(_collectorDirectory);

    // This row shares its position with the package row above, and UpdateRoleControls shows
    // exactly one of the two groups depending on the role.
    var mainCollectorLabel = new Label { Left = 24, Top = 80, Width = 300, Text = "메인 Collector IP" };
    Controls.Add(mainCollectorLabel);
    _collectorAddress = new ComboBox { Left = 24, Top = 104, Width = 440, DropDownStyle = ComboBoxStyle.DropDown };
    _collectorAddress.Text = collectorAddress ?? string.Empty;
    Controls.Add(_collectorAddress);
    var discoverMain = new Button { Left = 474, Top = 102, Width = 140, Text = "메인 자동검색" };
    discoverMain.Click += async (_, _) => await DiscoverMainCollectorsAsync(discoverMain);
    Controls.Add(discoverMain);
    Controls.Add(new Label { Left = 24, Top = 204, Width = 300, Text = "이 서버에서 사용할 IP" });
    _localAddress = new ComboBox { Left = 24, Top = 228, Width = 590, DropDownStyle = ComboBoxStyle.DropDownList };
    foreach (var address in GetPreferredAddressCandidates()) _localAddress.Items.Add(address);
    // The first candidate in sorted order is preselected. With no IPv4 candidates nothing is
    // selected, and the install handler refuses to proceed.
    if (_localAddress.Items.Count > 0) _localAddress.SelectedIndex = 0;
    Controls.Add(_localAddress);
    _includeAgent = new CheckBox { Left = 24, Top = 270, Width = 420, Text = "손님자리 Agent 포터블 배포파일도 함께 설치", Checked = includeAgent };
    Controls.Add(_includeAgent);
    Controls.Add(new Label { Left = 24, Top = 302, Width = 570, Text = "Agent 배포 경로 (손님자리에서 보이는 노하드 경로)" });
    _agentDirectory = new TextBox { Left = 24, Top = 326, Width = 500, Text = agentDirectory };
    var agentBrowse = new Button { Left = 532, Top = 324, Width = 82, Text = "찾아보기" };
    agentBrowse.Click += (_, _) => Browse(_agentDirectory);
    Controls.Add(_agentDirectory);
    Controls.Add(agentBrowse);
    _includeAgent.CheckedChanged += (_, _) => { UpdateAgentControls(); };
    UpdateAgentControls();
    _collectorRole.SelectedIndexChanged += (_, _) => UpdateRoleControls();
    UpdateRoleControls();
    // The priority is set again because UpdateRoleControls, just above, overwrote it with its role
    // default of 10 or 100.
    _collectorPriority.Value = Math.Clamp(collectorPriority, 1, 999);

    var install = new Button { Left = 426, Top = 402, Width = 90, Text = "설치" };
    var cancel = new Button { Left = 524, Top = 402, Width = 90, Text = "취소", DialogResult = DialogResult.Cancel };
    Controls.Add(install);
    Controls.Add(cancel);
    AcceptButton = install;
    CancelButton = cancel;
    install.Click += async (_, _) =>
    {
      try
      {
        if (_localAddress.SelectedItem is null)
        {
          throw new InvalidOperationException("이 서버에서 실제 사용할 IPv4 주소를 선택하세요.");
        }

        string localAddress = _localAddress.SelectedItem.ToString()!;
        var includeAgentAnswer = MessageBox.Show(
          "Collector와 함께 손님자리 Agent 배포파일도 설치하시겠습니까?\n\n[예]      Collector와 Agent 배포파일을 함께 설치합니다.\n[아니요]  Collector만 설치하고 Agent는 별도 설치본으로 나중에 설치합니다.\n[취소]    설치 설정 화면으로 돌아갑니다.",
          "Agent 설치 방식 확인",
          MessageBoxButtons.YesNoCancel,
          MessageBoxIcon.Question,
          MessageBoxDefaultButton.Button1);
        // Cancel returns before any field changes and leaves the dialog open.
        if (includeAgentAnswer == DialogResult.Cancel) return;
        // The answer to the prompt overrides whatever the checkbox showed.
        _includeAgent.Checked = includeAgentAnswer == DialogResult.Yes;

        bool standbyRole = _collectorRole.SelectedIndex == 2;
        if (!standbyRole)
        {
          if (!string.IsNullOrWhiteSpace(_packagePath.Text) && !File.Exists(_packagePath.Text.Trim()))
          {
            throw new InvalidOperationException("선택한 매장 HA 설정 ZIP을 찾을 수 없습니다.");
          }
          // For non-standby installs, only this server's own address is recorded.
          _collectorAddress.Text = localAddress;
        }
        else
        {
          // If no address parses, SingleOrDefault gives null and the prompt message is thrown. If
          // two or more addresses parse, SingleOrDefault throws by itself, and the outer catch
          // shows that message.
          string mainAddress = Program.ParseCollectorAddresses(_collectorAddress.Text).SingleOrDefault()
            ?? throw new InvalidOperationException("메인 Collector IP를 하나 선택하세요.");
          string? preferredMainAddress = null;
          try
          {
            preferredMainAddress = await VerifyMainCollectorReadyAsync(mainAddress);
          }
          catch (InvalidOperationException ex)
          {
            // Any failed check offers to continue without the main collector; answering No returns
            // with the form still open.
            if (MessageBox.Show(
                  ex.Message + "\n\n보조 Collector는 단독으로 설치된 뒤 중앙에 직접 인증을 요청할 수 있습니다.\n메인 연결 없이 설치를 계속하시겠습니까?",
                  "메인 Collector 연결 불가",
                  MessageBoxButtons.YesNo,
                  MessageBoxIcon.Warning,
                  MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            {
              return;
            }
          }
          // This runs only when the health response named a recommended address that differs from
          // the one entered.
          if (!string.IsNullOrWhiteSpace(preferredMainAddress) &&
              !string.Equals(mainAddress, preferredMainAddress, StringComparison.OrdinalIgnoreCase))
          {
            if (MessageBox.Show(
                  $"입력한 {mainAddress}는 메인 서버의 기본 게이트웨이 대역 대표 IP가 아닙니다.\n\n" +
                  $"권장 메인 Collector IP: {preferredMainAddress}\n\n" +
                  "이 주소를 그대로 사용하시겠습니까?",
                  "메인 Collector IP 확인",
                  MessageBoxButtons.YesNo,
                  MessageBoxIcon.Warning,
                  MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
              // Declining, which is the default button, swaps in the recommended address and
              // returns, so the user sees it and must press install again.
              _collectorAddress.Text = preferredMainAddress;
              return;
            }
          }
          // 보조 Collector에는 메인 매장 HA ZIP을 배치하지 않는다.
          _packagePath.Text = string.Empty;
          _collectorAddress.Text = mainAddress + ", " + localAddress;
        }

        DialogResult = DialogResult.OK;
        Close();
      }
      catch (Exception ex)
      {
        // Every validation failure ends here as a warning box; DialogResult stays unset, so the
        // dialog remains open.
        MessageBox.Show(ex.Message, "설치 설정 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    };

    void UpdateAgentControls()
    {
      _agentDirectory.Enabled = _includeAgent.Checked;
      agentBrowse.Enabled = _includeAgent.Checked;
    }

    void UpdateRoleControls()
    {
      bool standby = _collectorRole.SelectedIndex == 2;
      bool main = _collectorRole.SelectedIndex == 1;
      // Any role change resets the priority to 10 for main and 100 otherwise, so a specific
      // priority must be assigned after the role.
      _collectorPriority.Value = main ? 10 : 100;
      packageLabel.Visible = !standby;
      _packagePath.Visible = !standby;
      packageButton.Visible = !standby;
      mainCollectorLabel.Visible = standby;
      _collectorAddress.Visible = standby;
      discoverMain.Visible = standby;
    }
  }

  /// <summary>
  /// Returns the main's recommended address, or null if it reports none. It returns only after the
  /// health JSON names the expected service, the main role and an approved enrollment. Network
  /// failures are rethrown as InvalidOperationException, so the install handler can catch one type.
  /// </summary>
  private static async Task<string?> VerifyMainCollectorReadyAsync(string mainAddress)
  {
    try
    {
      using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
      using var response = await client.GetAsync($"http://{mainAddress}:5000/health");
      if (!response.IsSuccessStatusCode)
      {
        throw new InvalidOperationException($"메인 Collector 상태 확인에 실패했습니다. HTTP {(int)response.StatusCode}");
      }

      // A body that is not valid JSON throws a JSON exception that is not converted here. It
      // therefore skips the caller's continue prompt and reaches the outer handler instead.
      using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
      var root = document.RootElement;
      if (!root.TryGetProperty("service", out var service) ||
          !string.Equals(service.GetString(), "QuasaZo.Store.Collector", StringComparison.Ordinal))
      {
        throw new InvalidOperationException("선택한 IP에서 QuasaZo Collector를 확인할 수 없습니다.");
      }

      var collectorRole = root.TryGetProperty("collectorRole", out var role) ? role.GetString() : null;
      if (!string.Equals(collectorRole, "main", StringComparison.OrdinalIgnoreCase))
      {
        throw new InvalidOperationException("선택한 서버가 메인 Collector로 설정되어 있지 않습니다.");
      }

      var enrollmentStatus = root.TryGetProperty("enrollmentStatus", out var enrollment) ? enrollment.GetString() : null;
      if (!string.Equals(enrollmentStatus, "approved", StringComparison.OrdinalIgnoreCase))
      {
        throw new InvalidOperationException("메인 Collector가 아직 중앙 승인을 받지 않았습니다. 중앙 콘솔에서 메인 서버 인증을 먼저 승인하세요.");
      }

      return root.TryGetProperty("preferredCollectorAddress", out var preferredAddress) ? preferredAddress.GetString() : null;
    }
    catch (HttpRequestException ex)
    {
      // A request exception means nothing answered at that address and port.
      throw new InvalidOperationException($"메인 Collector({mainAddress})가 설치되지 않았거나 실행 중이 아닙니다. 메인 Collector를 먼저 설치하고 중앙 인증을 완료하세요.", ex);
    }
    catch (TaskCanceledException ex)
    {
      // HttpClient reports its 5-second timeout as a TaskCanceledException.
      throw new InvalidOperationException($"메인 Collector({mainAddress})의 응답이 없습니다. 메인 설치 및 서비스 실행 상태를 확인하세요.", ex);
    }
  }

  /// <summary>
  /// Probes every discovery address and lists only those answering as a main collector. The button
  /// is disabled and relabeled during the search and restored in the finally block, even if the
  /// search throws.
  /// </summary>
  private async Task DiscoverMainCollectorsAsync(Button button)
  {
    button.Enabled = false;
    button.Text = "검색 중...";
    try
    {
      var candidates = GetDiscoveryAddresses();
      // A single client is shared by all probes. The 300 ms connect and 500 ms request limits keep
      // a sweep over hundreds of silent addresses short.
      using var client = new HttpClient(new SocketsHttpHandler
      {
        ConnectTimeout = TimeSpan.FromMilliseconds(300),
        MaxConnectionsPerServer = 1
      })
      {
        Timeout = TimeSpan.FromMilliseconds(500)
      };
      // At most 64 probes run at once, so 254 silent candidates take roughly four rounds of 500
      // ms.
      using var gate = new SemaphoreSlim(64);
      var tasks = candidates.Select(async address =>
      {
        await gate.WaitAsync();
        // Timeouts, refused connections and unparsable bodies all fall into the catch and count as
        // no match. The finally block releases the slot in every case, so waiting probes keep
        // moving.
        try
        {
          using var document = System.Text.Json.JsonDocument.Parse(await client.GetStringAsync($"http://{address}:5000/health"));
          var service = document.RootElement.TryGetProperty("service", out var s) ? s.GetString() : null;
          var role = document.RootElement.TryGetProperty("collectorRole", out var r) ? r.GetString() : null;
          return string.Equals(service, "QuasaZo.Store.Collector", StringComparison.Ordinal) &&
                 string.Equals(role, "main", StringComparison.OrdinalIgnoreCase)
            ? address
            : null;
        }
        catch { return null; }
        finally { gate.Release(); }
      });
      // WhenAll keeps the order of the candidates, so matches appear in discovery order and the
      // first one is selected.
      var found = (await Task.WhenAll(tasks)).Where(x => x is not null).Select(x => x!).ToArray();
      _collectorAddress.Items.Clear();
      _collectorAddress.Items.AddRange(found);
      if (found.Length > 0) _collectorAddress.SelectedIndex = 0;
      else MessageBox.Show("같은 네트워크에서 실행 중인 메인 Collector를 찾지 못했습니다. 메인이 설치·실행 및 승인되었는지 확인하거나 IP를 직접 입력하세요.", "자동검색");
    }
    finally
    {
      button.Enabled = true;
      button.Text = "메인 자동검색";
    }
  }

  /// <summary>
  /// Runs arp -a and lists every IPv4-looking address in its output, which includes the interface
  /// addresses as well as the neighbour entries.
  /// </summary>
  private static IReadOnlyList<string> GetArpAddresses()
  {
    var start = new ProcessStartInfo("arp", "-a")
    {
      RedirectStandardOutput = true,
      UseShellExecute = false,
      CreateNoWindow = true
    };
    using var process = Process.Start(start);
    // All output is read before waiting, so a full output pipe cannot block the child process. If
    // Process.Start returns null, the list is empty.
    string output = process?.StandardOutput.ReadToEnd() ?? string.Empty;
    process?.WaitForExit(2000);

    // The pattern accepts up to three digits per octet, and TryParse then drops matches such as
    // 300.1.1.1.
    return System.Text.RegularExpressions.Regex.Matches(output, @"\b(?:\d{1,3}\.){3}\d{1,3}\b")
      .Select(match => match.Value)
      .Where(value => System.Net.IPAddress.TryParse(value, out _))
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToArray();
  }

  private static IReadOnlyList<string> GetDiscoveryAddresses()
  {
    var addresses = new HashSet<string>(GetArpAddresses(), StringComparer.OrdinalIgnoreCase);
    foreach (var preferred in GetPreferredAddressCandidates())
    {
      if (!System.Net.IPAddress.TryParse(preferred, out var address)) continue;
      var bytes = address.GetAddressBytes();
      for (var host = 1; host <= 254; host++)
      {
        if (host == bytes[3]) continue;
        addresses.Add($"{bytes[0]}.{bytes[1]}.{bytes[2]}.{host}");
      }
    }
    return addresses.ToArray();
  }

  /// <summary>
  /// Collects IPv4 addresses from interfaces that are up and not loopback, skipping loopback and
  /// 169.254 link-local addresses. If any of them shares a subnet with its own interface's IPv4
  /// gateway, only those are returned; otherwise all are returned.
  /// </summary>
  private static IReadOnlyList<string> GetPreferredAddressCandidates()
  {
    var all = new List<string>();
    var gatewayAddresses = new List<string>();
    foreach (var network in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
      .Where(network => network.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        network.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
    {
      var props = network.GetIPProperties();
      var gateways = props.GatewayAddresses
        .Select(item => item.Address)
        .Where(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                          !address.Equals(System.Net.IPAddress.Any))
        .ToArray();
      foreach (var unicast in props.UnicastAddresses.Where(item =>
        item.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
        !System.Net.IPAddress.IsLoopback(item.Address) &&
        !item.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal)))
      {
        var address = unicast.Address.ToString();
        all.Add(address);
        var inDefaultGatewayNetwork = gateways.Any(gateway => IsInSubnet(unicast.Address, gateway, unicast.IPv4Mask));
        if (inDefaultGatewayNetwork) gatewayAddresses.Add(address);
      }
    }
    return (gatewayAddresses.Count > 0 ? gatewayAddresses : all)
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .OrderBy(address => address, StringComparer.OrdinalIgnoreCase)
      .ToArray();
  }

  private static bool IsInSubnet(System.Net.IPAddress address, System.Net.IPAddress other, System.Net.IPAddress? mask)
  {
    if (mask is null) return false;
    var addressBytes = address.GetAddressBytes();
    var otherBytes = other.GetAddressBytes();
    var maskBytes = mask.GetAddressBytes();
    return addressBytes.Length == 4 &&
           otherBytes.Length == 4 &&
           maskBytes.Length == 4 &&
           Enumerable.Range(0, 4).All(index =>
             (addressBytes[index] & maskBytes[index]) == (otherBytes[index] & maskBytes[index]));
  }

  /// <summary>
  /// Opens the folder picker at the current text and changes the text only when the user presses
  /// OK.
  /// </summary>
  private static void Browse(TextBox target)
  {
    using var dialog = new FolderBrowserDialog { Description = "설치할 폴더를 선택하세요.", SelectedPath = target.Text, ShowNewFolderButton = true };
    if (dialog.ShowDialog() == DialogResult.OK) target.Text = dialog.SelectedPath;
  }

  /// <summary>
  /// Returns true only when a file was chosen, which tells the caller to read its manifest.
  /// </summary>
  private bool BrowsePackage(TextBox target)
  {
    using var dialog = new OpenFileDialog
    {
      Title = "QuasaZo 매장 HA 설정 ZIP 선택",
      Filter = "QuasaZo 매장 설정 ZIP (*.zip)|*.zip",
      CheckFileExists = true,
      Multiselect = false
    };
    if (dialog.ShowDialog() != DialogResult.OK) return false;
    target.Text = dialog.FileName;
    return true;
  }

  /// <summary>
  /// Reads manifest.json from the chosen ZIP and presets the role, priority and addresses. Order
  /// matters here: each role change resets the priority through UpdateRoleControls, so the priority
  /// is always assigned after the role. Any error shows a warning and keeps whatever was applied
  /// before it.
  /// </summary>
  private void ApplyPackageDefaults(string packagePath)
  {
    try
    {
      using var archive = System.IO.Compression.ZipFile.OpenRead(packagePath);
      var manifestEntry = archive.GetEntry("manifest.json")
        ?? throw new InvalidOperationException("설정 ZIP에 manifest.json이 없습니다.");
      using var stream = manifestEntry.Open();
      using var document = System.Text.Json.JsonDocument.Parse(stream);
      var root = document.RootElement;
      if (root.TryGetProperty("CollectorRole", out var role))
      {
        var value = role.GetString();
        _collectorRole.SelectedIndex = string.Equals(value, "standby", StringComparison.OrdinalIgnoreCase) ? 2 :
          string.Equals(value, "main", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
      }
      if (root.TryGetProperty("CollectorPriority", out var priority) &&
          priority.TryGetInt32(out var priorityValue))
      {
        _collectorPriority.Value = Math.Clamp(priorityValue, 1, 999);
      }
      if (root.TryGetProperty("CollectorUrlsForSeats", out var addresses) &&
          addresses.ValueKind == System.Text.Json.JsonValueKind.Array)
      {
        var hosts = addresses.EnumerateArray()
          .Select(item => item.GetString())
          .Where(value => !string.IsNullOrWhiteSpace(value))
          .Select(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.Host : value!)
          .Distinct(StringComparer.OrdinalIgnoreCase);
        _collectorAddress.Text = string.Join(", ", hosts);

        var hostArray = hosts.ToArray();
        var localAddresses = Program.GetCollectorAddressCandidates();
        // The first host that matches one of this server's addresses decides its role. Index 0
        // makes it main with priority 10. Later positions make it standby with priority 100 +
        // index − 1, so index 2 gives 101. With no match, the manifest's own values stay.
        var standbyIndex = Array.FindIndex(hostArray, address => localAddresses.Contains(address, StringComparer.OrdinalIgnoreCase));
        if (standbyIndex >= 0)
        {
          _collectorRole.SelectedIndex = standbyIndex == 0 ? 1 : 2;
          _collectorPriority.Value = standbyIndex == 0 ? 10 : Math.Min(999, 100 + standbyIndex - 1);
        }
      }
    }
    catch (Exception ex)
    {
      MessageBox.Show("설정 ZIP을 읽지 못했습니다.\n\n" + ex.Message, "설정 ZIP 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }
}
