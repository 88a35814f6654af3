// Stand-in for the program's backend: accounts kept by phone and password, verification codes,
// access and refresh tokens, model grants and the version check, all in memory.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PeldeNor.Stubs.Backend;

public sealed class Account
{
    public const int WeeklyFreeQuota = 50;

    public required string Id { get; init; }
    public required string Phone { get; init; }
    public string Password { get; set; } = "";
    public int QuotaUsed { get; set; }
    public Collection Notes { get; } = new();
    public Collection Events { get; } = new();
    public Collection Todos { get; } = new();
    public JsonObject Settings { get; private set; } = new()
    {
        ["quickEchoTranslationTarget"] = "en",
        ["quickEchoCustomPrompts"] = new JsonObject { ["personalized1"] = "", ["personalized2"] = "", ["personalized3"] = "" },
    };

    public string Masked => Phone.Length >= 7 ? Phone[..3] + "****" + Phone[^4..] : Phone;

    public JsonObject Profile() => new()
    {
        ["accountId"] = Id, ["phone"] = Phone, ["nickname"] = null, ["phoneMasked"] = Masked,
        ["realm"] = "consumer", ["identityId"] = Id, ["planType"] = "free", ["isGuest"] = false,
    };

    /// <summary>A free, unpaid plan with a weekly quota that Quick Echo runs use up.</summary>
    public JsonObject Entitlements() => new()
    {
        ["accountId"] = Id, ["realm"] = "consumer", ["planType"] = "free", ["billingState"] = "free",
        ["keys"] = new JsonArray(), ["weeklyFreeQuota"] = WeeklyFreeQuota,
        ["currentQuotaRemaining"] = Math.Max(0, WeeklyFreeQuota - QuotaUsed), ["topupQuotaBalance"] = 0,
        ["isLoggedIn"] = true,
    };

    public JsonObject UpdateSettings(JsonObject body)
    {
        if (body["quickEchoTranslationTarget"] is JsonValue target) Settings["quickEchoTranslationTarget"] = target.DeepClone();
        if (body["quickEchoCustomPrompts"] is JsonObject prompts)
        {
            var mine = (JsonObject)Settings["quickEchoCustomPrompts"]!;
            foreach (var key in new[] { "personalized1", "personalized2", "personalized3" })
                if (prompts[key] is JsonValue v) mine[key] = v.DeepClone();
        }
        return Settings;
    }
}

public sealed class BackendState(string latestVersion, string minVersion, int accessTtlSec)
{
    private const int CodeTtlSec = 300;
    private readonly object _lock = new();
    private readonly Dictionary<string, Account> _byPhone = new();
    private readonly Dictionary<(string Phone, string Purpose), (string Code, DateTimeOffset Expires)> _codes = new();
    private readonly Dictionary<string, (string Phone, string Purpose, DateTimeOffset Expires)> _verifications = new();
    private readonly Dictionary<string, (Account Account, DateTimeOffset Expires)> _access = new();
    private readonly Dictionary<string, Account> _refresh = new();
    private readonly HashSet<string> _grants = new();

