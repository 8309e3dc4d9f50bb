/*
 * Runs the app's services end to end against the backend that BackendFixture hosts for the
 * "backend" collection, mostly signing in through BackendFixture.LoginAsync and then checking the
 * models that ZeitService and NotificationService build from the replies. The backend keeps its
 * state for the whole collection, so what one test stamps or marks stays visible to later tests
 * that sign in as the same user. Anna is used by three tests and Ben by two, so their assertions
 * are written to hold whatever ran before them.
 */
using ValneVik.Zeit.Models;
using ValneVik.Zeit.Services;
using Xunit;

namespace ValneVik.Zeit.Tests;

/// <summary>
/// One test a job, through ApiService with ZeitService or NotificationService as MainViewModel
/// joins them, against the backend stand-in. Each job uses its own user, so their states don't mix.
/// </summary>
[Collection("backend")]
public class JobTests
{
    /// <summary>
    /// Same yyyy-MM-dd form as the Datum the backend stores, so it can be passed straight to
    /// GetEntriesAsync.
    /// </summary>
    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    [Fact]
    public async Task Login_GivesTokens_RefusesWrongPassword_AndSavedTokensSignInAgain()
    {
        var api = new ApiService();
        var (success, error) = await api.LoginAsync("anna@valnevik.test", "anna-pass");
        Assert.True(success, error);
        Assert.False(string.IsNullOrEmpty(api.Token));
        Assert.False(string.IsNullOrEmpty(api.RefreshToken));

        // A separate client, so the failed attempt cannot touch the tokens held by api; the error
        // text is the server's own message.
        var (wrongOk, wrongError) = await new ApiService().LoginAsync("anna@valnevik.test", "falsch");
        Assert.False(wrongOk);
        Assert.Equal("E-Mail oder Passwort falsch", wrongError);

        // Auto-login: a new client given the saved tokens
        var restored = new ApiService();
        // No LoginAsync on this client, so a successful GetMeAsync shows that the saved token pair
        // alone restores the session.
        restored.SetTokens(api.Token!, api.RefreshToken!);
        var me = await new ZeitService(restored).GetMeAsync();
        Assert.Equal("u-anna", me.Id);
        Assert.Equal("Anna Berger", me.Name);
    }

    [Fact]
    public async Task Clock_StartPauseStop()
    {
        var (_, zeit, _) = await BackendFixture.LoginAsync("anna");

        // Projekt maps to the typ "arbeit", and "a-dach" is the seed order whose number, title and
        // customer are checked below.
        var started = await zeit.StempelnAsync("start", StempelCategory.Projekt.ToTyp(),
            auftragId: "a-dach", taetigkeit: "Dach");
        Assert.True(started.Ok);
        Assert.Null(started.Error);
        Assert.True(started.Started);
        var status = await zeit.GetStatusAsync();
        Assert.Equal(started.Id, status.Running!.Id);
        Assert.Equal("arbeit", status.Running.Typ);
        Assert.Equal("A-1001", status.Running.AuftragNummer);
        Assert.Equal("Dachrinne erneuern", status.Running.AuftragTitel);
        Assert.Equal("Familie Ohlsen", status.Running.AuftragKundeName);
        Assert.Equal("Dach", status.Running.Taetigkeit);
        Assert.Matches(@"^\d\d:\d\d:\d\d$", status.ServerTime);

        // Pause closes the work entry and opens a pause entry, so the running entry's Typ switches
        // to "pause".
        Assert.True((await zeit.StempelnAsync("pause")).Ok);
        Assert.Equal("pause", (await zeit.GetStatusAsync()).Running!.Typ);

        Assert.True((await zeit.StempelnAsync("stop")).Ok);
        status = await zeit.GetStatusAsync();
        Assert.Null(status.Running);
        // Today also holds the closed pause entry, so the single match is picked by Id and not by
        // count.
        var work = Assert.Single(status.Today, e => e.Id == started.Id);
        Assert.NotNull(work.Ende);
        // The entry has an order but no project, so DisplayName is built from the order number,
        // title and customer.
        Assert.Equal("A-1001 Dachrinne erneuern · Familie Ohlsen", work.DisplayName);

        // With nothing running, the refusal comes back as Ok false with an error text rather than
        // as an exception.
        var refused = await zeit.StempelnAsync("pause");
        Assert.False(refused.Ok);
        Assert.Equal("Keine laufende Zeit", refused.Error);
    }

