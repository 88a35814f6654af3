using System.Net;
using System.Net.Http;
using System.Text;
using PeldeNor.Account;
using Xunit;

namespace PeldeNor.Tests;

[Collection("backend")]
public class AccountTests(BackendFixture backend)
{
    private (AccountSyncCoordinator Coordinator, AccountStateStore State, string SessionPath) NewApp(string? sessionPath = null)
    {
        sessionPath ??= Path.Combine(TestEnvironment.TempDir(), "session.json");
        var coordinator = new AccountSyncCoordinator(backend.Http, backend.BaseUrl, new AccountSessionStore(sessionPath));
        return (coordinator, new AccountStateStore(coordinator), sessionPath);
    }

    /// <summary>Registers a new phone with the code the stand-in printed; the view model signs in.</summary>
    internal static async Task<string> RegisterAsync(BackendFixture backend, AccountSyncCoordinator coordinator, string password = "secret123")
    {
        var phone = TestEnvironment.NewPhone();
        var login = new LoginViewModel(coordinator) { Phone = phone };
        Assert.True(await login.SendRegisterCodeAsync(), login.ErrorText);
        login.Code = backend.CodeFor(phone, "set_password");
        login.Password = login.ConfirmPassword = password;
        Assert.True(await login.SubmitRegisterAsync(), login.ErrorText);
        return phone;
    }

    [Fact]
    public async Task RegisterSignOutAndSignInWithPassword()
    {
        var (coordinator, state, _) = NewApp();
        var phone = await RegisterAsync(backend, coordinator);
        Assert.True(coordinator.Session.IsSignedIn);

        state.SignOut();
        Assert.False(coordinator.Session.IsSignedIn);
        Assert.Null(coordinator.Session.AccessTokenOrNull);
        Assert.Equal(AccountStorePhase.SignedOut, state.Phase);

        var wrong = new LoginViewModel(coordinator) { Phone = phone, Password = "wrongpass1" };
        Assert.False(await wrong.SubmitLoginAsync());
        Assert.Equal("手机号或密码错误", wrong.ErrorText);

        var login = new LoginViewModel(coordinator) { Phone = phone, Password = "secret123" };
        Assert.True(await login.SubmitLoginAsync(), login.ErrorText);
        Assert.True(login.IsSignedIn);
        var profile = await state.ReloadProfileAsync("test");
        Assert.Equal(coordinator.Session.AccountIdOrNull, profile!.Account!.AccountId);
    }

    [Fact]
    public async Task ForgotPasswordResetsAndTheNewPasswordSignsIn()
    {
        var (coordinator, _, _) = NewApp();
        var phone = await RegisterAsync(backend, coordinator);
        var forgot = new LoginViewModel(coordinator) { Phone = phone };
        Assert.True(await forgot.SendForgotPasswordCodeAsync(), forgot.ErrorText);
        forgot.Code = backend.CodeFor(phone, "forgot_password_reset");
        forgot.Password = forgot.ConfirmPassword = "another456";
        Assert.True(await forgot.SubmitForgotPasswordAsync(), forgot.ErrorText);

        var login = new LoginViewModel(coordinator) { Phone = phone, Password = "another456" };
        Assert.True(await login.SubmitLoginAsync(), login.ErrorText);
    }

    [Fact]
    public async Task SavedSessionIsRestoredAtStart()
    {
        var (first, _, path) = NewApp();
        await RegisterAsync(backend, first);
        var oldToken = first.Session.AccessTokenOrNull;

        var (coordinator, state, _) = NewApp(path);
        Assert.Equal(AccountStorePhase.Restoring, state.Phase);
        await state.RestorePersistedSessionIfNeededAsync("test");
        Assert.Equal(AccountStorePhase.SignedIn, state.Phase);
        Assert.NotEqual(oldToken, coordinator.Session.AccessTokenOrNull);
        Assert.Equal(first.Session.AccountIdOrNull, state.AccountInfo?.AccountId);
    }

    [Fact]
    public async Task ARevokedRefreshTokenEndsTheRestoreSignedOut()
    {
        var (first, _, path) = NewApp();
        var phone = await RegisterAsync(backend, first);
        // A password reset on another device revokes every refresh token of the account.
        var forgot = new LoginViewModel(NewApp().Coordinator) { Phone = phone };
        Assert.True(await forgot.SendForgotPasswordCodeAsync(), forgot.ErrorText);
        forgot.Code = backend.CodeFor(phone, "forgot_password_reset");
        forgot.Password = forgot.ConfirmPassword = "another456";
        Assert.True(await forgot.SubmitForgotPasswordAsync(), forgot.ErrorText);

        var log = new PathLog();
        var state = new AccountStateStore(new AccountSyncCoordinator(new HttpClient(log), backend.BaseUrl, new AccountSessionStore(path)));
        await state.RestorePersistedSessionIfNeededAsync("test");
        Assert.Equal(AccountStorePhase.SignedOut, state.Phase);
        Assert.Equal("登录态已过期，请重新登录", state.LastErrorText);
        Assert.Single(log.Paths, p => p.EndsWith("/auth/refresh"));
    }

