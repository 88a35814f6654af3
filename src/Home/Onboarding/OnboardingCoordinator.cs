/*
 * Tracks progress through a fixed onboarding sequence and saves it as JSON in a file per bound
 * account. Navigation methods change CurrentStep through its setter, which raises change
 * notifications, record finished steps in a set, and then write the whole state to disk. Auxiliary
 * is outside MainSequence, so Next and Back cannot move by position from it. State is loaded once
 * when Shared is constructed, from the unbound file, and again whenever Bind switches account
 * after a reset to defaults. Read and write errors are swallowed, and the in-memory state stays as
 * it is.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PeldeNor.Util;

namespace PeldeNor.Home.Onboarding;

// 顺序状态机：新用户 Welcome → 麦克风 → 热键实践 → 试录定位 → 插入沙盒 → QuickEcho → 完成。
// 辅助页共用同一个 Auxiliary 步骤，不进入顺序 index。
//
// 持久化路径：%LOCALAPPDATA%/LormeTro/onboarding.json
// 结构：{"currentStep":"Welcome","completedSteps":["Welcome","PermissionMicrophone"],"completedAt":null}
public sealed class OnboardingCoordinator : INotifyPropertyChanged
{
    /// <summary>
    /// CamelCase on write produces keys such as currentStep; the case-insensitive read also accepts
    /// other casings.
    /// </summary>
    private static readonly JsonSerializerOptions StoreJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Steps are stored as enum names, not numbers, and are parsed back with TryParse.
    /// </summary>
    private sealed record OnboardingStore(
        string CurrentStep,
        string[] CompletedSteps,
        DateTimeOffset? CompletedAt);

    /// <summary>
    /// 正式注册用户的 onboarding 文件路径按 accountId 维度隔离，避免同一台机器上切换账号后
    /// 进度串到上一个账号。具体策略：
    /// - 文件名形如 onboarding-{安全化 accountId}.json，存放在 %LOCALAPPDATA%/LormeTro/ 下。
    /// - 未绑定账号时使用 onboarding.json。
    /// </summary>
    private string StorePath
    {
        // Recomputed on every access, so after Bind all loads and saves go to the new account's
        // file. For example, id "a.b" maps to onboarding-a_b.json.
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LormeTro");
            string fileName = string.IsNullOrEmpty(_boundAccountId)
                ? "onboarding.json"
                : $"onboarding-{SanitizeAccountKey(_boundAccountId)}.json";
            return Path.Combine(dir, fileName);
        }
    }

    private static string SanitizeAccountKey(string id)
    {
        // 只保留字母和数字，其它字符替换为 _，避免跨平台文件系统不兼容 / 路径穿越。
        var sb = new System.Text.StringBuilder(id.Length);
        foreach (var c in id)
        {
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Constructed on first access, when it loads the unbound onboarding.json before any Bind.
    /// </summary>
    public static OnboardingCoordinator Shared { get; } = new();

    // App 启动时 / 用户登录后调用，把 coordinator 绑定到当前 accountId 对应的进度文件。
    // 切换账号会触发 reload，旧文件保留、新账号从默认 Welcome 起步（除非文件已存在）。
    public void Bind(string? accountId)
    {
        string normalized = accountId ?? "";
        // Null and "" count as the same key, so Bind(null) on a fresh instance returns here
        // without a reload. Binding the current id again also does nothing.
        if (string.Equals(_boundAccountId ?? "", normalized, StringComparison.Ordinal)) return;
        _boundAccountId = normalized;
        // Resetting before the load means a missing or unreadable file leaves the new account at
        // Welcome with nothing completed, instead of keeping the previous account's progress.
        _currentStep = OnboardingStep.Welcome;
        _completed.Clear();
        _completedAt = null;
        TryLoadFromDisk();
        // The fields were set directly, bypassing the CurrentStep setter, so the notifications are
        // raised by hand.
        Raise(nameof(CurrentStep));
        Raise(nameof(CanBack));
        Raise(nameof(IsFinished));
    }

    /// <summary>
    /// The order that Next and Back walk. Auxiliary is not in it.
    /// </summary>
    public static readonly IReadOnlyList<OnboardingStep> MainSequence = new[]
    {
        OnboardingStep.Welcome,
        OnboardingStep.PermissionMicrophone,
        OnboardingStep.HotkeyDemo,
        OnboardingStep.FirstRecording,
        OnboardingStep.TextInsertion,
        OnboardingStep.QuickEchoEntry,
        OnboardingStep.Completion,
    };

    public OnboardingStep CurrentStep
    {
        get => _currentStep;
        private set
        {
            // Assigning the current value raises nothing.
            if (_currentStep != value)
            {
                _currentStep = value;
                Raise();
                Raise(nameof(CanBack));
                Raise(nameof(IsFinished));
            }
        }
    }

    public IReadOnlyCollection<OnboardingStep> CompletedSteps => _completed;
    /// <summary>
    /// Comes from the completed set, not from CurrentStep, so it stays true after leaving
    /// Completion until Restart or Bind clears the set.
    /// </summary>
    public bool IsFinished => _completed.Contains(OnboardingStep.Completion);
    /// <summary>
    /// Also true at Auxiliary, although Back cannot move from there.
    /// </summary>
    public bool CanBack => _currentStep != OnboardingStep.Welcome;

    private string? _boundAccountId;
    private OnboardingStep _currentStep = OnboardingStep.Welcome;
    private readonly HashSet<OnboardingStep> _completed = new();
    private DateTimeOffset? _completedAt;

    public OnboardingCoordinator()
    {
        TryLoadFromDisk();
    }

    public void Next()
    {
        // The step is marked even when no move follows. At Completion (index 6 of 7), idx + 1 == 7
        // fails the check below, yet Completion is recorded. At Auxiliary, IndexOf returns -1, so
        // Auxiliary is recorded and the step stays put.
        MarkCompleted(_currentStep);
        int idx = IndexOf(_currentStep);
        // Example: from Welcome (index 0) it moves to PermissionMicrophone (index 1).
        if (idx >= 0 && idx + 1 < MainSequence.Count)
        {
            CurrentStep = MainSequence[idx + 1];
            Logger.Info($"onboarding_next step={CurrentStep}");
        }
        TrySaveToDisk();
    }

    public void Back()
    {
        if (!CanBack)
        {
            TrySaveToDisk();
            return;
        }
        int idx = IndexOf(_currentStep);
        // Auxiliary gives -1 and ends here, so Back from Auxiliary stays put; ResumeFromAuxiliary
        // is the way out. Back never removes completion marks.
        if (idx <= 0)
        {
            TrySaveToDisk();
            return;
        }
        CurrentStep = MainSequence[idx - 1];
        Logger.Info($"onboarding_back step={CurrentStep}");
        TrySaveToDisk();
    }

    // 与 Next 区别：多叠加一份窄口径 skip 事件，方便分析"是哪一步被跳过最多"。
    public void Skip()
    {
        // Next marks the same step again, which changes nothing in the set. The skip log line is
        // written before Next's own log line.
        MarkCompleted(_currentStep);
        Logger.Info($"onboarding_skip step={_currentStep}");
        Next();
        TrySaveToDisk();
    }

    public void EnterAuxiliary(string reason)
    {
        Logger.Warn($"onboarding_enter_auxiliary reason={reason} from={_currentStep}");
        // The main-line position is not remembered; the caller has to pass it to
        // ResumeFromAuxiliary.
        CurrentStep = OnboardingStep.Auxiliary;
        TrySaveToDisk();
    }

    // 辅助页通常承接某个主线动作，比如 Models → 试录定位 / 插入沙盒。
    public void ResumeFromAuxiliary(OnboardingStep resumeAt)
    {
        // A step outside MainSequence, such as Auxiliary itself, is ignored and the current step
        // stays, but the state is still saved.
        if (MainSequence.Contains(resumeAt))
        {
            Logger.Info($"onboarding_resume_from_auxiliary resume_at={resumeAt}");
            CurrentStep = resumeAt;
        }
        TrySaveToDisk();
    }

    public void Restart()
    {
        // The marks and timestamp are cleared before the step moves, so the saved file starts over
        // empty.
        _completed.Clear();
        _completedAt = null;
        CurrentStep = OnboardingStep.Welcome;
        Logger.Info("onboarding_restart");
        TrySaveToDisk();
    }

    public void FinishNow()
    {
        CurrentStep = OnboardingStep.Completion;
        MarkCompleted(OnboardingStep.Completion);
        Logger.Info("onboarding_finish_now");
        TrySaveToDisk();
    }

    private void MarkCompleted(OnboardingStep step)
    {
        // IsFinished is raised only when Completion is newly added; later marks of it stay silent.
        if (_completed.Add(step) && step == OnboardingStep.Completion) Raise(nameof(IsFinished));
        // The first finish time is kept. Only Restart or Bind clears it.
        if (step == OnboardingStep.Completion && _completedAt is null)
        {
            _completedAt = DateTimeOffset.UtcNow;
        }
    }

    private void TryLoadFromDisk()
    {
        try
        {
            if (!File.Exists(StorePath)) return;
            string json = File.ReadAllText(StorePath);
            var store = JsonSerializer.Deserialize<OnboardingStore>(json, StoreJsonOptions);
            if (store is null) return;
            // A missing or unparseable step name leaves the current step unchanged.
            if (Enum.TryParse(store.CurrentStep, true, out OnboardingStep step))
            {
                _currentStep = step;
            }
            // The stored list replaces the in-memory set instead of merging into it.
            _completed.Clear();
            // A null list in the file is treated as empty, and names that fail to parse are
            // skipped.
            foreach (string raw in store.CompletedSteps ?? Array.Empty<string>())
            {
                if (Enum.TryParse(raw, true, out OnboardingStep s)) _completed.Add(s);
            }
            _completedAt = store.CompletedAt;
        }
        catch { /* 损坏文件时静默回退默认，不阻断 UI */ }
    }

    private void TrySaveToDisk()
    {
        try
        {
            // StorePath is always a file inside a folder, so the directory name exists. The
            // directory is created before writing.
            string dir = Path.GetDirectoryName(StorePath)!;
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // Snapshot of the current state; the order of completedSteps follows the set and
            // carries no meaning.
            var store = new OnboardingStore(
                CurrentStep.ToString(),
                _completed.Select(step => step.ToString()).ToArray(),
                _completedAt);
            string json = JsonSerializer.Serialize(store, StoreJsonOptions);
            // Each save overwrites the whole file.
            File.WriteAllText(StorePath, json);
        }
        catch { /* 持久化失败不阻断用户操作 */ }
    }

    /// <summary>
    /// Linear scan that returns -1 for any step not in MainSequence, which includes Auxiliary.
    /// </summary>
    private static int IndexOf(OnboardingStep step)
    {
        for (int i = 0; i < MainSequence.Count; i++)
        {
            if (MainSequence[i] == step) return i;
        }
        return -1;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the caller's name, so a bare Raise() in the CurrentStep setter
    /// reports "CurrentStep".
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
