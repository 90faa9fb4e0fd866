/*
 * Tests InstallationProfileEvaluator. It turns a machine snapshot and a store workload into a
 * recommendation: whether install is allowed, an overall support level, a profile name,
 * per-feature results and required actions. Blocking checks run in a fixed order, and only the
 * first failure is reported. The remaining inputs then choose between the constrained, standard
 * and capable profiles. Seat count can lower a profile that is not capable.
 */
using QuasaZo.Shared.SystemInspection;

namespace QuasaZo.Tests.Shared;

public sealed class InstallationProfileEvaluatorTests
{
    private const long GiB = 1024L * 1024L * 1024L;
    /// <summary>
    /// No existing database is flagged, and every size is zero.
    /// </summary>
    private static readonly ExistingQuasaZoDataSnapshot NoData = new(false, 0, 0, 0, 0);

    /// <summary>
    /// The defaults describe a machine that evaluates as standard and supported. Each test
    /// overrides only the inputs it probes: bitness, processors, memory, free space, install target
    /// and whether port 5000 is listening. The port snapshot always names "Collector" as its owner.
    /// </summary>
    private static SystemInspectionSnapshot Machine(
        int processors = 4,
        long memoryBytes = 8 * GiB,
        long freeBytes = 20 * GiB,
        bool is64Bit = true,
        bool hasInstallTarget = true,
        bool port5000Listening = false,
        ExistingQuasaZoDataSnapshot? existing = null)
        => new(
            DateTimeOffset.UtcNow,
            "Windows 11 Pro",
            new Version(10, 0, 22631),
            is64Bit,
            true,
            "STORE-PC",
            "Microsoft Windows NT 10.0.22631.0",
            processors,
            memoryBytes,
            [new SystemDiskSnapshot(@"C:\", 500 * GiB, freeBytes, hasInstallTarget)],
            [new NetworkPortSnapshot(5000, port5000Listening, "Collector")],
            existing ?? NoData);

    private static readonly InstallationProfileEvaluator Evaluator = new();

    [Fact]
    public void StandardMachineIsSupportedWithStandardProfile()
    {
        // 60 seats on the default machine stay standard with no required actions. The raw-event
        // feature reason starts with a 14-day default.
        var recommendation = Evaluator.Evaluate(Machine(), new StoreWorkloadProfile(ExpectedSeatCount: 60));

        Assert.True(recommendation.CanInstall);
        Assert.Equal(InstallationSupportLevel.Supported, recommendation.OverallLevel);
        Assert.Equal("표준", recommendation.Profile);
        Assert.Contains(recommendation.Features, f => f.Feature == "로컬 원본 이벤트 보존" && f.Reason.StartsWith("기본 14일"));
        Assert.Empty(recommendation.RequiredActions);
    }

    /// <summary>
    /// Each row removes one earlier failure, so the first failing check moves down the list. In the
    /// fourth row, memory of 0 counts as unmeasured rather than too small. The missing install
    /// target is therefore reported first, as unknown drive capacity.
    /// </summary>
    public static TheoryData<SystemInspectionSnapshot, string> BlockedMachines => new()
    {
        // Each machine also fails every later check, so only the first failing check may be reported.
        { Machine(is64Bit: false, processors: 1, memoryBytes: 2 * GiB, hasInstallTarget: false, port5000Listening: true), "64비트 Windows가 필요합니다." },
        { Machine(processors: 1, memoryBytes: 2 * GiB, hasInstallTarget: false, port5000Listening: true), "논리 프로세서가 2개 미만입니다." },
        { Machine(memoryBytes: 2 * GiB, hasInstallTarget: false, port5000Listening: true), "물리 메모리가 4GB 미만입니다." },
        { Machine(memoryBytes: 0, hasInstallTarget: false, port5000Listening: true), "설치 대상 드라이브의 용량을 확인할 수 없습니다." },
        { Machine(freeBytes: 4 * GiB, port5000Listening: true), "설치 대상 드라이브의 확보 가능 공간이 5GB 미만입니다." },
        { Machine(port5000Listening: true), "TCP 5000 포트를 다른 프로그램이 사용 중일 가능성이 있습니다. 점유 프로세스를 확인한 뒤 설치해야 합니다." },
    };

    [Theory]
    [MemberData(nameof(BlockedMachines))]
    public void BlockChecksReportOnlyTheFirstFailure(SystemInspectionSnapshot snapshot, string reason)
    {
        // A default workload is used so that only the machine decides the block.
        var recommendation = Evaluator.Evaluate(snapshot, new StoreWorkloadProfile());

        Assert.False(recommendation.CanInstall);
        Assert.Equal("설치 차단", recommendation.Profile);
        Assert.Equal([reason], recommendation.RequiredActions);
        // A blocked result carries exactly one feature, whose reason repeats the single required
        // action.
        Assert.Equal(reason, Assert.Single(recommendation.Features).Reason);
    }

    [Fact]
    public void ProfileLevelsFollowTheirThresholds()
    {
        var workload = new StoreWorkloadProfile();
        // 19 GiB free, just under the baseline's 20 GiB, drops the profile to constrained. The
        // level becomes Conditional and a storage-cleanup action is added.
        var constrained = Evaluator.Evaluate(Machine(freeBytes: 19 * GiB), workload);
        Assert.Equal(("제한", InstallationSupportLevel.Conditional), (constrained.Profile, constrained.OverallLevel));
        Assert.Contains("설치 후 저장공간 자동 정리와 짧은 보존정책을 적용합니다.", constrained.RequiredActions);

        // 8 processors, 16 GiB of memory and 100 GiB free together reach the capable profile.
        var capable = Evaluator.Evaluate(Machine(processors: 8, memoryBytes: 16 * GiB, freeBytes: 100 * GiB), workload);
        Assert.Equal(("확장", InstallationSupportLevel.Supported), (capable.Profile, capable.OverallLevel));

        // Unmeasured memory neither blocks nor constrains, but cannot make a machine capable.
        var unmeasured = Evaluator.Evaluate(Machine(processors: 8, memoryBytes: 0, freeBytes: 100 * GiB), workload);
        Assert.Equal("표준", unmeasured.Profile);

        // Logs and update cache count as reclaimable: 3 GiB free plus 2.5 GiB passes the 5 GiB gate.
        var reclaimable = Evaluator.Evaluate(
            Machine(freeBytes: 3 * GiB, existing: new ExistingQuasaZoDataSnapshot(false, 0, 2 * GiB, 50 * GiB, GiB / 2)),
            workload);
        Assert.Equal("제한", reclaimable.Profile);
        Assert.Contains(reclaimable.RequiredActions, action => action.StartsWith("설치 전에 재생성 가능한 로그"));
    }

    [Fact]
    public void ExistingCollectorMayHoldPort5000AndLargeDatabaseIsKept()
    {
        // Port 5000 is listening, which blocks a machine with no existing data. With existing data
        // flagged and 10 GiB recorded, the port feature is only Conditional. That feature-level
        // Conditional does not lower the overall level from Supported.
        var recommendation = Evaluator.Evaluate(
            Machine(port5000Listening: true, existing: new ExistingQuasaZoDataSnapshot(true, 10 * GiB, 0, 0, 0)),
            new StoreWorkloadProfile());

        Assert.True(recommendation.CanInstall);
        Assert.Equal(InstallationSupportLevel.Conditional, recommendation.Features.Single(f => f.Feature == "Collector TCP 5000").Level);
        Assert.Contains(recommendation.Features, f => f.Feature == "기존 DB 유지관리");
        Assert.Contains("기존 DB를 보존하고 설치 완료 후 안전한 DB 유지관리를 예약합니다.", recommendation.RequiredActions);
        Assert.Equal(InstallationSupportLevel.Supported, recommendation.OverallLevel);
    }

    [Fact]
    public void TwoHundredSeatsLowersOnlyMachinesThatAreNotCapable()
    {
        // 200 seats leave the capable machine Supported with no actions. The default standard
        // machine drops to Conditional with a single load-check action.
        var workload = new StoreWorkloadProfile(ExpectedSeatCount: 200);

        var capable = Evaluator.Evaluate(Machine(processors: 8, memoryBytes: 16 * GiB, freeBytes: 100 * GiB), workload);
        Assert.Equal(InstallationSupportLevel.Supported, capable.OverallLevel);
        Assert.Empty(capable.RequiredActions);

        var standard = Evaluator.Evaluate(Machine(), workload);
        Assert.Equal(InstallationSupportLevel.Conditional, standard.OverallLevel);
        Assert.Equal(["200석 이상은 설치 후 실측 부하를 확인하고 보조 서버 추가 여부를 판단합니다."], standard.RequiredActions);
    }
}
