/*
 * Callbacks an implementer receives for a realtime socket session's lifecycle, its interim and
 * final text, and its errors.
 */
namespace PeldeNor.Network;

public interface IOmniRealtimeDelegate
{
    void OnWsOpen();
    void OnWsReady();
    void OnCommitAck();
    void OnWsClose(string reason, int transcriptLength);
    void OnInterim(string text);
    void OnFinal(string text, OmniOfficialOutputIdentity identity);
    void OnError(string reason);
}
