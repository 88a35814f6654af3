using System.Runtime.InteropServices;

namespace PeldeNor.TextInsert;

/// <summary>
/// アプリ/bridge層でフィルタリング済みの文本を、他アプリへ実入力挿入する。
/// 主方式: SendInput + KEYEVENTF_UNICODE（日本語安定入力）。
/// フォールバック: クリップボード経由 Ctrl+V ペースト。
/// </summary>
public class TextInsertBridgeAdapter
{
    public enum Strategy
    {
        SendInputUnicode,
        ClipboardPaste
    }

    public Strategy PreferredStrategy { get; set; } = Strategy.SendInputUnicode;

    private readonly Dictation.RecordingLifecycleBus _bus;

    // Text containing this marker is not inserted.
    private const string EmptySetMarker = "∅";

    public TextInsertBridgeAdapter(Dictation.RecordingLifecycleBus? bus = null)
    {
        // Without an explicit bus, events go to the shared instance.
        _bus = bus ?? Dictation.RecordingLifecycleBus.Shared;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    private struct INPUT
    {
        public uint type;
        public INPUT_UNION U;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct INPUT_UNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    private struct HARDWAREINPUT
    {
        public uint uMsg;
        public ushort wParamL;
        public ushort wParamH;
    }

    /// <returns>挿入した文字数。挿入しなかった場合は 0 を返す。</returns>
    /// <remarks>
    /// Backward-compatible wrapper that delegates to <see cref="InsertAsyncOutcomeAsync"/> and
    /// adapts the outcome to the pre-GH-056 signature.
    /// </remarks>
    public virtual async Task<int> InsertAsync(string text, string logicalTurnId = "", string attemptTurnId = "", string? traceId = null, CancellationToken ct = default)
    {
        var outcome = await InsertAsyncOutcomeAsync(text, logicalTurnId, attemptTurnId, traceId, ct).ConfigureAwait(false);
        return outcome.ToLegacyInsertedLen();
    }

    public async Task<InsertOutcome> InsertAsyncOutcomeAsync(string text, string logicalTurnId = "", string attemptTurnId = "", string? traceId = null, CancellationToken ct = default)
    {
        var filtered = DictationTextFilter.ApplyFilter(text ?? string.Empty);
        if (string.IsNullOrEmpty(filtered))
        {
            // GH-056: distinct outcome for inputs that are empty after filtering.
            Util.Logger.Warn(
                $"text_insert_filter_empty logical_turn={logicalTurnId} attempt={attemptTurnId} raw_len={(text ?? string.Empty).Length}");
            _bus.Emit(new Dictation.TextInsertedEvent(new Dictation.TextInsertedPayload(
                LogicalTurnId: logicalTurnId,
                AttemptTurnId: attemptTurnId,
                TextLen: 0,
                AppName: "<filter_empty>",
                AtMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                TraceId: traceId)));
            return InsertOutcome.FilterEmpty;
        }

        // This is checked after filtering and after the empty check. The marker anywhere in the
        // kept text skips the whole insert, while empty text is reported as FilterEmpty first.
        if (filtered.Contains(EmptySetMarker, StringComparison.Ordinal))
        {
            // GH-056: text carrying the empty-set marker is skipped, not inserted.
            Util.Logger.Info(
                $"text_insert_skipped_empty_set_marker logical_turn={logicalTurnId} attempt={attemptTurnId} raw_len={(text ?? string.Empty).Length}");
            _bus.Emit(new Dictation.TextInsertedEvent(new Dictation.TextInsertedPayload(
                LogicalTurnId: logicalTurnId,
                AttemptTurnId: attemptTurnId,
                TextLen: 0,
                AppName: "<empty_set_marker>",
                AtMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                TraceId: traceId)));
            return InsertOutcome.EmptySetMarker;
        }

        int insertedLen;
        try
        {
            insertedLen = PreferredStrategy switch
            {
                Strategy.SendInputUnicode => InsertViaSendInput(filtered),
                Strategy.ClipboardPaste => await InsertViaClipboardAsync(filtered, ct).ConfigureAwait(false),
                _ => InsertViaSendInput(filtered)
            };
        }
        catch (Exception ex)
        {
            Util.Logger.Error($"text_insert_failed strategy={PreferredStrategy} err={ex.Message}");
            // Only an exception triggers the fallback. SendInput delivering fewer events than
            // requested is not one; it only lowers insertedLen.
            if (PreferredStrategy == Strategy.SendInputUnicode)
            {
                // フォールバック: クリップボードペースト
                insertedLen = await InsertViaClipboardAsync(filtered, ct).ConfigureAwait(false);
            }
            else
            {
                // A failing clipboard paste propagates, and no TextInsertedEvent is emitted for
                // it; the screen-insert subscriber then holds the text (TextHeldEvent).
                throw;
            }
        }

        _bus.Emit(new Dictation.TextInsertedEvent(new Dictation.TextInsertedPayload(
            LogicalTurnId: logicalTurnId,
            AttemptTurnId: attemptTurnId,
            TextLen: insertedLen,
            AppName: null!,
            AtMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            TraceId: traceId)));
        return InsertOutcome.Inserted(insertedLen);
    }

    private int InsertViaSendInput(string text)
    {
        // テキストの各文字を KEYDOWN + KEYUP のペアで送信
        var inputs = new INPUT[text.Length * 2];
        // Length counts UTF-16 units, so a character outside the BMP is sent as two surrogate key
        // pairs and counted as 2. An emoji yields four INPUT entries.
        for (var i = 0; i < text.Length; i++)
        {
            inputs[i * 2] = MakeUnicodeKey(text[i], keyUp: false);
            inputs[i * 2 + 1] = MakeUnicodeKey(text[i], keyUp: true);
        }

        // cbSize must equal the native INPUT size, which the union pads to its largest member,
        // MOUSEINPUT; SendInput rejects the call otherwise.
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        Util.Logger.Info($"text_insert_send_input len={text.Length} sent={sent}");
        // Each character costs a key-down and a key-up event. 10 characters send 20 events, and if
        // only 7 are delivered this reports 3.
        return (int)sent / 2;
    }

    private async Task<int> InsertViaClipboardAsync(string text, CancellationToken ct)
    {
        System.Windows.IDataObject? previous = null;
        // The WPF Clipboard must be used on the UI thread, so each access goes through the
        // dispatcher. After ConfigureAwait(false) the method may resume on a pool thread.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // If reading the clipboard fails, previous stays null and the restore step clears the
            // clipboard instead.
            try { previous = System.Windows.Clipboard.GetDataObject(); } catch { }
            // With copy set to true, the data stays on the clipboard after the application exits.
            System.Windows.Clipboard.SetDataObject(text, true);
        });

        // Ctrl+V を送信
        var inputs = new[]
        {
            MakeVirtualKey(0x11, false), // VK_CONTROL
            MakeVirtualKey(0x56, false), // 'V'
            MakeVirtualKey(0x56, true),
            MakeVirtualKey(0x11, true)
        };
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());

