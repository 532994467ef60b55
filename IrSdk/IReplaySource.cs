/*
 * A common shape for replay sources: polled snapshots, session metadata, a display name and raw
 * session YAML, all disposable.
 */
namespace IrSdk
{
    /// <summary>Tekrar kaynakları için ortak arayüz.</summary>
    public interface IReplaySource : IDisposable
    {
        TelemetrySnapshot Poll();
        SessionMeta Meta { get; }
        string Name { get; }
        string RawSessionYaml { get; }
    }
}
