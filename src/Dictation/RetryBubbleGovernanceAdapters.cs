/*
 * Two process-wide single-slot hooks let another component decide how the retry bubble stops a
 * producer and runs a local fallback. Register replaces any stored hook and returns a token. The
 * token's Dispose clears the slot only if it still holds that same hook, so an older token cannot
 * undo a newer registration. Invoke reads the slot once. With no hook it logs a warning, and the
 * fallback then reports false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeNor.Dictation;

public static class RetryBubbleProducerStop
{
    private static Action<string, string>? s_hook;

    public static IDisposable Register(Action<string, string> hook)
    {
        // The last registration wins, and the previous hook is dropped without notice.
        Volatile.Write(ref s_hook, hook);
        return new Registration(hook);
    }

    public static void Invoke(string logicalTurnId, string reason)
    {
        var hook = Volatile.Read(ref s_hook);
        if (hook != null)
            hook(logicalTurnId, reason);
        else
            Util.Logger.Warn($"retry_bubble_producer_stop_no_hook logical={logicalTurnId} reason={reason}");
    }

    private sealed class Registration : IDisposable
    {
        private readonly Action<string, string> _hook;
        public Registration(Action<string, string> hook) { _hook = hook; }
        public void Dispose()
            => Interlocked.CompareExchange(ref s_hook, null, _hook);
    }
}

public static class RetryBubbleLocalFallback
{
    private static Func<string, Task<bool>>? s_hook;

    public static IDisposable Register(Func<string, Task<bool>> hook)
    {
        Volatile.Write(ref s_hook, hook);
        return new Registration(hook);
    }

    public static Task<bool> InvokeAsync(string logicalTurnId)
    {
        var hook = Volatile.Read(ref s_hook);
        if (hook != null)
            return hook(logicalTurnId);
        Util.Logger.Warn($"retry_bubble_local_fallback_no_hook logical={logicalTurnId}");
        return Task.FromResult(false);
    }

    private sealed class Registration : IDisposable
    {
        private readonly Func<string, Task<bool>> _hook;
        public Registration(Func<string, Task<bool>> hook) { _hook = hook; }
        public void Dispose()
            => Interlocked.CompareExchange(ref s_hook, null, _hook);
    }
}
