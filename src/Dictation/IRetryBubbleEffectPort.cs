/*
 * Declares the side effects a retry flow can ask for: inserting text for a logical turn and one
 * attempt of it with a trace id and returning the insert outcome, cancelling a turn with a reason
 * and time in milliseconds, and stopping a producer.
 */
using System.Threading.Tasks;

using PeldeNor.TextInsert;

namespace PeldeNor.Dictation;

public interface IRetryBubbleEffectPort
{
    Task<InsertOutcome> InsertAsync(
        string text,
        string logicalTurnId,
        string attemptTurnId,
        string traceId);

    void CancelTurn(string turnId, string rootTurnId, string reason, long atMs);

    void StopProducer(string logicalTurnId, string reason);
}
