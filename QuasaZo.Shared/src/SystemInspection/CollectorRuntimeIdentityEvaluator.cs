/*
 * Checks that a running Collector matches its installation: the service must report a PID, its
 * executable must resolve to the expected path, that PID must own a TCP listener, and the health
 * reply must name the Collector service with status "ok". Evaluate runs every check and collects
 * each failure as a message, and the result is valid only when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuasaZo.Shared.SystemInspection;

public sealed record CollectorRuntimeIdentitySnapshot(
    string ExpectedExecutablePath,
    int ServiceProcessId,
    string ActualExecutablePath,
    IReadOnlyList<int> ListenerProcessIds,
    string HealthService,
    string HealthStatus);

public sealed record CollectorRuntimeIdentityResult(
    bool IsValid,
    IReadOnlyList<string> Failures);

public static class CollectorRuntimeIdentityEvaluator
{
    public static CollectorRuntimeIdentityResult Evaluate(CollectorRuntimeIdentitySnapshot snapshot)
    {
        var failures = new List<string>();
        if (snapshot.ServiceProcessId <= 0)
            failures.Add("SCM에 Collector 실행 PID가 없습니다.");
        if (string.IsNullOrWhiteSpace(snapshot.ActualExecutablePath))
            failures.Add("Collector 실행 파일 경로를 확인할 수 없습니다.");
        else if (!PathsEqual(snapshot.ExpectedExecutablePath, snapshot.ActualExecutablePath))
            failures.Add("Collector 서비스 실행 파일이 설치 대상과 다릅니다. 예상=" + snapshot.ExpectedExecutablePath + ", 실제=" + snapshot.ActualExecutablePath);
        // This check is skipped when the PID is missing, so a missing PID gives one failure, not
        // two. For example, service PID 1200 with listeners [980] fails and reports "980".
        if (snapshot.ServiceProcessId > 0 && !snapshot.ListenerProcessIds.Contains(snapshot.ServiceProcessId))
            failures.Add($"TCP listener 소유 PID가 Collector 서비스 PID와 다릅니다. 서비스 PID={snapshot.ServiceProcessId}, 포트 PID={string.Join(',', snapshot.ListenerProcessIds)}");
        // Both fields are compared ignoring case, so "OK" passes. A null name or status fails and
        // is shown as "(없음)".
        if (!string.Equals(snapshot.HealthService, "QuasaZo.Store.Collector", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(snapshot.HealthStatus, "ok", StringComparison.OrdinalIgnoreCase))
            failures.Add("헬스 응답이 Collector 정상 응답이 아닙니다. service=" + (snapshot.HealthService ?? "(없음)") + ", status=" + (snapshot.HealthStatus ?? "(없음)"));
        return new CollectorRuntimeIdentityResult(failures.Count == 0, failures);
    }

    private static bool PathsEqual(string expected, string actual)
    {
        try
        {
            // Both paths are made absolute first, so "C:\App\..\App\c.exe" equals "c:\app\c.exe".
            // Any exception from path resolution counts as a mismatch.
            return string.Equals(Path.GetFullPath(expected), Path.GetFullPath(actual), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
