using System;
using System.Collections.Generic;
using PeldeNor.Util;

namespace PeldeNor.Network;

/// <summary>
/// 进程级静态开关（调试后门）· 把 WS URL query 里的模型名换成 qwen3.5-omni-flash-realtime，仅本进程生效。
///
/// 日志 grep 锚点（`grep omni_model_override`）：
/// - `omni_model_override applied old=... new=qwen3.5-omni-flash-realtime` · url rewrite 成功
/// - `omni_model_override skip_no_query` · url 无 query
/// - `omni_model_override skip_no_model_param` · url 无 model 字段
/// - `omni_model_override skip_url_parse_fail` · url 非法
/// </summary>
public static class OmniModelOverride
{
    /// <summary>调试线：独立开关的设置键。</summary>
    public const string UserDefaultsKey = "LORMETRO_OMNI_MODEL_35_FLASH";
    public const string OverrideModelName = "qwen3.5-omni-flash-realtime";

    /// <summary>
    /// Plain static field with no locking, so it is shared across the whole process and lasts only
    /// for this process.
    /// </summary>
    private static bool _isEnabled;

    public static bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    /// <summary>
    /// WS URL 里 `?model=xxx` 参数重写。
    /// 开关 disabled / URL 无 `model` 参数 / URL 解析失败 / 无 query → 原 raw 透传（行为零变化）。
    /// 开关 enabled 且命中 model 字段 → 替换成 <see cref="OverrideModelName"/> 并打日志。
    /// </summary>
    public static string RewriteWsUrlIfNeeded(string raw)
    {
        // Empty input passes through as is, before any logging.
        if (!IsEnabled || string.IsNullOrEmpty(raw)) return raw;

        Uri uri;
        try
        {
            uri = new Uri(raw);
        }
        catch
        {
            // 非法 URL · 透传原文
            Logger.Warn($"omni_model_override skip_url_parse_fail url_len={raw.Length}");
            return raw;
        }

        var query = uri.Query;
        // Uri.Query can be empty or just "?"; either way there is no model to swap.
        if (string.IsNullOrEmpty(query) || query == "?")
        {
            Logger.Warn("omni_model_override skip_no_query url_host=" + uri.Host);
            return raw;
        }

        var rawQuery = query.StartsWith('?') ? query[1..] : query;
        var parts = new List<(string Key, string Value)>();
        foreach (var segment in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = segment.IndexOf('=');
            if (eq < 0)
            {
                // A key with no '=' keeps an empty value, and that is what rebuilding uses to
                // write it back without '='.
                parts.Add((Uri.UnescapeDataString(segment), string.Empty));
            }
            else
            {
                parts.Add((
                    Uri.UnescapeDataString(segment[..eq]),
                    Uri.UnescapeDataString(segment[(eq + 1)..])));
            }
        }

        var oldModel = string.Empty;
        var modelReplaced = false;
        for (var i = 0; i < parts.Count; i++)
        {
            // Every model key is replaced, not just the first, and oldModel keeps the last value
            // seen.
            if (parts[i].Key == "model")
            {
                oldModel = parts[i].Value;
                parts[i] = ("model", OverrideModelName);
                modelReplaced = true;
            }
        }

        // Returning raw here keeps the URL byte for byte when nothing changed, instead of a
        // re-encoded copy.
        if (!modelReplaced)
        {
            Logger.Warn("omni_model_override skip_no_model_param");
            return raw;
        }

        Logger.Info($"omni_model_override applied old={oldModel} new={OverrideModelName}");

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < parts.Count; i++)
        {
            if (i > 0) sb.Append('&');
            sb.Append(Uri.EscapeDataString(parts[i].Key));
            // An empty value is written with no '=', so "a=" comes back as "a".
            if (parts[i].Value.Length > 0)
            {
                sb.Append('=');
                sb.Append(Uri.EscapeDataString(parts[i].Value));
            }
        }

        var scheme = uri.Scheme;
        var host = uri.Host;
        // The port is written only when it is not the scheme default, e.g. wss on 443 drops it and
        // 8443 keeps ":8443".
        var port = uri.IsDefaultPort ? string.Empty : $":{uri.Port}";
        var path = uri.AbsolutePath;
        var fragment = uri.Fragment;

        // User info in the original URL is not carried over, and the query is rebuilt with every
        // key and value escaped again.
        return $"{scheme}://{host}{port}{path}?{sb}{fragment}";
    }
}
