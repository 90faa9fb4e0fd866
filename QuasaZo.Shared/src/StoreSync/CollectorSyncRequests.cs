using System.Text.Json;

namespace QuasaZo.Shared.StoreSync;

// 컬렉터 유지보수 상태 동기화 요청 DTO
public sealed record StoreMaintenanceStatusSyncRequest
{
    // 매장 식별자는 QuasaZo store_id와 로컬 유지보수 시스템 store_id가 일치하는 값이다.
    public required string StoreId { get; init; }

    // 매장별 컬렉터 식별자는 서버 계약을 위해 필수 필드로 유지한다.
    public required string CollectorId { get; init; }

    // 컬렉터 버전은 기존 컬렉터 계약에서 제공할 때만 서버에 전달한다.
    public string? CollectorVersion { get; init; }

    // 에이전트 배포 버전은 StoreAgent latest 정보와 비교하기 위한 별도 필드다.
    public string? AgentDistributionVersion { get; init; }

    // 컬렉터 역할은 서버 계약에서 처리한다.
    public string? CollectorRole { get; init; }

    // 컬렉터 IP 주소는 매장 운영 점검 화면에서 접수 근거로 사용한다.
    public string? CollectorIpAddress { get; init; }

    // 연동 유형은 서버 계약에서 처리한다.
    public required string ReportType { get; init; }

    // 기간 키는 로컬 유지보수 요약 계산 기준과 동일한 값이다.
    public required string PeriodKey { get; init; }

    // 멱등성 키는 같은 매장의 같은 계산 결과 재시도를 식별한다.
    public required string IdempotencyKey { get; init; }

    // 본부 계산 완료 시각은 운영 판단의 기준 시각이다.
    public DateTimeOffset CalculatedAt { get; init; }

    // 매장 시스템 매니저의 송신 시각은 DB 전송 시각 비교와 네트워크 지연 판단에 사용한다.
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;

    // 최신 백업 요약은 상태 수집에서 조회한 값으로만 채운다.
    public StoreBackupStatusSyncDto? LatestBackup { get; init; }

    // 최신 정리 요약은 상태 수집에서 조회한 값으로만 채운다.
    public StoreCleanupStatusSyncDto? LatestCleanup { get; init; }

    // 로컬 저장소 사용량은 DB 파일과 백업 파일 통계 결과를 묶어 전달한다.
    public required StoreStorageUsageSyncDto StorageUsage { get; init; }
}

// 백업 상태 업로드 DTO
public sealed record StoreBackupStatusSyncDto
{
    /// <summary>
    /// Type and status are required, so an initializer without them does not compile; the remaining
    /// fields may stay null or zero.
    /// </summary>
    public required string BackupType { get; init; }
    public required string Status { get; init; }
    public string? FilePath { get; init; }
    /// <summary>
    /// When unset, FileSize is 0, the same value an empty backup file reports.
    /// </summary>
    public long FileSize { get; init; }
    public string? Checksum { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public string? ErrorMessage { get; init; }
}

// 정리 상태 업로드 DTO
public sealed record StoreCleanupStatusSyncDto
{
    public required string CleanupType { get; init; }
    public required string Status { get; init; }
    public int DeletedRows { get; init; }
    public long FreedBytes { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public string? ErrorMessage { get; init; }
}

// 저장소 사용량 업로드 DTO
public sealed record StoreStorageUsageSyncDto
{
    public required StoreDatabaseFileStatusSyncDto DatabaseFiles { get; init; }
    public required StoreBackupFileStatusSyncDto BackupFiles { get; init; }
    /// <summary>
    /// TotalBytes is not summed from the two file groups here; the sender fills it.
    /// </summary>
    public long TotalBytes { get; init; }
    /// <summary>
    /// A null limit means no maximum was sent, so there is nothing to compare TotalBytes against.
    /// </summary>
    public long? MaxStorageBytes { get; init; }
    /// <summary>
    /// This flag is sent as given; the record does not derive it from TotalBytes and
    /// MaxStorageBytes.
    /// </summary>
    public bool IsOverLimit { get; init; }
}
