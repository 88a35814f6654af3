/*
 * Picks the prompt for the add-to-schedule (scene2) chain. Bundle text is used when it is not
 * null. Otherwise the hardcoded local text is used, but only in LocalHardcoded fallback mode. Any
 * other mode returns empty text tagged "missing_scene2_prompt".
 */
namespace PeldeNor.QuickEcho
{
    /// <summary>加入日程链路 Prompt 权威收口。</summary>
    public static class QuickEchoScene2PromptAuthority
    {
        public const string LocalDevFallbackVersion = "win_scene2_local_fallback_r112_v2";

        public static QuickEchoPromptSelection Resolve(Scene2FallbackMode fallbackMode, PromptBundleStore? store = null)
        {
            var bundles = store ?? PromptBundleStore.Shared;
            var text = bundles.Scene2PromptText();
            if (text != null)
            {
                return new QuickEchoPromptSelection(text, bundles.Scene2PromptVersion(), "bundle_scene2");
            }
            if (fallbackMode == Scene2FallbackMode.LocalHardcoded)
            {
                return new QuickEchoPromptSelection(LocalDevFallbackText(), LocalDevFallbackVersion, "local_fallback_dev");
            }
            // Callers must check the source or the empty text. The version still comes from the
            // bundle, even though no prompt text was found.
            return new QuickEchoPromptSelection(string.Empty, bundles.Scene2PromptVersion(), "missing_scene2_prompt");
        }

        /// <summary>
        /// The lines are joined with "\n", while the general echo fallback embeds "\r\n".
        /// </summary>
        public static string LocalDevFallbackText() => string.Join("\n", new[]
        {
            "你当前处理的是加入日程 voice scene2，不是普通问答。",
            "你必须通过工具调用完成动作，不要输出普通文本。",
            "只允许使用 read_notes_snapshot、read_calendar_snapshot、calendar_create、todo_create、schedule_batch_plan。",
            "最终必须且只能调用一个终态工具：calendar_create、todo_create、schedule_batch_plan 其一。",
            "运行时上下文已经给出当前时间、时区以及相对日期映射表；你必须直接使用，不得再自行重算。",
            "如果 expanded text 已经展开单次相对日期，日期真相优先认 expanded text。",
            "如果原句包含 每，则保留 recurrence 语义，不要把周期句展开成一次性日期。",
            "原始文本只用于补充 凌晨、上午、下午、晚上、全天 这类时段词。",
            "同一句里两个或以上安排项，必须调用 schedule_batch_plan，一次性给出 items 数组。",
            "schedule_batch_plan.items 必须按原句顺序输出，每项都要带 targetKind 和 title。",
            "如果 runtime context 已给出相对日期映射表，必须直接按表使用，不要自己重新计算。"
        });
    }
}
