using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using PeldeNor.Dictation;
using PeldeNor.Home;
using PeldeNor.Home.Onboarding;
using PeldeNor.Pet;
using PeldeNor.TerminalRemote;
using Xunit;

namespace PeldeNor.Tests;

public class HomePetTerminalTests
{
    [Fact]
    public void TabChoiceIsKeptAcrossRuns()
    {
        var first = new HomeTabSwitcher();
        first.Switch(HomeTab.Terminal);
        var changes = new List<string?>();
        first.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        first.Switch(HomeTab.Notes);
        first.Switch(HomeTab.Notes);
        Assert.Equal(new[] { nameof(HomeTabSwitcher.CurrentTab) }, changes);
        Assert.Equal(HomeTab.Notes, new HomeTabSwitcher().CurrentTab);
        Assert.Equal(HomeTab.Calendar, new HomeTabSwitcher(() => "no-such-tab", _ => { }).CurrentTab);
    }

    [Fact]
    public void SettingsRequestReachesTheShellAndIsConsumedOnce()
    {
        var nav = HomeNavigationCoordinator.Shared;
        var requests = new List<HomeNavigationRequest>();
        EventHandler<HomeNavigationRequest> onRequest = (_, r) => requests.Add(r);
        nav.NavigationRequested += onRequest;
        nav.ShowSettingsQuickEcho();
        nav.NavigationRequested -= onRequest;

        Assert.Equal(new HomeNavigationRequest(HomeTab.Settings, HomeSettingsFocusTarget.QuickEcho), Assert.Single(requests));
        Assert.Equal(HomeSettingsFocusTarget.QuickEcho, nav.PendingSettingsFocus);
        Assert.Equal(HomeSettingsFocusTarget.QuickEcho, nav.ConsumePendingSettingsFocus());
        Assert.Null(nav.ConsumePendingSettingsFocus());
    }

    [Fact]
    public void OnboardingWalksItsSequenceAndIsSavedPerAccount()
    {
        var onboarding = new OnboardingCoordinator();
        onboarding.Bind("acct-" + Guid.NewGuid().ToString("N"));
        onboarding.Restart();
        Assert.Equal(OnboardingStep.Welcome, onboarding.CurrentStep);
        onboarding.Next();
        onboarding.Skip();
        Assert.Equal(OnboardingStep.HotkeyDemo, onboarding.CurrentStep);
        var account = "acct-" + Guid.NewGuid().ToString("N");

        // Another account starts from the beginning; coming back reloads this one's progress.
        var id = GetBound(onboarding);
        onboarding.Bind(account);
        Assert.Equal(OnboardingStep.Welcome, onboarding.CurrentStep);
        var reloaded = new OnboardingCoordinator();
        reloaded.Bind(id);
        Assert.Equal(OnboardingStep.HotkeyDemo, reloaded.CurrentStep);

        while (!reloaded.IsFinished) reloaded.Next();
        Assert.Equal(OnboardingStep.Completion, reloaded.CurrentStep);
        reloaded.Restart();
        Assert.False(reloaded.IsFinished);
        reloaded.FinishNow();
        Assert.True(reloaded.IsFinished);
    }

    private static string GetBound(OnboardingCoordinator c) =>
        (string)typeof(OnboardingCoordinator).GetField("_boundAccountId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(c)!;

    [Fact]
    public void PetFollowsTheRecordingBus()
    {
        var bus = new RecordingLifecycleBus();
        using var pet = new PetStateController(bus);
        pet.Start();
        pet.MarkPreparing();
        Assert.Equal(PetState.Preparing, pet.State);
        bus.Emit(new RecordingStartedEvent(new RecordingStartedPayload("t", "r", 1, 0, "test", "")));
        Assert.Equal(PetState.Recording, pet.State);
        bus.Emit(new RecordingStoppedEvent(new RecordingStoppedPayload("t", "r", 1, 0, 100, "user", "")));
        Assert.Equal(PetState.Thinking, pet.State);
        bus.Emit(new AbortEvent(new AbortPayload("t", "r", "user_cancel", 0, "")));
        Assert.Equal(PetState.Idle, pet.State);
        bus.Emit(new RecordingStartedEvent(new RecordingStartedPayload("t2", "r2", 2, 0, "test", "")));
        bus.Emit(new TextInsertedEvent(new TextInsertedPayload("r2", "t2", 3, "", 0, "")));
        Assert.Equal(PetState.Celebrating, pet.State);
    }

    [Fact]
    public void PlacementShowsThePetAndHidingEndsPlacement()
    {
        var visibility = PetVisibilityStore.Shared;
        var placement = PetPlacementStore.Shared;
        visibility.IsPetVisible = false;
        placement.SetPlacementMode(true);
        Assert.True(visibility.IsPetVisible);
        Assert.True(placement.IsPlacementMode);
        placement.ResetForHidden();
        Assert.False(placement.IsPlacementMode);
        Assert.True(visibility.IsPetVisible);

        visibility.SelectedLoadout = PetLoadoutOption.FromRawValue(PetLoadoutOption.All[^1].RawValue);
        Assert.Equal(PetLoadoutOption.All[^1].RawValue, new PetVisibilityStore().SelectedLoadout.RawValue);
        Assert.Equal(PetLoadoutOption.All[0].RawValue, PetLoadoutOption.FromRawValue(null).RawValue);
    }

    [Fact]
    public void TerminalBridgeSealsForThePeerAndRefusesBadCalls()
    {
        var bridge = new TerminalRemoteSecureBridge();
        var identity = bridge.Invoke("generateOrLoadIdentity", Array.Empty<string>());
        Assert.True(identity.Ok, identity.Error);
        var ownPub = Convert.FromBase64String((string)identity.Result!.GetType().GetProperty("pubB64")!.GetValue(identity.Result)!);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(ownPub)).ToLowerInvariant(),
            bridge.Invoke("fingerprintOf", new[] { Convert.ToBase64String(ownPub) }).Result);

        // The console's side of the exchange, done here with the same primitives.
        var peer = new X25519PrivateKeyParameters(new SecureRandom());
        var session = (string)bridge.Invoke("deriveSession", new[] { Convert.ToBase64String(peer.GeneratePublicKey().GetEncoded()) }).Result!;
        var agreement = new X25519Agreement();
        agreement.Init(peer);
        var shared = new byte[32];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(ownPub, 0), shared, 0);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Array.Empty<byte>(), Encoding.UTF8.GetBytes("tr-e2e-v1"));

        var sealedB64 = (string)bridge.Invoke("seal", new[] { session, "ls -la" }).Result!;
        var raw = Convert.FromBase64String(sealedB64);
        var plain = new byte[raw.Length - 28];
        using (var aes = new AesGcm(key, 16)) aes.Decrypt(raw[..12], raw[12..^16], raw[^16..], plain);
        Assert.Equal("ls -la", Encoding.UTF8.GetString(plain));
        Assert.Equal("ls -la", bridge.Invoke("open", new[] { session, sealedB64 }).Result);

        raw[15] ^= 1;
        Assert.False(bridge.Invoke("open", new[] { session, Convert.ToBase64String(raw) }).Ok);
        Assert.Equal("no_session", bridge.Invoke("seal", new[] { "unknown", "x" }).Error);
        Assert.Equal("missing_arg", bridge.Invoke("open", new[] { session }).Error);
        Assert.Equal("unknown_method", bridge.Invoke("format", Array.Empty<string>()).Error);
        Assert.Equal("peer_pubkey_not_32b", bridge.Invoke("deriveSession", new[] { Convert.ToBase64String(new byte[8]) }).Error);
    }
}
