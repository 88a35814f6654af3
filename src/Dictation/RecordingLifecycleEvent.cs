namespace PeldeNor.Dictation;

/// <summary>
/// 录音/听写生命周期事件契约（平台无关、纯数据）：每种事件为一个密封记录，
/// 关联载荷以 Payload 成员表达。
/// </summary>
public abstract record RecordingLifecycleEvent;

// MARK: - 录音启动

/// <summary>一次录音正式启动成功。</summary>
public sealed record RecordingStartedEvent(RecordingStartedPayload Payload) : RecordingLifecycleEvent;

// MARK: - 录音停止

/// <summary>一次录音结束。</summary>
public sealed record RecordingStoppedEvent(RecordingStoppedPayload Payload) : RecordingLifecycleEvent;

// MARK: - 文本握着（不直接插入）

/// <summary>
/// 一轮听写已产出文本且文本被挂起等待用户授权插入。
/// </summary>
public sealed record PendingSubmitReturnedEvent(PendingSubmitReturnedPayload Payload) : RecordingLifecycleEvent;

// MARK: - 文本已录入

/// <summary>一轮听写结果已被真正插入到目标输入框。</summary>
public sealed record TextInsertedEvent(TextInsertedPayload Payload) : RecordingLifecycleEvent;

// MARK: - 文本暂存

/// <summary>
/// 听写结果未达目标输入框、已按降级路径暂存。区别于 TextInsertedEvent 的"已插入"。
/// </summary>
public sealed record TextHeldEvent(TextHeldPayload Payload) : RecordingLifecycleEvent;
