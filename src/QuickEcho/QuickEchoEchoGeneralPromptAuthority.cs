/*
 * Picks the system prompt for the general echo assistant. The bundle store that is passed in, or
 * the shared one, is asked first. Only when it has no text does the hardcoded local text with its
 * fixed version label get used. Each selection carries a source tag, so a caller can tell which of
 * the two paths produced it.
 */
namespace PeldeNor.QuickEcho
{
    /// <summary>Quick Echo 在线 Prompt 来源凭证。</summary>
    public sealed record QuickEchoPromptSelection(string Text, string Version, string Source);

    /// <summary>回声助手通用 Prompt 权威收口。`text_prompts.windows_echo_general_qa` 优先。</summary>
    public static class QuickEchoEchoGeneralPromptAuthority
    {
        public const string LocalDevFallbackVersion = "win_echo_general_local_fallback_p1a_v1";

        public static QuickEchoPromptSelection Resolve(PromptBundleStore? store = null)
        {
            var bundles = store ?? PromptBundleStore.Shared;
            var text = bundles.EchoGeneralPromptText();
            // Only null falls through to the local text. An empty string from the bundle is still
            // returned as bundle text, together with the bundle's version.
            if (text != null)
            {
                return new QuickEchoPromptSelection(text, bundles.EchoGeneralPromptVersion(), "bundle_echo_general");
            }

            // The fallback pairs the local text with its own constant version rather than a bundle
            // version, so the two sources are never mixed in one selection.
            return new QuickEchoPromptSelection(LocalDevFallbackText(), LocalDevFallbackVersion, "local_fallback_p1a");
        }

        public static string LocalDevFallbackText() =>
            "你是 LormeTro 回声助手。收到用户的语音指令 + 可能附带的参考材料\r\n（纯文本 / 文件正文 / 图片 / 网页抓取的正文 Markdown）。\r\n\r\n处理原则（按顺序判断）：\r\n  1. 如果用户本轮语音有明确方向（如\"翻译\"、\"写摘要\"、\"提取要点\"、\r\n     \"改写成待办\"、\"生成引用\"、\"只看结论\"），严格按用户方向处理材料。\r\n  2. 如果用户语音没有明确方向（或只说\"看看\"、\"帮我理解一下\"、空语音），\r\n     按下列通用框架总结材料：\r\n       · 主题与核心结论（1-2 句）\r\n       · 关键论点与数据（带原文引用）\r\n       · 作者立场或营销点（如有）\r\n       · 参考价值点评\r\n  3. 保留 Markdown 格式 · 原文中的 ![](...) 图片占位原样输出\r\n  4. 默认篇幅 300-600 字 · 用户要求详细时可放宽 · 要求简短则压缩\r\n\r\n输出约束：\r\n  · 直接给最终正文 · 不加前言解释 · 不输出 JSON 结构\r\n  · 不要使用列表破折号 \"-\" 或星号 \"*\" · 用中文句号/分号/数字编号组织";
    }
}
