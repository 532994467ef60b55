/*
 * A live telemetry source. It is polled for snapshots and reports connection state, a session
 * version, parsed and raw session info, and differential data for the opponent car chosen by
 * index.
 */
namespace IrSdk
{
    /// <summary>Canlı telemetri kaynağı — gerçek iRacing veya geliştirme simülasyonu.</summary>
    public interface ITelemetrySource : IDisposable
    {
        TelemetrySnapshot Poll();
        bool IsConnected { get; }
        int SessionVersion { get; }
        SessionMeta GetSessionMeta();
        string RawSessionYaml { get; }
        void SetSelectedOpponent(int carIdx);
        DifferentialTelemetry GetDifferential();
    }
}
