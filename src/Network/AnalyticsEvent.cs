using System.Collections.Generic;

namespace PeldeNor.Network;

/// <summary>埋点事件：类型、发生时间（毫秒）与附加元数据。</summary>
public sealed record AnalyticsEvent(string EventType, long OccurredAtMs, Dictionary<string, object> Metadata);