        // This gives the target app time to read the clipboard before it is restored. A
        // cancellation here throws before the restore and leaves the dictated text on the
        // clipboard.
        await Task.Delay(200, ct).ConfigureAwait(false);

        // 元のクリップボードを復元
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try { if (previous is not null) System.Windows.Clipboard.SetDataObject(previous, true); else System.Windows.Clipboard.Clear(); } catch { }
        });

        Util.Logger.Info($"text_insert_clipboard_paste len={text.Length}");
        // The full length is reported; the SendInput result for Ctrl+V is not checked.
        return text.Length;
    }

    private static INPUT MakeUnicodeKey(char ch, bool keyUp)
    {
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            U = new INPUT_UNION
            {
                ki = new KEYBDINPUT
                {
                    wVk = 0,
                    wScan = ch,
                    dwFlags = KEYEVENTF_UNICODE | (keyUp ? KEYEVENTF_KEYUP : 0u),
                    time = 0,
                    dwExtraInfo = 0
                }
            }
        };
    }

    private static INPUT MakeVirtualKey(ushort vk, bool keyUp)
    {
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            U = new INPUT_UNION
            {
                ki = new KEYBDINPUT
                {
                    wVk = vk,
                    wScan = 0,
                    dwFlags = keyUp ? KEYEVENTF_KEYUP : 0,
                    time = 0,
                    dwExtraInfo = 0
                }
            }
        };
    }
}
