/*
 * Holds one set of capture delegates registered at runtime and forwards each call to it.
 */
namespace PeldeNor.QuickEcho
{
    /// <summary>Quick Echo capture lifecycle hooks.</summary>
    public static class QuickEchoCaptureHooks
    {
        /// <summary>
        /// Null until Register runs. Before that, TryBeginAsync returns a finished null task and
        /// the other calls do nothing.
        /// </summary>
        private static Func<Action<string>?, Task<string?>>? s_begin;
        private static Action? s_stopForSlot;
        private static Action<string?>? s_cancel;
        private static Action<string?>? s_end;

        public static void Register(
            Func<Action<string>?, Task<string?>> begin,
            Action stopForSlot,
            Action<string?> cancel,
            Action<string?> end)
        {
            // Each Register call replaces all four hooks together.
            s_begin = begin;
            s_stopForSlot = stopForSlot;
            s_cancel = cancel;
            s_end = end;
        }

        public static Task<string?> TryBeginAsync(Action<string>? onFinalTranscript) =>
            s_begin?.Invoke(onFinalTranscript) ?? Task.FromResult<string?>(null);

        public static void StopForSlot()
        {
            s_stopForSlot?.Invoke();
        }

        public static void Cancel(string? captureRoot)
        {
            s_cancel?.Invoke(captureRoot);
        }

        public static void End(string? captureRoot)
        {
            s_end?.Invoke(captureRoot);
        }

        /// <summary>
        /// Neither read nor set by the hook methods in this class.
        /// </summary>
        public static bool MaxDurationStopPending;
    }
}
