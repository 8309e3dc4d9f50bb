/*
 * Checks the model rules and JSON readers directly, without the backend fixture: which field a
 * display name or label falls back to, the hour strings, how WorkerStatus and StempelCategory map
 * to server strings, and what the lenient readers give for missing, null or wrongly typed fields.
 */
using System.Text.Json;
using ValneVik.Zeit.Models;
using ValneVik.Zeit.Services;
using Xunit;

namespace ValneVik.Zeit.Tests;

/// <summary>
/// The rules the jobs rest on: list names, labels, status and category strings, and the lenient
/// readers that map the server's replies.
/// </summary>
public class RuleTests
{
    [Fact]
    public void TodayEntry_DisplayName_FollowsItsPrecedence()
    {
        // ProjectName wins over both the order and the org unit.
        Assert.Equal("Kita", new TodayEntry { ProjectName = "Kita", AuftragNummer = "A-7", OrgName = "Lager" }.DisplayName);
        Assert.Equal("A-7 Dach · Ohlsen", new TodayEntry { AuftragNummer = "A-7", AuftragTitel = "Dach", AuftragKundeName = "Ohlsen", OrgName = "Lager" }.DisplayName);
        Assert.Equal("A-7", new TodayEntry { AuftragNummer = "A-7", AuftragTitel = "" }.DisplayName);
        // An empty ProjectName counts as missing, so the org unit is used.
        Assert.Equal("Lager", new TodayEntry { ProjectName = "", OrgName = "Lager", Taetigkeit = "Rohbau" }.DisplayName);
        Assert.Equal("Rohbau", new TodayEntry { Taetigkeit = "Rohbau", FahrtVon = "Lager" }.DisplayName);
        // A trip start without a destination shows "?" for the missing end.
        Assert.Equal("Lager → ?", new TodayEntry { FahrtVon = "Lager" }.DisplayName);
        Assert.Equal("", new TodayEntry().DisplayName);
    }

    [Fact]
    public void AuftragOption_LabelAndHours()
    {
        Assert.Equal("(ohne Titel)", new AuftragOption().DisplayLabel);
        Assert.Equal("A-1 · Meyer", new AuftragOption { Auftragsnummer = "A-1", KundeName = "Meyer" }.DisplayLabel);
        Assert.Equal("Bad", new AuftragOption { Auftragsnummer = "", Titel = "Bad" }.DisplayLabel);

        Assert.Equal("", new AuftragOption().SollMinHours);
        // 90 minutes give 1.5 hours, written with a comma and one decimal.
        Assert.Equal("1,5h", new AuftragOption { SollMin = 90 }.SollMinHours);
        // An unset IstMin gives "0,0h", while an unset SollMin gives an empty string.
        Assert.Equal("0,0h", new AuftragOption().IstMinHours);
    }

    [Fact]
    public void WorkerStatus_ApiStringRoundTrip()
    {
        foreach (var status in Enum.GetValues<WorkerStatus>())
            Assert.Equal(status, WorkerStatusHelper.FromApiString(status.ToApiString()));
        // Unknown strings and null both fall back to NichtGestartet.
        Assert.Equal(WorkerStatus.NichtGestartet, WorkerStatusHelper.FromApiString("Krank"));
        Assert.Equal(WorkerStatus.NichtGestartet, WorkerStatusHelper.FromApiString(null));
        Assert.Equal("Nicht gestartet", WorkerStatus.NichtGestartet.Label());
    }

    [Fact]
    public void CategoryHelper_ToTyp()
    {
        Assert.Equal(["arbeit", "buero", "homeoffice", "fahrt", "geraete", "sonstiges"],
            Enum.GetValues<StempelCategory>().Select(c => c.ToTyp()));
        // Projekt's typ is the one a running entry without typ defaults to.
        Assert.Equal(new RunningEntry().Typ, StempelCategory.Projekt.ToTyp());
        // An undefined enum value falls back to "arbeit".
        Assert.Equal("arbeit", ((StempelCategory)99).ToTyp());
    }

    [Fact]
    public void LenientReaders_MissingOrWronglyTypedFields()
    {
        var el = JsonDocument.Parse("""{"s":"x","n":7,"f":1.5,"nul":null,"txt":"7"}""").RootElement;

        Assert.Equal("x", el.GetStringOrNull("s"));
        Assert.Null(el.GetStringOrNull("n"));
        Assert.Null(el.GetStringOrNull("nul"));
        Assert.Null(el.GetStringOrNull("missing"));

        Assert.Equal(7, el.GetIntOrDefault("n"));
        // A number sent as a string is not parsed; the given default is returned.
        Assert.Equal(3, el.GetIntOrDefault("txt", 3));
        Assert.Equal(0, el.GetIntOrDefault("missing"));
        // A fractional number throws instead of falling back to the default.
        Assert.Throws<FormatException>(() => el.GetIntOrDefault("f"));

        Assert.Equal(7, el.GetIntOrNull("n"));
        Assert.Null(el.GetIntOrNull("nul"));

        Assert.Equal(1.5, el.GetDoubleOrNull("f"));
        Assert.Null(el.GetDoubleOrNull("txt"));
    }
}
