/*
 * Maps the JSON replies of two account endpoints, typing stats and diagnostic bundle upload, onto
 * records that System.Text.Json fills through the JsonPropertyName keys. The bundle reply's
 * reference fields are all nullable, because a reply may carry only some of them.
 * TokenizedTriggerFeedbackUrl has no key and a plain setter, so it can be assigned after the
 * record is built.
 */
using System.Text.Json.Serialization;

namespace PeldeNor.Account;

/// <summary>发送读取统计（`GET /api/typing/stats`）。</summary>
public sealed record AccountTypingStats
{
    [JsonPropertyName("total_sent_chars")]        public int TotalSentChars { get; init; }
    [JsonPropertyName("today_sent_chars")]        public int TodaySentChars { get; init; }
    [JsonPropertyName("succeeded_read_requests")] public int SucceededReadRequests { get; init; }
    [JsonPropertyName("succeeded_read_events")]   public int SucceededReadEvents { get; init; }
}

/// <summary>诊断包远程收集（`POST /api/diag/bundle`）。</summary>
public sealed record DiagnosticBundleResponse
{
    [JsonPropertyName("ok")]                  public bool Ok { get; init; }
    [JsonPropertyName("key")]                 public string? Key { get; init; }
    [JsonPropertyName("session_id")]          public string? SessionId { get; init; }
    [JsonPropertyName("followup_id")]         public string? FollowupId { get; init; }
    /// <summary>
    /// This key is camelCase rather than snake_case like its neighbours, so renaming it to match
    /// them would change which JSON field is read.
    /// </summary>
    [JsonPropertyName("triggerFeedbackUrl")]  public string? TriggerFeedbackUrl { get; init; }
    [JsonPropertyName("code")]                public string? Code { get; init; }
    [JsonPropertyName("message")]             public string? Message { get; init; }
    [JsonPropertyName("error")]               public string? Error { get; init; }

    /// <summary>带 Authorization 的完整链接（复刻 AccountPageLinkBuilder.tokenizedTriggerFeedbackURL）。
    /// 主站从 query.token / account_token / x-account-token 三者任取其一通过 requireAccountSession。</summary>
    public string? TokenizedTriggerFeedbackUrl { get; set; }
}
