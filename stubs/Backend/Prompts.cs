// Stand-in for the program's backend: the prompt bundle with its hash, the Quick Echo runtime
// bundle with an ETag, and the slot prompts that /v1/quick-echo/execute resolves from them and the
// account's settings.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PeldeNor.Stubs.Backend;

public static class Prompts
{
    private static readonly JsonObject Bundle = new()
    {
        ["builtAtIso"] = "2026-01-01T00:00:00Z",
        ["omniStandard"] = new JsonObject { ["promptText"] = "把口述整理成通顺、标点正确的书面文字，保留原意。", ["promptVersion"] = "standin-1", ["promptHash"] = "standin-1" },
        ["echoBundle"] = new JsonObject
        {
            ["defaultPromptText"] = "你是回声助手。按用户的指令处理参考材料，没有指令时概括材料要点。直接输出正文。",
            ["scene2PromptText"] = "加入日程：只通过工具完成，最终调用 calendar_create、todo_create 或 schedule_batch_plan 之一。",
        },
        ["quickEchoSlots"] = new JsonObject
        {
            ["promptWriterPromptText"] = "把用户的想法改写成清晰完整的提示词，只输出提示词。",
            ["preciseInputPromptText"] = "把口述改写成准确简洁、可直接输入的文字，只输出结果。",
            ["translateZhEnPromptText"] = "中英互译：中文译成英文，英文译成中文，只输出译文。",
        },
    };

    private const string InspirationPrompt = "把用户的灵感整理成一条笔记：第一行是标题，之后是要点。";
    private static readonly string BundleHash = Hash(Bundle.ToJsonString());
    private const int RuntimeRevision = 1;

    public static JsonObject Check(string? clientHash)
    {
        var reply = (JsonObject)Bundle.DeepClone();
        reply["bundleHash"] = BundleHash;
        reply["changed"] = clientHash != BundleHash;
        return reply;
    }

    public static IResult RuntimeBundle(HttpRequest request, string modelEndpoint)
    {
        var body = new JsonObject
        {
            ["revision"] = RuntimeRevision, ["updatedAtIso"] = "2026-01-01T00:00:00Z",
            ["modelRuntime"] = new JsonObject
            {
                ["endpoint"] = modelEndpoint, ["model"] = "standin-chat", ["modelAlias"] = "standin-chat",
                ["logicalModelAlias"] = "llm.main", ["enableSearch"] = false, ["enableThinking"] = false, ["toolSchemaVersion"] = "1",
            },
        };
        var hash = Hash(body.ToJsonString());
        body["bundleHash"] = hash;
        var etag = "\"" + hash + "\"";
        if (request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
        request.HttpContext.Response.Headers.ETag = etag;
        return Results.Json(body);
    }

    /// <summary>The slot's prompt and output mode; a Quick Echo run uses up one quota unit.</summary>
    public static IResult Execute(Account account, string slotId)
    {
        var prompts = (JsonObject)account.Settings["quickEchoCustomPrompts"]!;
        var slots = (JsonObject)Bundle["quickEchoSlots"]!;
        var echo = (JsonObject)Bundle["echoBundle"]!;
        var (label, prompt, mode) = slotId switch
        {
            "prompt_writer" => ("写提示词", slots["promptWriterPromptText"]!.GetValue<string>(), "insert"),
            "precise_input" => ("精准输入", slots["preciseInputPromptText"]!.GetValue<string>(), "insert"),
            "translate_zh_en" => ("中英互译", slots["translateZhEnPromptText"]!.GetValue<string>(), "insert"),
            "echo_general" => ("回声", echo["defaultPromptText"]!.GetValue<string>(), "panel"),
            "schedule_todo" => ("日程待办", echo["scene2PromptText"]!.GetValue<string>(), "schedule"),
            "inspiration_note" => ("灵感", InspirationPrompt, "notes"),
            "custom_slot_1" => ("个性化1", prompts["personalized1"]?.GetValue<string>() ?? "", "insert"),
            "custom_slot_2" => ("个性化2", prompts["personalized2"]?.GetValue<string>() ?? "", "insert"),
            "custom_slot_3" => ("个性化3", prompts["personalized3"]?.GetValue<string>() ?? "", "insert"),
            _ => ("", "", ""),
        };
        if (label.Length == 0) return BackendState.Fail(400, "QUICK_ECHO_SLOT_UNKNOWN", "unknown slot");
        if (string.IsNullOrWhiteSpace(prompt)) return BackendState.Fail(422, "QUICK_ECHO_CUSTOM_PROMPT_EMPTY", label + " has no prompt");
        if (account.QuotaUsed >= Account.WeeklyFreeQuota) return BackendState.Fail(402, "QUICK_ECHO_QUOTA_EXHAUSTED", "quota exhausted");
        account.QuotaUsed++;
        return Results.Json(new JsonObject
        {
            ["slotId"] = slotId,
            ["contract"] = new JsonObject { ["label"] = label, ["outputMode"] = mode },
            ["resolved"] = new JsonObject
            {
                ["promptVersion"] = BundleHash[..12], ["promptText"] = prompt, ["outputMode"] = mode,
                ["translationTarget"] = account.Settings["quickEchoTranslationTarget"]?.DeepClone(),
            },
        });
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
