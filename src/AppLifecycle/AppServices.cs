using System.Net.Http;
using PeldeNor.Account;
using PeldeNor.Calendar;
using PeldeNor.Notes;

namespace PeldeNor.AppLifecycle;

/// <summary>
/// The program's shared services, each made once on first use. The notes view model and the
/// calendar store sit on the coordinator's own local stores, so an edit in a view reaches the
/// coordinator's push.
/// </summary>
public static class AppServices
{
    private static readonly object Sync = new();
    private static readonly Lazy<HttpClient> Http = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
    private static AccountSyncCoordinator? _coordinator;
    private static AccountStateStore? _accountState;
    private static NotesViewModel? _notes;
    private static CalendarStore? _calendar;

    public static HttpClient SharedHttp => Http.Value;

    public static AccountSyncCoordinator? Coordinator
    {
        get { lock (Sync) return _coordinator; }
    }

    public static AccountStateStore? AccountState
    {
        get { lock (Sync) return _accountState; }
    }

    public static AccountSyncCoordinator EnsureCoordinator()
    {
        lock (Sync) return _coordinator ??= new AccountSyncCoordinator(SharedHttp);
    }

    public static AccountStateStore EnsureAccountState()
    {
        var coordinator = EnsureCoordinator();
        lock (Sync) return _accountState ??= new AccountStateStore(coordinator);
    }

    public static NotesViewModel SharedNotesViewModel()
    {
        var coordinator = EnsureCoordinator();
        lock (Sync) return _notes ??= new NotesViewModel(coordinator.NotesStore);
    }

    public static CalendarStore SharedCalendarStore()
    {
        var coordinator = EnsureCoordinator();
        lock (Sync) return _calendar ??= new CalendarStore(coordinator.CalendarStore);
    }
}
