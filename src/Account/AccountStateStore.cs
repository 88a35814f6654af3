/*
 * Keeps one shared, observable account state for the UI. It restores a persisted refresh-token
 * session, loads profile snapshots through the coordinator, and decides whether a quota-consuming
 * action may start. All mutable fields sit behind one lock, and each change is followed by
 * PropertyChanged notifications raised after the lock is released. A generation counter, bumped by
 * every load, sign-out and forced clear, lets only the newest load write its snapshot. If refresh
 * fails three times for non-auth reasons, the store stays in Restoring and schedules a delayed
 * background retry that resets the once-only flag and restores again.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PeldeNor.Util;

namespace PeldeNor.Account;

/// <summary>
/// 将账户信息加载封装为可观察单例，供多个界面共用，避免重复拉取与状态不一致。
///
/// 设计原则:
/// - 用户主动操作走这里的公共接口，
///   通过 PropertyChanged 通知所有订阅者更新
/// - 用代次编号丢弃过期的加载结果 + 断网时保持"恢复中"并定时重试
/// </summary>
public sealed class AccountStateStore : INotifyPropertyChanged
{
    private readonly object _lock = new();
    private readonly AccountSyncCoordinator _coordinator;
    private AccountProfileSnapshot? _snapshot;
    private DateTimeOffset? _lastLoadedAt;
    private bool _isLoading;
    private bool _isRestoringSession;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked, so only the first caller of
    /// RestorePersistedSessionIfNeededAsync proceeds; only the network watcher resets it to 0.
    /// </summary>
    private int _restoreAttempted;
    /// <summary>
    /// A load applies its result only if its number is still the latest. Example: load A takes 1
    /// and load B takes 2; when A finishes the counter reads 2, so A's snapshot is dropped.
    /// </summary>
    private int _snapshotGeneration;
    private string _lastErrorText = "";
    private string _lastErrorCode = "";
    private DesktopProtectedActionKind? _pendingAction;

    /// <summary>
    /// The wait before the background watcher retries a restore whose three refresh tries all
    /// failed.
    /// </summary>
    internal TimeSpan NetworkRestoreRetryDelay = TimeSpan.FromSeconds(30);

    public event PropertyChangedEventHandler? PropertyChanged;

    public AccountStateStore(AccountSyncCoordinator coordinator)
    {
        _coordinator = coordinator;
        // Starting in Restoring when a persisted session exists keeps Phase from reporting
        // SignedIn or SignedOut before the token has been refreshed.
        _isRestoringSession = coordinator.Session.IsSignedIn;
    }

    /// <summary>最近一次账户信息,null 表示尚未加载过</summary>
    public AccountProfileSnapshot? Snapshot
    {
        get { lock (_lock) return _snapshot; }
    }

    public ConsumerAccountInfo? AccountInfo => Snapshot?.Account;
    public ConsumerEntitlements? EntitlementInfo => Snapshot?.Entitlements;
    public DateTimeOffset? LastLoadedAt
    {
        get { lock (_lock) return _lastLoadedAt; }
    }
    public bool IsLoading
    {
        get { lock (_lock) return _isLoading; }
    }

    public bool IsRestoringSession
    {
        get { lock (_lock) return _isRestoringSession; }
    }

    public string LastErrorText
    {
        get { lock (_lock) return _lastErrorText; }
    }

    public string LastErrorCode
    {
        get { lock (_lock) return _lastErrorCode; }
    }

    public DesktopProtectedActionKind? PendingAction
    {
        get { lock (_lock) return _pendingAction; }
    }

    public AccountStorePhase Phase
    {
        get
        {
            lock (_lock)
            {
                // Restoring outranks the session flag, so a persisted but unrefreshed session is
                // not yet reported as SignedIn.
                if (_isRestoringSession)
                    return AccountStorePhase.Restoring;
                return _coordinator.Session.IsSignedIn
                    ? AccountStorePhase.SignedIn
                    : AccountStorePhase.SignedOut;
            }
        }
    }

    public DesktopLoginFirstPhase LoginFirstPhase =>
        Phase switch
        {
            AccountStorePhase.SignedIn => DesktopLoginFirstPhase.SignedIn,
            AccountStorePhase.Restoring => DesktopLoginFirstPhase.Restoring,
            _ => DesktopLoginFirstPhase.SignedOut,
        };

    /// <summary>
    /// An explicitly passed action wins; otherwise the stored pending action is used.
    /// </summary>
    public DesktopLoginFirstGateState LoginFirstGate(DesktopProtectedActionKind? pendingAction = null) =>
        new(LoginFirstPhase, pendingAction ?? PendingAction);

    public DesktopLoginFirstGateState GateProtectedAction(DesktopProtectedActionKind action)
    {
        lock (_lock)
        {
            // Phase takes the same lock again, which is allowed because C# locks are reentrant on
            // one thread; when already signed in, any pending action is cleared.
            _pendingAction = Phase == AccountStorePhase.SignedIn ? null : action;
        }
        Notify(nameof(PendingAction));
        return LoginFirstGate(action);
    }

    /// <summary>
    /// Restore the refresh-token session before the UI decides to show the login
    /// overlay. The overlay is only legitimate in the signed-out terminal state.
    /// </summary>
    public async Task RestorePersistedSessionIfNeededAsync(string trigger = "app_bootstrap", CancellationToken ct = default)
    {
        // Later calls return at once, even while the first restore is still running.
        if (Interlocked.Exchange(ref _restoreAttempted, 1) != 0)
            return;

        // With no persisted session, SignedOut is final, so Restoring is cleared and the login
        // overlay may show.
        if (!_coordinator.Session.IsSignedIn)
        {
            SetRestoring(false);
            return;
        }

        SetRestoring(true);
        Exception? lastError = null;
        // Up to three tries, waiting 2 s after the first failure and 4 s after the second; the
        // third failure gets no delay.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each refresh is capped at 15 s; a timeout throws TimeoutException and counts as
                // a retryable failure.
                var newToken = await WithTimeout(_coordinator.ForceRefreshTokenAsync(ct), TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                // An empty token is treated like an expired session: credentials are cleared and
                // no retry follows.
                if (string.IsNullOrEmpty(newToken))
                {
                    ClearPersistedAuthState("登录态已过期，请重新登录", "ACCOUNT_SESSION_EXPIRED");
                    return;
                }

                // A successful, current reload already clears Restoring inside
                // ApplySnapshotIfCurrent; the next two calls also cover a reload whose result was
                // discarded as stale.
                await ReloadProfileAsync("restore:" + trigger, ct).ConfigureAwait(false);
                SetRestoring(false);
                ClearError();
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's token stops the loop; other cancellations,
                // such as HTTP timeouts, fall to the general catch and are retried.
                throw;
            }
            catch (AccountAuthApiException ex) when ((int)ex.StatusCode is 400 or 401 or 403)
            {
                // The server's auth answer rejected the refresh token: as terminal as an empty
                // token, so the session is cleared with no retry.
                ClearPersistedAuthState("登录态已过期，请重新登录", "ACCOUNT_SESSION_EXPIRED");
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (attempt < 3)
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct).ConfigureAwait(false);
            }
        }

        if (lastError != null)
            RecordError(lastError, "恢复账号失败", "ACCOUNT_RESTORE_FAILED");
        // Staying in Restoring rather than SignedOut keeps the session and stops the UI from
        // showing the login overlay while the network is down.
        SetRestoring(true);
        StartNetworkRestoreRetryWatcher(trigger, ct);
    }

    private void StartNetworkRestoreRetryWatcher(string trigger, CancellationToken ct)
    {
        // Task.Run gets CancellationToken.None so the lambda always starts; it handles
        // cancellation of ct itself and then exits quietly.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(NetworkRestoreRetryDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            Logger.Info($"account_restore_network_watcher_retry trigger={trigger}");
            try
            {
                // If this retry also fails three times, it schedules another watcher, so retries
                // repeat until success, an auth rejection or cancellation.
                await RetryRestoreForNetworkWatcherAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
    }

    internal Task RetryRestoreForNetworkWatcherAsync(CancellationToken ct)
    {
        // Without this reset, the restore call would see the flag set and return immediately.
        Interlocked.Exchange(ref _restoreAttempted, 0);
        return RestorePersistedSessionIfNeededAsync("network_watcher_retry", ct);
    }

    /// <summary>
    /// 拉取/刷新账户信息。每次加载领取新的代次编号，只有最新一次的结果会被采用，
    /// 使用 CancellationToken 让 UI 关闭时可以中断。
    ///
    /// <paramref name="trigger"/> 标识触发来源
    /// </summary>
    public async Task<AccountProfileSnapshot?> ReloadProfileAsync(string trigger = "manual", CancellationToken ct = default)
    {
        // The generation is claimed before awaiting, so any load, sign-out or clear that starts
        // later makes this result stale.
        var generation = Interlocked.Increment(ref _snapshotGeneration);
        SetLoading(true);
        try
        {
            var snapshot = await _coordinator.FetchAccountSnapshotAsync(ct).ConfigureAwait(false);
            // A null snapshot is treated as an expired session; clearing it also bumps the
            // generation, which discards other in-flight loads.
            if (snapshot == null)
            {
                ClearPersistedAuthState("登录态已过期，请重新登录", "ACCOUNT_SESSION_EXPIRED");
                return null;
            }
            ApplySnapshotIfCurrent(generation, snapshot);
            // The snapshot is returned even when it was not applied, so callers such as quota
            // preflight still see this fetch's entitlements.
            return snapshot;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without recording an error message.
            throw;
        }
        catch (Exception ex)
        {
            RecordError(ex, "拉取账号信息失败", "ACCOUNT_PROFILE_RELOAD_FAILED");
            throw;
        }
        finally { SetLoading(false); }
    }

    public void SignOut()
    {
        _coordinator.Session.SignOut();
        lock (_lock)
        {
            _snapshot = null;
            _lastLoadedAt = null;
            _isLoading = false;
            _isRestoringSession = false;
            _pendingAction = null;
            _lastErrorText = "";
            _lastErrorCode = "";
        }
        // Bumped after the fields are cleared so that loads already in flight cannot write a
        // snapshot back after sign-out.
        Interlocked.Increment(ref _snapshotGeneration);
        NotifyAll();
    }

    /// <summary>
    /// 后台刷新，失败时不抛出异常。
    /// </summary>
    private async Task ReloadProfileQuietlyAsync(string trigger)
    {
        // Errors are already recorded by ReloadProfileAsync; this catch also swallows
        // cancellation.
        try { await ReloadProfileAsync(trigger).ConfigureAwait(false); }
        catch { /* 静默失败,下一次显式触发会重试 */ }
    }

    private void ApplySnapshotIfCurrent(int generation, AccountProfileSnapshot next)
    {
        // A quick stale check before the lock; a newer load, sign-out or clear will have moved the
        // counter.
        if (generation != Volatile.Read(ref _snapshotGeneration))
            return;

        lock (_lock)
        {
            // A session signed out between fetch and apply keeps the snapshot null.
            if (!_coordinator.Session.IsSignedIn)
                return;
            // When the session knows its account id, a snapshot for a different account is
            // dropped; when the id is unknown, the snapshot is accepted.
            if (!string.IsNullOrEmpty(_coordinator.Session.AccountIdOrNull) &&
                !string.Equals(_coordinator.Session.AccountIdOrNull, next.Account.AccountId, StringComparison.Ordinal))
            {
                return;
            }

            _snapshot = next;
            _lastLoadedAt = DateTimeOffset.UtcNow;
            // Applying a snapshot ends restoring and clears the pending action and any error.
            _isRestoringSession = false;
            _pendingAction = null;
            _lastErrorText = "";
            _lastErrorCode = "";
        }
        NotifyAll();
    }

    /// <summary>
    /// Unlike SignOut, this keeps a message and code so the UI can explain why the user was signed
    /// out.
    /// </summary>
    private void ClearPersistedAuthState(string message, string code)
    {
        _coordinator.Session.SignOut();
        lock (_lock)
        {
            _snapshot = null;
            _lastLoadedAt = null;
            _isRestoringSession = false;
            _isLoading = false;
            _pendingAction = null;
            _lastErrorText = message;
            _lastErrorCode = code;
        }
        Interlocked.Increment(ref _snapshotGeneration);
        NotifyAll();
    }

    private void SetRestoring(bool value)
    {
        lock (_lock) _isRestoringSession = value;
        // Notifies every property because Phase and LoginFirstPhase are derived from the restoring
        // flag.
        NotifyAll();
    }

    private void SetLoading(bool value)
    {
        lock (_lock) _isLoading = value;
        Notify(nameof(IsLoading));
    }

    private void ClearError()
    {
        lock (_lock)
        {
            _lastErrorText = "";
            _lastErrorCode = "";
        }
        Notify(nameof(LastErrorText));
        Notify(nameof(LastErrorCode));
    }

    private void RecordError(Exception ex, string fallback, string code)
    {
        lock (_lock)
        {
            // Network-like failures get a fixed retry message instead of the caller's fallback
            // text.
            _lastErrorText = IsNetworkError(ex) ? "网络可能不太好，稍后自动重试" : fallback;
            _lastErrorCode = code;
        }
        Logger.Info($"account_error code={code} ex={ex.Message}");
        Notify(nameof(LastErrorText));
        Notify(nameof(LastErrorCode));
    }

    /// <summary>
    /// Checks only the exception itself and its immediate inner exception.
    /// </summary>
    private static bool IsNetworkError(Exception ex) =>
        ex is HttpRequestException ||
        ex is TaskCanceledException ||
        ex is TimeoutException ||
        ex.InnerException is SocketException;

    private static async Task<T> WithTimeout<T>(Task<T> task, TimeSpan timeout, CancellationToken ct)
    {
        // On timeout the wrapped task is not cancelled; it keeps running and its result is
        // ignored.
        var delay = Task.Delay(timeout, ct);
        if (await Task.WhenAny(task, delay).ConfigureAwait(false) == delay)
        {
            // If caller cancellation completed the delay, OperationCanceledException is thrown
            // instead of TimeoutException.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }
        return await task.ConfigureAwait(false);
    }

    private void NotifyAll()
    {
        Notify(nameof(Snapshot));
        Notify(nameof(AccountInfo));
        Notify(nameof(EntitlementInfo));
        Notify(nameof(LastLoadedAt));
        Notify(nameof(IsLoading));
        Notify(nameof(IsRestoringSession));
        Notify(nameof(Phase));
        Notify(nameof(LoginFirstPhase));
        Notify(nameof(PendingAction));
        Notify(nameof(LastErrorText));
        Notify(nameof(LastErrorCode));
    }

    private void Notify(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public Task<AccountQuotaPreflightVerdict> PreflightRecordingQuotaAsync(
        string source,
        TimeSpan? freshnessWindow = null,
        TimeSpan? refreshTimeout = null,
        CancellationToken ct = default) =>
        PreflightQuotaAsync(source, freshnessWindow, refreshTimeout, ct);

    public async Task<AccountQuotaPreflightVerdict> PreflightQuotaAsync(
        string source,
        TimeSpan? freshnessWindow = null,
        TimeSpan? refreshTimeout = null,
        CancellationToken ct = default)
    {
        // Blank sources are logged as "unknown" in the trigger string.
        var normalizedSource = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim();
        var freshness = freshnessWindow ?? TimeSpan.FromSeconds(30);
        var timeout = refreshTimeout ?? TimeSpan.FromMilliseconds(1500);

        var snapshot = Snapshot;
        var loadedAt = LastLoadedAt;
        // Example with the default 30 s window: loaded 20 s ago is fresh, so no reload happens; at
        // 45 s it is stale, a background reload starts, and the cached verdict is still returned.
        var isFresh = loadedAt != null && DateTimeOffset.UtcNow - loadedAt.Value <= freshness;
        var cached = snapshot?.Entitlements;
        if (cached != null)
        {
            if (!isFresh)
            {
                _ = ReloadProfileQuietlyAsync("quota_preflight_bg:" + normalizedSource);
            }

            var cachedVerdict = VerdictFor(cached);
            // A cached BlockedUnknown is not trusted and falls through to a blocking refresh.
            if (cachedVerdict != AccountQuotaPreflightVerdict.BlockedUnknown)
                return cachedVerdict;
        }

        try
        {
            // Waits 1.5 s by default; a timeout or any non-cancellation failure yields
            // BlockedUnknown while the load keeps running.
            var refreshed = await WithTimeout(
                ReloadProfileAsync("quota_preflight:" + normalizedSource, ct),
                timeout,
                ct).ConfigureAwait(false);
            return VerdictFor(refreshed?.Entitlements);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return AccountQuotaPreflightVerdict.BlockedUnknown;
        }
    }

    /// <summary>
    /// Checks run in order: top-up balance, then current remaining quota, then plan type.
    /// </summary>
    private static AccountQuotaPreflightVerdict VerdictFor(ConsumerEntitlements? entitlements)
    {
        if (entitlements == null)
            return AccountQuotaPreflightVerdict.BlockedUnknown;

        if (entitlements.TopupQuotaBalance > 0)
            return AccountQuotaPreflightVerdict.Allowed;

        // Example: top-up 0 and remaining 0 give BlockedQuota; top-up 0 and remaining 5 give
        // Allowed.
        if (entitlements.CurrentQuotaRemaining is { } remaining)
        {
            return remaining > 0
                ? AccountQuotaPreflightVerdict.Allowed
                : AccountQuotaPreflightVerdict.BlockedQuota;
        }

        // When no remaining value is known, only a plan of "premium" (trimmed and
        // case-insensitive) is allowed; a null or any other plan gives BlockedUnknown.
        var planType = entitlements.PlanType?.Trim();
        if (!string.Equals(planType, "premium", StringComparison.OrdinalIgnoreCase))
            return AccountQuotaPreflightVerdict.BlockedUnknown;

        return AccountQuotaPreflightVerdict.Allowed;
    }
}
