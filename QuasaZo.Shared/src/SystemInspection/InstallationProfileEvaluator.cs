/*
 * Turns an inspected machine snapshot and a workload profile into an installation recommendation.
 * Evaluate first applies hard gates in a fixed order: 64-bit OS, CPU count, memory, install-target
 * disk, reclaimable space, then port 5000. The first gate that fails returns a Blocked result.
 * Otherwise it sorts the machine into a constrained, standard or capable tier, adds fixed and
 * tier-dependent feature rows and follow-up actions, and may lower overall support for large seat
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaZo.Shared.SystemInspection;

/// <summary>
/// 측정된 시스템 자원과 운영 프로필을 결합해 운영자가 변경 가능한 설치 구성을 추천한다.
/// </summary>
public sealed class InstallationProfileEvaluator
{
    private const long GiB = 1024L * 1024L * 1024L;

    public InstallationRecommendation Evaluate(
        SystemInspectionSnapshot snapshot,
        StoreWorkloadProfile workload)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(workload);

        var features = new List<InstallationFeatureRecommendation>();
        var actions = new List<string>();
        // A missing install-target disk is checked only after the OS, CPU and memory gates, so
        // those reasons take precedence.
        var systemDisk = snapshot.Disks.FirstOrDefault(disk => disk.IsInstallTarget);

        if (!snapshot.Is64BitOperatingSystem)
            return Blocked("64비트 Windows가 필요합니다.");
        if (snapshot.LogicalProcessorCount < 2)
            return Blocked("논리 프로세서가 2개 미만입니다.");
        // Memory of zero or less is treated as unknown and passes here and in the constrained
        // test. The capable test requires at least 16 GiB, so unknown memory never reaches that
        // tier.
        if (snapshot.TotalPhysicalMemoryBytes > 0 && snapshot.TotalPhysicalMemoryBytes < 4L * GiB)
            return Blocked("물리 메모리가 4GB 미만입니다.");
        if (systemDisk is null)
            return Blocked("설치 대상 드라이브의 용량을 확인할 수 없습니다.");

        var reclaimableBytes = snapshot.ExistingData.LogBytes + snapshot.ExistingData.UpdateCacheBytes;
        // Logs and update cache count as space that can be freed. For example, 3 GiB free plus 2.5
        // GiB of logs and cache gives 5.5 GiB. That passes the 5 GiB gate but stays under 20 GiB,
        // so the machine is constrained.
        var reclaimableFree = systemDisk.FreeBytes + reclaimableBytes;
        if (reclaimableFree < 5L * GiB)
            return Blocked("설치 대상 드라이브의 확보 가능 공간이 5GB 미만입니다.");

        var collectorPort = snapshot.NetworkPorts.FirstOrDefault(port => port.Port == 5000);
        // A listener on port 5000 blocks installation only when no Collector is installed. With a
        // Collector present, it is treated as an update, and the port row below becomes
        // Conditional.
        if (collectorPort?.IsListening == true && !snapshot.ExistingData.CollectorInstalled)
            return Blocked("TCP 5000 포트를 다른 프로그램이 사용 중일 가능성이 있습니다. 점유 프로세스를 확인한 뒤 설치해야 합니다.");

        var constrained =
            snapshot.LogicalProcessorCount < 4 ||
            (snapshot.TotalPhysicalMemoryBytes > 0 && snapshot.TotalPhysicalMemoryBytes < 8L * GiB) ||
            reclaimableFree < 20L * GiB;
        // The thresholds make capable and constrained mutually exclusive: at least 8 CPUs, 16 GiB
        // and 100 GiB can never fall below 4, 8 and 20. A machine that is neither gets the
        // standard tier "표준". Only the constrained tier lowers overall support to Conditional.
        var capable =
            snapshot.LogicalProcessorCount >= 8 &&
            snapshot.TotalPhysicalMemoryBytes >= 16L * GiB &&
            reclaimableFree >= 100L * GiB;
        var level = capable ? "확장" : constrained ? "제한" : "표준";
        var overall = constrained ? InstallationSupportLevel.Conditional : InstallationSupportLevel.Supported;

        features.Add(new InstallationFeatureRecommendation(
            "필수 Collector 기능",
            InstallationSupportLevel.Supported,
            "Agent 수신, 로컬 DB, 중앙 동기화, 정책, 업데이트, 진단과 복구는 단일 서버에서도 항상 설치합니다."));
        features.Add(new InstallationFeatureRecommendation(
            "보조 서버 복제",
            InstallationSupportLevel.Conditional,
            "서버가 추가로 등록될 때만 활성화하며 단일 서버 설치에는 필요하지 않습니다."));
        features.Add(new InstallationFeatureRecommendation(
            "Collector TCP 5000",
            collectorPort?.IsListening == true ? InstallationSupportLevel.Conditional : InstallationSupportLevel.Supported,
            collectorPort?.IsListening == true
                ? "기존 Collector 갱신으로 판단했습니다. 설치 후 서비스 PID, listener와 /health를 다시 검증해야 합니다."
                : "설치 전 TCP listener 충돌이 없습니다."));

        if (constrained)
        {
            features.Add(new InstallationFeatureRecommendation(
                "로컬 원본 이벤트 장기 보존",
                InstallationSupportLevel.NotRecommended,
                "제한 프로필에서는 짧은 보존기간과 집계 우선 저장을 사용해야 합니다."));
            features.Add(new InstallationFeatureRecommendation(
                "화면 미리보기 장기 보존",
                InstallationSupportLevel.NotRecommended,
                "실시간 조회만 허용하고 이미지 장기 보존은 기본 비활성화합니다."));
            features.Add(new InstallationFeatureRecommendation(
                "로컬 압축 백업",
                InstallationSupportLevel.Conditional,
                "최신 정상 백업 1개만 유지하고 임시 파일은 자동 정리해야 합니다."));
            actions.Add("설치 후 저장공간 자동 정리와 짧은 보존정책을 적용합니다.");
        }
        else
        {
            features.Add(new InstallationFeatureRecommendation(
                "로컬 원본 이벤트 보존",
                InstallationSupportLevel.Supported,
                $"기본 {Math.Clamp(workload.RetentionDays, 1, 30)}일 보존으로 시작하고 실제 증가량으로 재평가합니다."));
            features.Add(new InstallationFeatureRecommendation(
                "화면 미리보기",
                workload.EnableScreenPreview ? InstallationSupportLevel.Supported : InstallationSupportLevel.Conditional,
                workload.EnableScreenPreview ? "요청 기반 실시간 미리보기를 사용할 수 있습니다." : "운영 정책에서 비활성화되었습니다."));
            features.Add(new InstallationFeatureRecommendation(
                "로컬 압축 백업",
                InstallationSupportLevel.Supported,
                "용량 상한과 개수 제한이 있는 순환 백업을 사용합니다."));
        }

        // The large-database row and action are added regardless of tier.
        if (snapshot.ExistingData.DatabaseBytes >= 10L * GiB)
        {
            features.Add(new InstallationFeatureRecommendation(
                "기존 DB 유지관리",
                InstallationSupportLevel.Conditional,
                "기존 DB가 10GB 이상이므로 설치 중 삭제하지 않고 별도 유지관리 창에서 정리·무결성 검사·압축을 수행해야 합니다."));
            actions.Add("기존 DB를 보존하고 설치 완료 후 안전한 DB 유지관리를 예약합니다.");
        }

        // This hint appears only when free space alone is under 10 GiB and some logs or cache
        // could be removed.
        if (systemDisk.FreeBytes < 10L * GiB && reclaimableBytes > 0)
            actions.Add("설치 전에 재생성 가능한 로그와 업데이트 캐시를 검토하여 공간을 확보합니다. 백업은 별도 보존 판정 전에는 삭제하지 않습니다.");

        // The pattern matches only a seat count of 200 or more. Standard machines then drop to
        // Conditional, while capable machines keep their level.
        if (workload.ExpectedSeatCount is >= 200 && !capable)
        {
            overall = InstallationSupportLevel.Conditional;
            actions.Add("200석 이상은 설치 후 실측 부하를 확인하고 보조 서버 추가 여부를 판단합니다.");
        }

        return new InstallationRecommendation(overall, level, features, actions);
    }

    /// <summary>
    /// Builds the blocked result: level "설치 차단", a single Blocked feature row carrying the reason,
    /// and the same reason as the only action.
    /// </summary>
    private static InstallationRecommendation Blocked(string reason)
        => new(
            InstallationSupportLevel.Blocked,
            "설치 차단",
            [new InstallationFeatureRecommendation("필수 Collector 기능", InstallationSupportLevel.Blocked, reason)],
            [reason]);
}
