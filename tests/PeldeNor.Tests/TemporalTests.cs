using PeldeNor.QuickEcho;
using Xunit;

namespace PeldeNor.Tests;

public class TemporalTests
{
    [Fact]
    public void AliasNormalizerPassesEveryGoldenCase()
    {
        foreach (var golden in TemporalAliasNormalizer.GoldenCases)
        {
            var result = TemporalAliasNormalizer.Normalize(golden.Input);
            Assert.True(golden.Expected == result.NormalizedText, $"{golden.Name}: {result.NormalizedText}");
            Assert.Equal(golden.Input, result.OriginalText);
            Assert.Equal(golden.Input != golden.Expected, result.Changed);
        }

        // A numeral or 日 that starts an ordinary word is not taken as a day.
        Assert.Equal("下月一起去上海", TemporalAliasNormalizer.Normalize("下个月一起去上海").NormalizedText);
        Assert.Equal("当前日期和以后日程", TemporalAliasNormalizer.Normalize("当前日期和以后日程").NormalizedText);
    }
}
