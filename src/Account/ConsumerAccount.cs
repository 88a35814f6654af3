/*
 * Keeps the signed-in consumer account and its token bundle in memory and mirrors them to one JSON
 * file, so a session survives restarts. ConsumerAccountInfo is read through a tolerant converter
 * that fills in defaults for missing or mistyped fields. AccountSessionStore loads the file once
 * in its constructor, then guards every read and replacement with a single lock. Each replacement
 * or sign-out rewrites or deletes the file under that lock, and raises SessionChanged after the
 * lock is released.
 */
namespace PeldeNor.Account;

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The converter replaces default record deserialization, so a stored file with absent or wrongly
/// typed fields still yields an account instead of throwing.
/// </summary>
[JsonConverter(typeof(ConsumerAccountInfoJsonConverter))]
public sealed record ConsumerAccountInfo(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("nickname")] string? Nickname,
    [property: JsonPropertyName("sessionId")] string SessionId = "",
    [property: JsonPropertyName("phoneMasked")] string PhoneMasked = "-",
    [property: JsonPropertyName("realm")] string Realm = "consumer",
    [property: JsonPropertyName("identityId")] string IdentityId = "",
    [property: JsonPropertyName("planType")] string PlanType = "free",
    [property: JsonPropertyName("isGuest")] bool IsGuest = false);

internal sealed class ConsumerAccountInfoJsonConverter : JsonConverter<ConsumerAccountInfo>
{
    public override ConsumerAccountInfo Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parsing the whole value into a document lets each field be looked up by name in any
        // order; the document is disposed when Read returns.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        return new ConsumerAccountInfo(
            AccountId: StringOrDefault(root, "accountId", ""),
            Phone: StringOrNull(root, "phone"),
            Nickname: StringOrNull(root, "nickname"),
            SessionId: StringOrDefault(root, "sessionId", ""),
            PhoneMasked: StringOrDefault(root, "phoneMasked", "-"),
            Realm: StringOrDefault(root, "realm", "consumer"),
            IdentityId: StringOrDefault(root, "identityId", ""),
            PlanType: StringOrDefault(root, "planType", "free"),
            IsGuest: BoolOrDefault(root, "isGuest", false));
    }

    public override void Write(
        Utf8JsonWriter writer,
        ConsumerAccountInfo value,
        JsonSerializerOptions options)
    {
        // An anonymous object with the same property names is serialized instead of the record
        // itself, because serializing the record would pick up this converter again and recurse.
        JsonSerializer.Serialize(
            writer,
            new
            {
                accountId = value.AccountId,
                phone = value.Phone,
                nickname = value.Nickname,
                sessionId = value.SessionId,
                phoneMasked = value.PhoneMasked,
                realm = value.Realm,
                identityId = value.IdentityId,
                planType = value.PlanType,
                isGuest = value.IsGuest
            },
            options);
    }

    private static string? StringOrNull(JsonElement root, string name)
    {
        // A missing property, a JSON null and a non-string value all map to null; for example
        // "phone": 123 gives null.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    private static string StringOrDefault(JsonElement root, string name, string fallback)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return fallback;
        }
        return value.GetString() ?? fallback;
    }

    private static bool BoolOrDefault(JsonElement root, string name, bool fallback)
    {
        // Only the literals true and false count; "isGuest": "true" or 1 falls through to the
        // fallback.
        if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        if (root.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.False)
        {
            return false;
        }
        return fallback;
    }
}

public sealed record AccountSessionSnapshot(
    [property: JsonPropertyName("token")] ConsumerTokenBundle Token,
    [property: JsonPropertyName("account")] ConsumerAccountInfo Account);

public sealed class AccountSessionStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private AccountSessionSnapshot? _snapshot;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// A null path selects account-session.json under a folder in the user's local application
    /// data. The folder is created best-effort, and a failure there only shows up later as a load
    /// or write that silently does nothing.
    /// </summary>
    public AccountSessionStore(string? path = null)
    {
        if (path is not null)
        {
            _path = path;
        }
        else
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LormeTro");
            try { Directory.CreateDirectory(dir); } catch { }
            _path = Path.Combine(dir, "account-session.json");
        }
        // Load runs in the constructor, so IsSignedIn reflects a previously saved session at once;
        // a missing, unreadable or malformed file leaves the store signed out.
        Load();
    }

    public bool IsSignedIn
    {
        get
        {
            lock (_lock)
            {
                return _snapshot is not null;
            }
        }
    }

    public string? AccountIdOrNull
    {
        get
        {
            lock (_lock)
            {
                return _snapshot?.Account.AccountId;
            }
        }
    }

    public long AccessExpiresAtMs
    {
        get
        {
            lock (_lock)
            {
                return _snapshot?.Token.AccessExpiresAtMs ?? 0L;
            }
        }
    }

    public string? AccessTokenOrNull
    {
        get
        {
            lock (_lock)
            {
                if (_snapshot is null)
                {
                    return null;
                }
                // An expiry of zero or less is treated as unknown, and the token is returned.
                // Otherwise an expiry even 1 ms in the past yields null, while RefreshTokenOrNull
                // still returns the refresh token.
                if (_snapshot.Token.AccessExpiresAtMs > 0 &&
                    _snapshot.Token.AccessExpiresAtMs < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    return null;
                }
                return _snapshot.Token.AccessToken;
            }
        }
    }

    public string? RefreshTokenOrNull
    {
        get
        {
            lock (_lock)
            {
                return _snapshot?.Token.RefreshToken;
            }
        }
    }

    /// <summary>
    /// 新会话写入/替换旧会话；调用方负责非空校验。
    /// </summary>
    public void SetSession(AccountSessionSnapshot snapshot)
    {
        lock (_lock)
        {
            _snapshot = snapshot;
            // Persisting inside the lock means the file is written in the same order as the
            // in-memory replacements when callers race.
            Persist();
        }
        // The event is raised outside the lock, so handlers run without holding it.
        SessionChanged?.Invoke();
    }

    /// <summary>
    /// 仅当当前已登录且 refresh-token 与 expectedRefreshToken 一致时替换快照。
    /// 防止并发刷新窗口把"客户端刚主动换登的新号"覆盖回旧的。
    /// </summary>
    public bool SetSessionIfRefreshTokenMatches(
        string expectedRefreshToken,
        AccountSessionSnapshot snapshot)
    {
        bool ok;
        lock (_lock)
        {
            // When signed out, the comparison is against null, so a non-null expected token fails
            // and a late refresh cannot bring back a signed-out session.
            if (_snapshot?.Token.RefreshToken != expectedRefreshToken)
            {
                return false;
            }
            _snapshot = snapshot;
            Persist();
            ok = true;
        }
        if (ok)
        {
            SessionChanged?.Invoke();
        }
        return ok;
    }

    public void SignOut()
    {
        lock (_lock)
        {
            // Memory is cleared before the delete is attempted. A failed delete still signs out
            // for this run, but the old file would be loaded again at the next start.
            _snapshot = null;
            try
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch { }
        }
        SessionChanged?.Invoke();
    }

    public event Action? SessionChanged;

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }
            var json = File.ReadAllText(_path);
            _snapshot = JsonSerializer.Deserialize<AccountSessionSnapshot>(json, JsonOpts);
        }
        catch { }
    }

    private void Persist()
    {
        try
        {
            // Write errors are swallowed, so the in-memory snapshot stays in effect even when the
            // file cannot be written. The null-forgiving operator relies on callers assigning a
            // snapshot before calling Persist.
            File.WriteAllText(_path, JsonSerializer.Serialize(_snapshot!, JsonOpts));
        }
        catch { }
    }
}
