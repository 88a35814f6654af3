using PeldeNor.Account;
using PeldeNor.Localization;
using PeldeNor.Network;
using PeldeNor.Util;
using Xunit;

namespace PeldeNor.Tests;

[Collection("backend")]
public class SettingsTests(BackendFixture backend)
{
    [Fact]
    public void LanguageChoiceSwitchesTextsAndIsKept()
    {
        var raised = 0;
        Action onChange = () => raised++;
        AppL10n.PreferredChanged += onChange;
        try
        {
            AppL10n.Preferred = AppLanguage.En;
            Assert.Equal("Notes", AppL10n.Tr("notes.header"));
            AppL10n.Preferred = AppLanguage.Ko;
            Assert.Equal("노트", AppL10n.Tr("notes.header"));
            // A key only the Chinese table holds falls back to it; an unknown key shows itself.
            Assert.Equal("跟随系统 · System", AppL10n.Tr("settings.language.system"));
            Assert.Equal("no.such.key", AppL10n.Tr("no.such.key"));
            AppL10n.Preferred = AppLanguage.ZhHans;
            Assert.Equal("笔记", AppL10n.Tr("notes.header"));
            Assert.Equal(3, raised);

            var saved = Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "preferredAppLanguage.txt", SearchOption.AllDirectories);
            Assert.Equal("ZhHans", File.ReadAllText(Assert.Single(saved)));
        }
        finally
        {
            AppL10n.PreferredChanged -= onChange;
        }
    }

    [Fact]
    public void ThemeAndStandardFontStoresKeepTheirValueAndRaiseOnChange()
    {
        var themes = new List<string>();
        var fonts = new List<bool>();
        GlobalThemeStore.Changed += themes.Add;
        StandardFontStore.Changed += fonts.Add;
        GlobalThemeStore.SetTheme("light");
        GlobalThemeStore.SetTheme("light");
        GlobalThemeStore.SetTheme("sepia");
        StandardFontStore.SetStandardFont(true);
        StandardFontStore.SetStandardFont(true);
        GlobalThemeStore.Changed -= themes.Add;
        StandardFontStore.Changed -= fonts.Add;

        Assert.Equal(new[] { "light", "dark" }, themes);
        Assert.Equal("dark", GlobalThemeStore.Current);
        Assert.Equal(new[] { true }, fonts);
        Assert.True(StandardFontStore.Enabled);
    }

    [Fact]
    public async Task QuickEchoSettingsRoundTrip()
    {
        var coordinator = new AccountSyncCoordinator(backend.Http, backend.BaseUrl, new AccountSessionStore(Path.Combine(TestEnvironment.TempDir(), "s.json")));
        var api = new ApiClient(backend.Http, backend.BaseUrl, () => coordinator.Session.AccessTokenOrNull);
        var signedOut = await Assert.ThrowsAsync<ApiError>(() => api.GetQuickEchoSettingsAsync());
        Assert.Equal(ApiErrorKind.AuthRequired, signedOut.Kind);

        await AccountTests.RegisterAsync(backend, coordinator);
        Assert.Equal(new QuickEchoUserSettings("en", "", "", ""), await api.GetQuickEchoSettingsAsync());
        var saved = await api.PutQuickEchoSettingsAsync("zh", "三点摘要", "", "行动项");
        Assert.Equal(new QuickEchoUserSettings("zh", "三点摘要", "", "行动项"), saved);
        Assert.Equal(saved, await api.GetQuickEchoSettingsAsync());
    }
}
