/*
 * Maps a Quick Echo failure to one user-facing message prefixed with the slot label, and tells
 * whether the user can fix it in settings. Both methods first unwrap a QuickEchoLlmException to
 * its inner error, so the decision rests on the last candidate's failure.
 */
using PeldeNor.Network;

namespace PeldeNor.QuickEcho;

public static class QuickEchoFailureMessageMapper
{
    public static bool IsSettingsFixable(Exception error)
    {
        if (error is QuickEchoLlmException outer && outer.InnerException is not null)
            error = outer.InnerException;

        // Only the custom-prompt-empty backend code counts as fixable; the fixed-prompt-empty code
        // gets its own message but is not fixable in settings.
        return error is ApiError { BackendCode: "QUICK_ECHO_CUSTOM_PROMPT_EMPTY" };
    }

    public static string Map(Exception error, string slotLabel)
    {
        if (error is QuickEchoLlmException outer && outer.InnerException is not null)
            error = outer.InnerException;

        switch (error)
        {
            case QuickEchoEmptyInputException:
                return "未能听见您的声音，也没有可供取用的剪贴内容，敬请重试。";

            case ApiError api:
                switch (api.BackendCode)
                {
                    case "QUICK_ECHO_CUSTOM_PROMPT_EMPTY":
                        return slotLabel + " 还没有配置提示词，请先在设置里补上。";
                    case "QUICK_ECHO_FIXED_PROMPT_EMPTY":
                        return slotLabel + " 当前缺少已发布提示词，请先同步后台配置。";
                }
                // An ApiError with no HTTP status and Unknown kind is reported as an incomplete
                // response; every other ApiError gets the generic unavailable message.
                if (api.HttpStatus is null && api.Kind == ApiErrorKind.Unknown)
                    return slotLabel + " 的官方链路返回不完整，请稍后再试。";
                return slotLabel + " 的官方链路暂时不可用，请稍后再试。";

            case QuickEchoProviderTransportException provider:
                return provider.Kind switch
                {
                    "http_error" => slotLabel + " 的回声模型暂时没有完成，请稍后再试。",
                    "empty_result" => slotLabel + " 这次没有返回内容，再试一次。",
                    _ => slotLabel + " 的回声模型暂时不可用，请稍后再试。",
                };

            // Also reached by a QuickEchoLlmException with a null inner error, which is what an
            // empty candidate list produces.
            default:
                return slotLabel + " 这次没有完成，我们再试一次。";
        }
    }
}
