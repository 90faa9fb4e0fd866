/*
 * Checks that CollectorRuntimeIdentityEvaluator.Evaluate accepts a collector whose service runs
 * the installed executable, owns the listening port and answers health checks. It also checks that
 * every failing check is reported in a single result.
 */
using QuasaZo.Shared.SystemInspection;

namespace QuasaZo.Tests.Shared;

public sealed class CollectorRuntimeIdentityEvaluatorTests
{
    private static readonly string Installed = Path.Combine(Path.GetTempPath(), "QuasaZo", "Collector", "QuasaZo.Store.Collector.exe");

    [Fact]
    public void InstalledServiceOwningTheListenerAndHealthyIsValid()
    {
        // The executable path is passed upper-cased, so the path match ignores case. The listener
        // owner list [17, 4242] contains the service PID, so one matching owner is enough.
        var result = CollectorRuntimeIdentityEvaluator.Evaluate(new CollectorRuntimeIdentitySnapshot(
            Installed, 4242, Installed.ToUpperInvariant(), [17, 4242], "QuasaZo.Store.Collector", "OK"));

        Assert.True(result.IsValid);
        Assert.Empty(result.Failures);
    }

    [Fact]
    public void EveryFailedCheckIsReportedAtOnce()
    {
        // Every check is broken here: a foreign executable path, a listener owned only by PID 17,
        // a foreign service name and a null status, which the message renders as "(없음)".
        var wrongProcess = CollectorRuntimeIdentityEvaluator.Evaluate(new CollectorRuntimeIdentitySnapshot(
            Installed, 4242, Path.Combine(Path.GetTempPath(), "Other", "Collector.exe"), [17], "Other.Service", null!));

        Assert.False(wrongProcess.IsValid);
        Assert.Collection(wrongProcess.Failures,
            failure => Assert.StartsWith("Collector 서비스 실행 파일이 설치 대상과 다릅니다.", failure),
            failure => Assert.Equal("TCP listener 소유 PID가 Collector 서비스 PID와 다릅니다. 서비스 PID=4242, 포트 PID=17", failure),
            failure => Assert.Equal("헬스 응답이 Collector 정상 응답이 아닙니다. service=Other.Service, status=(없음)", failure));

        // Without a service PID the listener check is skipped, so one cause is not reported twice.
        var notRunning = CollectorRuntimeIdentityEvaluator.Evaluate(new CollectorRuntimeIdentitySnapshot(
            Installed, 0, " ", [], "QuasaZo.Store.Collector", "ok"));

        // PID 0 gives the SCM message and the blank path gives the unresolved-path message. The
        // correct service name with lowercase "ok" passes the health check, so the status match
        // ignores case.
        Assert.Equal(["SCM에 Collector 실행 PID가 없습니다.", "Collector 실행 파일 경로를 확인할 수 없습니다."], notRunning.Failures);
    }
}
