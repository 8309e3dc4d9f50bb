// Stand-in for the Construction Manager backend: serves /api/v2/auth and the /api/v2/data views
// that the ValneVik Zeit app calls, from seed.json and an in-memory state that each call changes.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ConstructionManager;

public static class Backend
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Builds the server with a fresh state from seed.json; the caller starts it.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var store = new Store(JsonSerializer.Deserialize<Seed>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!);

        app.MapPost("/api/v2/auth", (LoginRequest login, HttpResponse response) =>
        {
            lock (store)
            {
                var user = store.Seed.Users.FirstOrDefault(u =>
                    string.Equals(u.Email, login.Email, StringComparison.OrdinalIgnoreCase) && u.Password == login.Password);
                if (user == null)
                    return Results.Json(new { error = "E-Mail oder Passwort falsch" }, statusCode: 401);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                store.Sessions[token] = user.Id;
                response.Cookies.Append("construction-token", token, new CookieOptions { HttpOnly = true, Path = "/" });
                response.Cookies.Append("construction-refresh", refreshToken, new CookieOptions { HttpOnly = true, Path = "/" });
                return Results.Json(new { token, refreshToken });
            }
        });

        app.MapPost("/api/v2/data", (DataRequest request, HttpRequest http) =>
        {
            lock (store)
            {
                var token = http.Cookies["construction-token"];
                if (token == null || !store.Sessions.TryGetValue(token, out var userId))
                    return Results.Json(new { error = "Nicht angemeldet" }, statusCode: 401);
                return store.Handle(request.View, request.Params, userId);
            }
        });

        return app;
    }
}

public record LoginRequest(string? Email, string? Password);
public record DataRequest(string View, JsonElement Params);

public record User(string Id, string Name, string Email, string Password);
public record Project(string Id, string Name, string? ProjectNumber, string? City);
public record OrgUnit(string Id, string? ParentId, string Name, string? FullName, string? City, string? Type, int? OrgType);
public record Auftrag(string Id, string Auftragsnummer, string Titel, string Status, string KundeName,
    int? SollMin, string? GeplantStart, string? GeplantEnde);

public class Notification
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Body { get; set; }
    public string? Context { get; set; }
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
}

public record Seed(Dictionary<string, bool> Modus, List<User> Users, List<Project> Projects,
    List<OrgUnit> OrgUnits, List<Auftrag> Auftraege, List<Notification> Notifications);

/// <summary>
/// One time entry; its properties serialize to the field names the app reads.
/// </summary>
public class Entry
{
    public string Id { get; set; } = "";
    [JsonIgnore] public string UserId { get; set; } = "";
    [JsonIgnore] public DateTime Start { get; set; }
    [JsonIgnore] public string? AuftragId { get; set; }
    public string Datum { get; set; } = "";
    public string Typ { get; set; } = "arbeit";
    public string? Beginn { get; set; }
    public string? Ende { get; set; }
    public int PauseMinuten { get; set; }
    public int? DauerMinuten { get; set; }
    public string? Status { get; set; }
    public string? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public string? OrgId { get; set; }
    public string? OrgName { get; set; }
    public string? Auftragsnummer { get; set; }
    public string? AuftragTitel { get; set; }
    public string? AuftragKundeName { get; set; }
    public string? Taetigkeit { get; set; }
    public string? SonstigesArt { get; set; }
    public string? FahrtVon { get; set; }
    public string? FahrtNach { get; set; }
    public double? Fahrstrecke { get; set; }
    public string? Kostenstelle { get; set; }
    public string? Notiz { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}

public class Store(Seed seed)
{
    public Seed Seed { get; } = seed;
    public Dictionary<string, string> Sessions { get; } = new();
    private readonly List<Entry> _entries = new();
    private int _nextId;

    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    public IResult Handle(string view, JsonElement p, string userId)
    {
        var user = Seed.Users.First(u => u.Id == userId);
        switch (view)
        {
            case "me":
                return Results.Json(new { id = user.Id, name = user.Name, email = user.Email });
            case "org_settings.modus":
                return Results.Json(Seed.Modus);
            case "zeit.projects":
                return Results.Json(Seed.Projects);
            case "zeit.orgUnits":
                return Results.Json(Seed.OrgUnits);
            case "zeit.auftraegeForUser":
                return Results.Json(Seed.Auftraege.Select(a => new
                {
                    a.Id, a.Auftragsnummer, a.Titel, a.Status, a.KundeName, a.SollMin, a.GeplantStart, a.GeplantEnde,
                    istMin = _entries.Where(e => e.AuftragId == a.Id).Sum(e => e.DauerMinuten ?? 0),
                }));
            case "zeit.stempeln":
                return Results.Json(Stempeln(userId, p));
            case "zeit.status":
            {
                var today = _entries.Where(e => e.UserId == userId && e.Datum == Today).ToList();
                var closed = today.Where(e => e.Beginn != null && e.Ende != null).ToList();
                return Results.Json(new
                {
                    running = Running(userId),
                    today,
                    totalMinutes = closed.Where(e => e.Typ != "pause").Sum(e => e.DauerMinuten ?? 0),
                    totalPause = closed.Where(e => e.Typ == "pause").Sum(e => e.DauerMinuten ?? 0),
                    serverTime = DateTime.Now.ToString("HH:mm:ss"),
                });
            }
            case "zeit.eintraege":
                return Results.Json(_entries
                    .Where(e => e.UserId == Str(p, "userId") && e.Datum == Str(p, "datum"))
                    .OrderBy(e => e.Beginn));
            case "zeit.save":
            {
                var typ = Str(p, "typ");
                if (typ is not ("krank" or "urlaub"))
                    return Results.Json(new { ok = false, error = "Unbekannte Abwesenheit" });
                var entry = new Entry
                {
                    Id = NewId(), UserId = Str(p, "userId") ?? userId, Datum = Str(p, "datum") ?? Today,
                    Typ = typ, Status = Str(p, "status"),
                };
                _entries.Add(entry);
                return Results.Json(new { ok = true, id = entry.Id });
            }
            case "notifications.unreadCount":
                return Results.Json(new { count = Seed.Notifications.Count(n => n.UserId == userId && !n.IsRead) });
            case "notifications.list":
                return Results.Json(Seed.Notifications
                    .Where(n => n.UserId == userId)
                    .OrderByDescending(n => n.CreatedAt)
                    .Take(Int(p, "limit") ?? 20)
                    .Select(n => new { n.Id, n.Title, n.Body, n.Context, n.IsRead }));
            case "notifications.markRead":
            {
                var item = Seed.Notifications.FirstOrDefault(n => n.UserId == userId && n.Id == Str(p, "id"));
                if (item == null) return Results.Json(new { ok = false, error = "Benachrichtigung nicht gefunden" });
                item.IsRead = true;
                return Results.Json(new { ok = true });
            }
            case "notifications.markAllRead":
                foreach (var n in Seed.Notifications.Where(n => n.UserId == userId)) n.IsRead = true;
                return Results.Json(new { ok = true });
            default:
                return Results.Json(new { error = $"Unbekannte View: {view}" }, statusCode: 400);
        }
    }

