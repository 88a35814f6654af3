/*
 * Builds a sync request path with only a non-empty cursor and deviceId and a present limit. For
 * example, cursor "a b" with limit 50 gives base?cursor=a%20b&limit=50; with nothing set, the base
 * path is returned unchanged.
 */
using System;
using System.Collections.Generic;

namespace PeldeNor.Util;

/// <summary>对齐 Mac SyncService.syncPath/queryValue 的序列化契约：只编码非空值。</summary>
public static class SyncQuery
{
    public static string BuildSyncPath(string basePath, string? cursor, int? limit, string? deviceId)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(cursor)) parts.Add("cursor=" + Uri.EscapeDataString(cursor));
        if (limit is not null) parts.Add("limit=" + limit.Value);
        if (!string.IsNullOrEmpty(deviceId)) parts.Add("deviceId=" + Uri.EscapeDataString(deviceId));
        return parts.Count == 0 ? basePath : basePath + "?" + string.Join("&", parts);
    }
}
