using PeldeNor.Account;
using PeldeNor.Dictation;
using PeldeNor.Network;
using PeldeNor.Util;

namespace PeldeNor.AppLifecycle;

/// <summary>
/// Sends usage events (launch, foreground/background, user retries and the recording lifecycle)
/// to /v1/events/track through ApiClient; signed out, ApiClient drops them.
/// </summary>
public sealed class AnalyticsTracker : IDisposable
{
    public static AnalyticsTracker? Shared { get; private set; }

    private readonly ApiClient _api;
    private readonly IDisposable _subscription;

    internal AnalyticsTracker(ApiClient api, RecordingLifecycleBus bus)
    {
        _api = api;
        _subscription = bus.Subscribe(ev =>
        {
            switch (ev)
            {
                case RecordingStartedEvent started:
                    Track("recording_started", ("source", started.Payload.Source));
                    break;
                case RecordingStoppedEvent stopped:
                    Track("recording_stopped", ("elapsed_ms", stopped.Payload.ElapsedMs), ("reason", stopped.Payload.Reason));
                    break;
                case TextInsertedEvent inserted:
                    Track("text_inserted", ("text_len", inserted.Payload.TextLen));
                    break;
            }
        });
    }

    public static AnalyticsTracker Init(RecordingLifecycleBus bus)
    {
        var coordinator = AppServices.EnsureCoordinator();
        var api = new ApiClient(
            AppServices.SharedHttp,
            AccountSyncCoordinator.ResolveBaseUrl(),
            accessTokenProvider: () => coordinator.Session.AccessTokenOrNull,
            forceRefreshAccessToken: ct => coordinator.ForceRefreshTokenAsync(ct));
        Shared?.Dispose();
        return Shared = new AnalyticsTracker(api, bus);
    }

    public void TrackAppLaunch() => Track("app_launch");

    public void TrackForeground() => Track("app_foreground");

    public void TrackBackground() => Track("app_background");

    public void TrackUserRetry(string surface) => Track("user_retry", ("surface", surface));

    private void Track(string eventType, params (string Key, object Value)[] metadata)
    {
        var ev = new AnalyticsEvent(
            eventType,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            metadata.ToDictionary(m => m.Key, m => m.Value));
        _ = SendAsync(ev);
    }

    private async Task SendAsync(AnalyticsEvent ev)
    {
        try
        {
            await _api.TrackEventsAsync(new[] { ev }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"analytics_track_failed type={ev.EventType} err={ex.Message}");
        }
    }

    public void Dispose() => _subscription.Dispose();
}