    [Fact]
    public async Task Absence_MarkedKrank_StandsInToday()
    {
        var (_, zeit, userId) = await BackendFixture.LoginAsync("ben");

        await zeit.MarkAbsenceAsync("krank", userId);

        var status = await zeit.GetStatusAsync();
        // The absence entry has no Beginn, so it never counts as running.
        Assert.Null(status.Running);
        // The backend copies status from the request, so "offen" here is what MarkAbsenceAsync
        // sends.
        Assert.Contains(status.Today, e => e.Typ == "krank" && e.Status == "offen");
    }

    [Fact]
    public async Task Entries_OfADate()
    {
        var (_, zeit, userId) = await BackendFixture.LoginAsync("carla");
        await zeit.StempelnAsync("start", StempelCategory.Fahrt.ToTyp(), projectId: "p-halle",
            fahrtVon: "Lager", fahrtNach: "Hafen", fahrstrecke: 12.5);
        await zeit.StempelnAsync("stop");

        // Assert.Single holds only while no other test stamps as carla; stop closes the trip and
        // opens nothing new.
        var entry = Assert.Single(await zeit.GetEntriesAsync(Today, userId));
        Assert.Equal("fahrt", entry.Typ);
        Assert.Equal("Lagerhalle Hafenstraße", entry.ProjectName);
        Assert.Equal(12.5, entry.Fahrstrecke);

        Assert.Empty(await zeit.GetEntriesAsync(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), userId));
    }

    [Fact]
    public async Task Lookups_ProjectsOrgUnitsModusAuftraege()
    {
        var (_, zeit, _) = await BackendFixture.LoginAsync("ben");

        var projects = await zeit.GetProjectsAsync();
        Assert.Contains(projects, p => p.Id == "p-kita" && p.Name == "Neubau Kita Sonnenhof" && p.City == "Bremen");

        var units = await zeit.GetOrgUnitsAsync();
        Assert.Null(units.Single(u => u.Id == "o-firma").ParentId);
        var verwaltung = units.Single(u => u.Id == "o-verwaltung");
        Assert.Equal("o-firma", verwaltung.ParentId);
        Assert.Equal(3, verwaltung.OrgType);

        // Compare with the (true, false) that the same call gives without a session.
        Assert.Equal((true, true), await zeit.GetOrgModusAsync());

        var dach = (await zeit.GetAuftraegeAsync()).Single(a => a.Id == "a-dach");
        // An em dash separates number and title here, unlike the plain space in
        // TodayEntry.DisplayName.
        Assert.Equal("A-1001 — Dachrinne erneuern · Familie Ohlsen", dach.DisplayLabel);
        Assert.Equal(480, dach.SollMin);
        Assert.Equal("2026-12-10", dach.GeplantStart);
    }

    [Fact]
    public async Task Notifications_CountListMarkOneAndAllRead()
    {
        var (api, _, _) = await BackendFixture.LoginAsync("anna");
        var notif = new NotificationService(api);

        Assert.Equal(2, await notif.GetUnreadCountAsync());
        var list = await notif.GetListAsync(20);
        // Newest first by creation time, which is not the order of the ids.
        Assert.Equal(["n-3", "n-1", "n-2"], list.Select(n => n.Id));
        Assert.Equal("Neubau Kita Sonnenhof", list[0].Context);
        Assert.True(list[2].IsRead);
        // The limit caps the list; with 1 only the newest item comes back.
        Assert.Single(await notif.GetListAsync(1));

        // Marking changes the shared backend state, so these counts assume no earlier test marked
        // anna's notifications.
        await notif.MarkReadAsync("n-3");
        Assert.Equal(1, await notif.GetUnreadCountAsync());
        Assert.True((await notif.GetListAsync(20))[0].IsRead);

        await notif.MarkAllReadAsync();
        Assert.Equal(0, await notif.GetUnreadCountAsync());
    }

    [Fact]
    public async Task WithoutSession_CallsFail_AndTheLenientOnesFallBack()
    {
        var api = new ApiService();

        // A strict call without a session throws, carrying the status in Message and the server's
        // error text in ResponseBody.
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ZeitService(api).GetStatusAsync());
        Assert.Equal("HTTP 401", ex.Message);
        Assert.Contains("Nicht angemeldet", ex.ResponseBody);
        // The lenient calls swallow the same 401, giving the fallback (true, false) and a count of
        // 0.
        Assert.Equal((true, false), await new ZeitService(api).GetOrgModusAsync());
        Assert.Equal(0, await new NotificationService(api).GetUnreadCountAsync());
    }
}
