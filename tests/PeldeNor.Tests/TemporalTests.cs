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
    }
}