    [Fact]
    public async Task AnExpiredOrRefusedAccessTokenIsRefreshed()
    {
        var (coordinator, _, path) = NewApp();
        await RegisterAsync(backend, coordinator);
        var token = coordinator.Session.AccessTokenOrNull!;

        // Refused with 401: the profile read forces a refresh and retries.
        var refused = Path.Combine(TestEnvironment.TempDir(), "session.json");
        File.WriteAllText(refused, File.ReadAllText(path).Replace(token, "not-a-token"));
        var (other, _, _) = NewApp(refused);
        var snapshot = await other.FetchAccountSnapshotAsync();
        Assert.Equal(coordinator.Session.AccountIdOrNull, snapshot?.Account?.AccountId);
        Assert.NotEqual("not-a-token", other.Session.AccessTokenOrNull);

        // Expired: the next use refreshes on demand.
        var expired = Path.Combine(TestEnvironment.TempDir(), "session.json");
        File.WriteAllText(expired, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(refused), "\"accessExpiresAtMs\":\\d+", "\"accessExpiresAtMs\":1000"));
        var (late, _, _) = NewApp(expired);
        Assert.Null(late.Session.AccessTokenOrNull);
        Assert.False(string.IsNullOrEmpty(await late.EnsureFreshTokenAsync()));
    }

    [Fact]
    public async Task LoginGateAndQuotaPreflightFollowTheSession()
    {
        var (coordinator, state, _) = NewApp();
        var gate = state.GateProtectedAction(DesktopProtectedActionKind.Recording);
        Assert.False(gate.AllowsProtectedActions);
        Assert.Equal(DesktopLoginFirstPhase.SignedOut, gate.Phase);
        Assert.Equal(DesktopProtectedActionKind.Recording, state.PendingAction);

        await RegisterAsync(backend, coordinator);
        await state.ReloadProfileAsync("test");
        Assert.True(state.GateProtectedAction(DesktopProtectedActionKind.QuickEcho).AllowsProtectedActions);
        Assert.True(state.LoginFirstGate().AllowsPetWindow);
        Assert.Equal(AccountQuotaPreflightVerdict.Allowed, await state.PreflightRecordingQuotaAsync("test"));
    }

    [Fact]
    public async Task QuotaPreflightVerdictFromEntitlements()
    {
        var cases = new (string Entitlements, AccountQuotaPreflightVerdict Expected)[]
        {
            ("{\"planType\":\"free\",\"currentQuotaRemaining\":0}", AccountQuotaPreflightVerdict.BlockedQuota),
            ("{\"planType\":\"free\",\"currentQuotaRemaining\":0,\"topupQuotaBalance\":3}", AccountQuotaPreflightVerdict.Allowed),
            ("{\"planType\":\"premium\"}", AccountQuotaPreflightVerdict.Allowed),
            ("{\"planType\":\"free\"}", AccountQuotaPreflightVerdict.BlockedUnknown),
        };
        foreach (var (entitlements, expected) in cases)
        {
            var http = new HttpClient(new JsonHandler(path => path.EndsWith("/entitlements") ? entitlements : "{\"account\":{\"accountId\":\"a1\"}}"));
            var session = new AccountSessionStore(Path.Combine(TestEnvironment.TempDir(), "s.json"));
            session.SetSession(new AccountSessionSnapshot(
                new ConsumerTokenBundle("tok", "ref", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()),
                new ConsumerAccountInfo("a1", "13900000000", null)));
            var state = new AccountStateStore(new AccountSyncCoordinator(http, "http://127.0.0.1:9", session));
            Assert.Equal(expected, await state.PreflightQuotaAsync("test"));
        }
    }
}

/// <summary>Sends requests on to the server and keeps their paths.</summary>
internal sealed class PathLog() : DelegatingHandler(new HttpClientHandler())
{
    public List<string> Paths { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (Paths) Paths.Add(request.RequestUri!.AbsolutePath);
        return base.SendAsync(request, ct);
    }
}

/// <summary>Answers every request with the JSON the test gives for its path.</summary>
internal sealed class JsonHandler(Func<string, string> body) : HttpMessageHandler
{
    public List<string> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (Requests) Requests.Add(request.Method + " " + request.RequestUri!.PathAndQuery);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(body(request.RequestUri!.PathAndQuery), Encoding.UTF8, "application/json"),
        });
    }
}
