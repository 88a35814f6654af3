/*
 * Holds the fixed gallery catalogue: a record describing one pet entry and a static list of three
 * profiles, each keyed by a loadout option. Lookups compare loadouts by RawValue. A loadout with
 * no matching entry falls back to the first profile, so callers never receive null.
 */
using System.Collections.Generic;
using System.Linq;

namespace PeldeNor.Pet
{
    /// <summary>
    /// One catalogue entry of the pet gallery: identity, descriptive texts and lore lines.
    /// </summary>
    public sealed record PetDexProfile(
        PetLoadoutOption Loadout,
        string DisplayName,
        string DisplayNameEn,
        string Subtitle,
        string PortraitName,
        string Summary,
        string Habitat,
        string Personality,
        string SignatureMove,
        string DeploymentHint,
        IReadOnlyList<PetDexStatLine> Lore);

    /// <summary>
    /// Static catalogue of the three available pets.
    /// </summary>
    public static class PetDexContent
    {
        /// <summary>
        /// Shared titles for the three lore lines, so every profile labels its rhythm, skill and
        /// location rows with the same text.
        /// </summary>
        private const string LoreRhythm = "节奏";
        private const string LoreSkill = "擅长";
        private const string LoreLocation = "建议位置";

        /// <summary>
        /// Scans the profiles comparing RawValue rather than the option objects themselves. An
        /// unmatched loadout yields Profiles[0], the penguin entry, so this never returns null as
        /// long as the list stays non-empty.
        /// </summary>
        public static PetDexProfile ProfileFor(PetLoadoutOption loadout) =>
            Profiles.FirstOrDefault(p => p.Loadout.RawValue == loadout.RawValue) ?? Profiles[0];

        /// <summary>
        /// Built once by the static initializer. List order is the gallery's tile order and also
        /// decides which entry ProfileFor falls back to.
        /// </summary>
        public static IReadOnlyList<PetDexProfile> Profiles { get; } = new[]
        {
            new PetDexProfile(
                PetLoadoutOption.PenguinPaopao, "泡泡", "PAOPAO", "冷静值守的极地记录员", "penguin",
                "泡泡擅长把桌面上的嘈杂节奏压平，适合长时间专注记录与收束信息。", "偏爱屏幕边缘和留白区域，适合稳态工作流。",
                "克制、稳定、先观察后出手。", "静音巡航：在你长时间处理任务时保持低干扰陪伴。", "需要持续陪跑、想少被打断时，优先让泡泡上线。",
                new[]
                {
                    new PetDexStatLine(LoreRhythm, "慢热但持续"),
                    new PetDexStatLine(LoreSkill, "长时专注与静态陪伴"),
                    new PetDexStatLine(LoreLocation, "侧边或底部角落")
                }),
            new PetDexProfile(
                PetLoadoutOption.CatBaobao, "包包", "BAOBAO", "懒得挪窝的聪明军师", "baobao",
                "包包话不多、也懒得动，但盯你盯得最紧。嘴上装作不在意，眼神却早跟着你下一步动作。", "喜欢窝在角落和边缘，不爱被打扰，非必要不挪窝。",
                "傲娇、聪明、懒得动。", "冷眼一瞥：用一个不屑的表情提醒你该处理哪件事。", "想要一个懂你又不聒噪的安静陪伴时最合适。",
                new[]
                {
                    new PetDexStatLine(LoreRhythm, "慢条斯理"),
                    new PetDexStatLine(LoreSkill, "看穿你真正想做的事"),
                    new PetDexStatLine(LoreLocation, "角落或屏幕边缘的稳定位置")
                }),
            new PetDexProfile(
                PetLoadoutOption.DogBaobao, "饱饱", "BAOBAO", "高存在感的行动督办员", "shiba",
                "饱饱更适合推进动作和强提醒，能把待办、节奏和执行感抬起来。", "偏爱可见度更高的位置，方便你随时注意到当前状态。",
                "直接、热情、推动力强。", "行动催化：把观望状态推到开始执行。", "当你要清 todo、推进日程或强制进入执行态时更有效。",
                new[]
                {
                    new PetDexStatLine(LoreRhythm, "积极推进"),
                    new PetDexStatLine(LoreSkill, "待办执行与提醒"),
                    new PetDexStatLine(LoreLocation, "屏幕中央偏下或高可见区域")
                })
        };
    }
}