    public IResult SendCode(string phone, string purpose)
    {
        if (phone.Length == 0) return Fail(400, "ACCOUNT_PHONE_INVALID", "phone required");
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_lock) _codes[(phone, purpose)] = (code, DateTimeOffset.UtcNow.AddSeconds(CodeTtlSec));
        Console.WriteLine($"verification code for {phone} ({purpose}): {code}");
        return Results.Json(new JsonObject
        {
            ["requestId"] = Token(), ["expiresInSec"] = CodeTtlSec, ["resendAfterSec"] = 60,
            ["delivery"] = "console", ["debugCode"] = "",
        });
    }

    public IResult VerifyCode(string phone, string code, string purpose)
    {
        lock (_lock)
        {
            if (!_codes.TryGetValue((phone, purpose), out var issued) || issued.Expires < DateTimeOffset.UtcNow || issued.Code != code.Trim())
                return Fail(400, "ACCOUNT_CODE_INVALID", "验证码错误或已过期");
            _codes.Remove((phone, purpose));
            var token = Token();
            _verifications[token] = (phone, purpose, DateTimeOffset.UtcNow.AddSeconds(CodeTtlSec));
            return Results.Json(new JsonObject
            {
                ["verificationToken"] = token, ["expiresInSec"] = CodeTtlSec, ["purpose"] = purpose,
                ["nextStep"] = purpose == "forgot_password_reset" ? "reset_password" : "set_password",
            });
        }
    }

    public IResult SetPassword(string phone, string verificationToken, string password)
    {
        lock (_lock)
        {
            if (!TakeVerification(verificationToken, phone, "set_password")) return Fail(400, "ACCOUNT_VERIFICATION_INVALID", "验证已失效，请重新获取验证码");
            if (_byPhone.TryGetValue(phone, out var existing) && existing.Password.Length > 0)
                return Fail(409, "ACCOUNT_PASSWORD_ALREADY_SET", "password already set");
            if (!PolicyOk(password)) return Fail(400, "ACCOUNT_PASSWORD_POLICY_INVALID", "password policy");
            var account = existing ?? new Account { Id = "acct_" + Token()[..12], Phone = phone };
            account.Password = password;
            _byPhone[phone] = account;
            return Issue(account);
        }
    }

    public IResult ResetPassword(string phone, string verificationToken, string newPassword)
    {
        lock (_lock)
        {
            if (!TakeVerification(verificationToken, phone, "forgot_password_reset")) return Fail(400, "ACCOUNT_VERIFICATION_INVALID", "验证已失效，请重新获取验证码");
            if (!_byPhone.TryGetValue(phone, out var account)) return Fail(404, "ACCOUNT_FORGOT_PASSWORD_REGISTER_REQUIRED", "该手机号还未注册");
            if (!PolicyOk(newPassword)) return Fail(400, "ACCOUNT_PASSWORD_POLICY_INVALID", "password policy");
            account.Password = newPassword;
            // Every session of the account ends with the old password.
            foreach (var key in _access.Where(p => p.Value.Account == account).Select(p => p.Key).ToList()) _access.Remove(key);
            foreach (var key in _refresh.Where(p => p.Value == account).Select(p => p.Key).ToList()) _refresh.Remove(key);
            return Results.Json(new JsonObject { ["reset"] = true, ["reauthRequired"] = true });
        }
    }

    public IResult Login(string phone, string password)
    {
        lock (_lock)
        {
            if (!_byPhone.TryGetValue(phone, out var account) || account.Password.Length == 0)
                return Fail(400, "ACCOUNT_PASSWORD_NOT_SET", "password not set");
            if (account.Password != password) return Fail(401, "ACCOUNT_PASSWORD_INVALID", "invalid password");
            return Issue(account);
        }
    }

    public IResult Refresh(string refreshToken)
    {
        lock (_lock)
        {
            if (!_refresh.Remove(refreshToken, out var account)) return Fail(401, "ACCOUNT_REFRESH_INVALID", "unknown refresh token");
            return Issue(account);
        }
    }

    /// <summary>Runs the handler for the bearer's account; an unknown or expired token gets 401.</summary>
    public IResult Authed(HttpRequest request, Func<Account, IResult> handler)
    {
        Account account;
        lock (_lock)
        {
            var token = Bearer(request);
            if (!_access.TryGetValue(token, out var session) || session.Expires < DateTimeOffset.UtcNow)
                return Fail(401, "ACCOUNT_TOKEN_INVALID", "unknown or expired access token");
            account = session.Account;
        }
        lock (account) return handler(account);
    }

    public string ModelEndpoint(HttpRequest r) => $"{r.Scheme}://{r.Host}/v1/chat/completions";

    public JsonObject Dispatch(HttpRequest r)
    {
        var grant = Token();
        lock (_lock) _grants.Add(grant);
        return new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["candidateId"] = "standin-1", ["model"] = "standin-chat", ["authGrant"] = grant,
                ["endpoint"] = ModelEndpoint(r), ["grantTtlSec"] = 600, ["transport"] = "http",
            }),
        };
    }

    public bool Granted(HttpRequest r)
    {
        lock (_lock) return _grants.Contains(Bearer(r));
    }

    public JsonObject VersionCheck(string? clientVersion) => new()
    {
        ["latest"] = latestVersion, ["minSupported"] = minVersion,
        ["mandatory"] = Compare(clientVersion ?? "", minVersion) < 0,
        ["downloadUrl"] = "https://www.vendor.example/downloads/", ["releaseNotes"] = "",
    };

    private static int Compare(string a, string b)
    {
        int[] Parts(string v) => v.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var (x, y) = (Parts(a), Parts(b));
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var d = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (d != 0) return d;
        }
        return 0;
    }

    private IResult Issue(Account account)
    {
        var access = Token();
        var refresh = Token();
        _access[access] = (account, DateTimeOffset.UtcNow.AddSeconds(accessTtlSec));
        _refresh[refresh] = account;
        return Results.Json(new JsonObject
        {
            ["token"] = new JsonObject { ["accessToken"] = access, ["refreshToken"] = refresh, ["tokenType"] = "Bearer", ["expiresInSec"] = accessTtlSec },
            ["account"] = new JsonObject { ["sessionId"] = refresh[..12], ["phoneMasked"] = account.Masked, ["accountId"] = account.Id, ["planType"] = "free", ["isGuest"] = false },
        });
    }

    private bool TakeVerification(string token, string phone, string purpose) =>
        _verifications.Remove(token, out var v) && v.Phone == phone && v.Purpose == purpose && v.Expires >= DateTimeOffset.UtcNow;

    private static bool PolicyOk(string password) =>
        password.Length >= 8 && password.Any(char.IsLetter) && password.Any(char.IsDigit);

    private static string Bearer(HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static IResult Fail(int status, string code, string message) =>
        Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: status);
}