    private Entry? Running(string userId)
        => _entries.LastOrDefault(e => e.UserId == userId && e.Beginn != null && e.Ende == null);

    /// <summary>
    /// start closes a running entry and opens one; pause closes it and opens a pause; stop closes
    /// it. Pause and stop need a running entry.
    /// </summary>
    private object Stempeln(string userId, JsonElement p)
    {
        var action = Str(p, "action");
        var now = DateTime.Now;
        var running = Running(userId);
        if (action is "pause" or "stop" && running == null)
            return new { ok = false, error = "Keine laufende Zeit" };
        if (action is not ("start" or "pause" or "stop"))
            return new { ok = false, error = $"Unbekannte Aktion: {action}" };

        if (running != null)
        {
            running.Ende = now.ToString("HH:mm:ss");
            running.DauerMinuten = (int)(now - running.Start).TotalMinutes;
        }
        if (action == "stop")
            return new { ok = true, id = running!.Id, message = "Feierabend gestempelt", started = false };

        var entry = new Entry
        {
            Id = NewId(), UserId = userId, Start = now, Datum = now.ToString("yyyy-MM-dd"),
            Beginn = now.ToString("HH:mm:ss"), Status = "offen", Typ = "pause",
        };
        if (action == "start")
        {
            var project = Seed.Projects.FirstOrDefault(x => x.Id == Str(p, "projectId"));
            var org = Seed.OrgUnits.FirstOrDefault(x => x.Id == Str(p, "orgId"));
            var auftrag = Seed.Auftraege.FirstOrDefault(x => x.Id == Str(p, "auftragId"));
            entry.Typ = Str(p, "typ") ?? "arbeit";
            entry.ProjectId = project?.Id;
            entry.ProjectName = project?.Name;
            entry.OrgId = org?.Id;
            entry.OrgName = org?.Name;
            entry.AuftragId = auftrag?.Id;
            entry.Auftragsnummer = auftrag?.Auftragsnummer;
            entry.AuftragTitel = auftrag?.Titel;
            entry.AuftragKundeName = auftrag?.KundeName;
            entry.Taetigkeit = Str(p, "taetigkeit");
            entry.SonstigesArt = Str(p, "sonstigesArt");
            entry.FahrtVon = Str(p, "fahrtVon");
            entry.FahrtNach = Str(p, "fahrtNach");
            entry.Fahrstrecke = Num(p, "fahrstrecke");
            entry.Kostenstelle = Str(p, "kostenstelle");
            entry.Notiz = Str(p, "notiz");
            entry.Latitude = Num(p, "latitude");
            entry.Longitude = Num(p, "longitude");
        }
        _entries.Add(entry);
        var message = action == "pause" ? "Pause gestartet" : running != null ? "Gewechselt" : "Gestartet";
        return new { ok = true, id = entry.Id, message, started = true };
    }

    private string NewId() => $"e-{++_nextId}";

    private static string? Str(JsonElement p, string name)
        => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static double? Num(JsonElement p, string name)
        => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;

    private static int? Int(JsonElement p, string name) => Num(p, name) is { } d ? (int)d : null;
}
