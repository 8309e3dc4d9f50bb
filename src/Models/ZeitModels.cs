using System;
using System.Collections.Generic;

namespace ValneVik.Zeit.Models
{
    public record MeResult
    {
        public string? Id { get; init; }
        public string? Name { get; init; }
        public string? Email { get; init; }
    }

    /// <summary>
    /// The defaults match the fallbacks in GetStatusAsync, so a record created without the service
    /// gets the same values.
    /// </summary>
    public record RunningEntry
    {
        public string Id { get; init; } = "";
        public string? ProjectId { get; init; }
        public string? OrgId { get; init; }
        public string? ProjectName { get; init; }
        public string? OrgName { get; init; }
        public string? AuftragNummer { get; init; }
        public string? AuftragTitel { get; init; }
        public string? AuftragKundeName { get; init; }
        public string Beginn { get; init; } = "";
        public string Typ { get; init; } = "arbeit";
        public string? Datum { get; init; }
        public string? Taetigkeit { get; init; }
        public string? FahrtVon { get; init; }
        public string? FahrtNach { get; init; }
    }

    public record TodayEntry
    {
        public string Id { get; init; } = "";
        public string? ProjectId { get; init; }
        public string? OrgId { get; init; }
        public string? ProjectName { get; init; }
        public string? OrgName { get; init; }
        public string? AuftragNummer { get; init; }
        public string? AuftragTitel { get; init; }
        public string? AuftragKundeName { get; init; }
        /// <summary>
        /// Defaults to "", unlike RunningEntry.Typ, so an entry with no type is not taken for
        /// "arbeit".
        /// </summary>
        public string Typ { get; init; } = "";
        public string? Beginn { get; init; }
        public string? Ende { get; init; }
        /// <summary>
        /// PauseMinuten is 0 when absent, but DauerMinuten stays null, for example for an entry
        /// without an end time.
        /// </summary>
        public int PauseMinuten { get; init; }
        public int? DauerMinuten { get; init; }
        public string? Status { get; init; }
        public string? Taetigkeit { get; init; }
        public string? FahrtVon { get; init; }
        public string? FahrtNach { get; init; }
        public double? Fahrstrecke { get; init; }
        public string? SonstigesArt { get; init; }
        public string? Notiz { get; init; }
    }

    /// <summary>
    /// Today starts as an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public record ZeitStatus
    {
        public RunningEntry? Running { get; init; }
        public List<TodayEntry> Today { get; init; } = new();
        public int TotalMinutes { get; init; }
        public int TotalPause { get; init; }
        public string? ServerTime { get; init; }
    }

    public record StempelResult
    {
        public bool Ok { get; init; }
        public string? Id { get; init; }
        public string? Message { get; init; }
        public string? Error { get; init; }
        public string? GeofenceWarning { get; init; }
        /// <summary>
        /// null means the server did not say whether an entry was started. It is not the same as
        /// false.
        /// </summary>
        public bool? Started { get; init; }
        public List<string>? Warnings { get; init; }
    }

    public record AuftragOption
    {
        public string Id { get; init; } = "";
        public string? Auftragsnummer { get; init; }
        public string? Titel { get; init; }
        public string? Status { get; init; }
        public string? KundeName { get; init; }
        public int? SollMin { get; init; }
        public int IstMin { get; init; }
        public string? GeplantStart { get; init; }
        public string? GeplantEnde { get; init; }
    }

    // Ein einzelner Zeiteintrag aus der Tabelle "Meine Zeit" — öffentlich,
    // weil die ZeitCalendarPage (Code-behind) sie in ComboBox-Items lesen muss.
    public class EntryItem
    {
        public string Id { get; set; } = "";
        public string? ProjectId { get; set; }
        public string? OrgId { get; set; }
        public string? ProjectName { get; set; }
        public string? OrgName { get; set; }
        public string? AuftragNummer { get; set; }
        public string? AuftragKundeName { get; set; }
        public string? AuftragTitel { get; set; }
        public string Typ { get; set; } = "";
        public string Beginn { get; set; } = "";
        public string Ende { get; set; } = "";
        public int PauseMinuten { get; set; }
        public string? Status { get; set; }
        public string? Taetigkeit { get; set; }
        public string? FahrtVon { get; set; }
        public string? FahrtNach { get; set; }
        public double? FahrstreckeKm { get; set; }
        public string? SonstigesArt { get; set; }
        public string? Notiz { get; set; }
        public string? Datum { get; set; }

        /// <summary>
        /// Turns nulls into "" for Beginn, Ende and Datum so bound text fields never show null.
        /// With no datum, Datum is "" rather than null.
        /// </summary>
        public static EntryItem FromTyped(TodayEntry t, string? datum = null) => new EntryItem
        {
            Id = t.Id, ProjectId = t.ProjectId, OrgId = t.OrgId,
            ProjectName = t.ProjectName, OrgName = t.OrgName,
            AuftragNummer = t.AuftragNummer, AuftragKundeName = t.AuftragKundeName,
            AuftragTitel = t.AuftragTitel, Typ = t.Typ,
            Beginn = t.Beginn ?? "", Ende = t.Ende ?? "",
            PauseMinuten = t.PauseMinuten, Status = t.Status, Taetigkeit = t.Taetigkeit,
            FahrtVon = t.FahrtVon, FahrtNach = t.FahrtNach,
            FahrstreckeKm = t.Fahrstrecke, SonstigesArt = t.SonstigesArt,
            Notiz = t.Notiz, Datum = datum ?? "",
        };
    }

    public record ZeitProject
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string? ProjectNumber { get; init; }
        public string? City { get; init; }
    }

    // org_units sind die hierarchische Firmenstruktur (Projekte, Abteilungen, Lager).
    public record OrgUnit
    {
        public string Id { get; init; } = "";
        public string? ParentId { get; init; }
        public string Name { get; init; } = "";
        public string? FullName { get; init; }
        public string? City { get; init; }
        public string? Type { get; init; }
        public int? OrgType { get; init; }
    }

    // Stempel-Kategorien (Leistungsarten)
    public enum StempelCategory
    {
        Projekt,     // Baustelle        → Auftrag/Projekt/Org + Tätigkeit
        Buero,       // Büro             → Abteilung (nur org_units type=abteilung)
        HomeOffice,  // Home-Office      → Projekt + Tätigkeit
        Fahrt,       // Fahrt/Dienstreise→ Ziel-Projekt/Auftrag/Org
        Geraete,     // Geräte           → Maschine + Einsatzstunden
        Sonstiges,   // Sonstiges        → Freitext
    }

    public static class WorkerStatusHelper
    {
        /// <summary>
        /// Must stay the exact inverse of FromApiString. Values outside the enum map to
        /// "nicht_gestartet".
        /// </summary>
        public static string ToApiString(this WorkerStatus s) => s switch
        {
            WorkerStatus.NichtGestartet => "nicht_gestartet",
            WorkerStatus.Arbeitet => "arbeitet",
            WorkerStatus.Pause => "pause",
            WorkerStatus.Feierabend => "feierabend",
            WorkerStatus.Urlaub => "urlaub",
            WorkerStatus.Krank => "krank",
            _ => "nicht_gestartet",
        };

        /// <summary>
        /// Matching is case-sensitive. Unknown strings, null and "nicht_gestartet" all give
        /// NichtGestartet.
        /// </summary>
        public static WorkerStatus FromApiString(string? s) => s switch
        {
            "arbeitet" => WorkerStatus.Arbeitet,
            "pause" => WorkerStatus.Pause,
            "feierabend" => WorkerStatus.Feierabend,
            "urlaub" => WorkerStatus.Urlaub,
            "krank" => WorkerStatus.Krank,
            _ => WorkerStatus.NichtGestartet,
        };

        public static string Label(this WorkerStatus s) => s switch
        {
            WorkerStatus.NichtGestartet => "Nicht gestartet",
            WorkerStatus.Arbeitet => "Arbeitet",
            WorkerStatus.Pause => "Pause",
            WorkerStatus.Feierabend => "Feierabend",
            WorkerStatus.Urlaub => "Urlaub",
            WorkerStatus.Krank => "Krank",
            _ => "Nicht gestartet",
        };
    }

    public static class CategoryHelper
    {
        /// <summary>
        /// Projekt maps to "arbeit", the same typ RunningEntry defaults to. Changing one without
        /// the other breaks the round trip.
        /// </summary>
        public static string ToTyp(this StempelCategory c) => c switch
        {
            StempelCategory.Projekt => "arbeit",
            StempelCategory.Buero => "buero",
            StempelCategory.HomeOffice => "homeoffice",
            StempelCategory.Fahrt => "fahrt",
            StempelCategory.Geraete => "geraete",
            StempelCategory.Sonstiges => "sonstiges",
            _ => "arbeit",
        };

        /// <summary>
        /// Out-of-range values show as Baustelle, in line with ToTyp falling back to "arbeit".
        /// </summary>
        public static string Label(this StempelCategory c) => c switch
        {
            StempelCategory.Projekt => "Baustelle",
            StempelCategory.Buero => "Büro",
            StempelCategory.HomeOffice => "Home-Office",
            StempelCategory.Fahrt => "Fahrt",
            StempelCategory.Geraete => "Geräte",
            StempelCategory.Sonstiges => "Sonstiges",
            _ => "Baustelle",
        };

        public static string Description(this StempelCategory c) => c switch
        {
            StempelCategory.Projekt => "Arbeit auf der Baustelle",
            StempelCategory.Buero => "Büroarbeit im Unternehmen",
            StempelCategory.HomeOffice => "Projektarbeit von zu Hause",
            StempelCategory.Fahrt => "Fahrzeit, Dienstreise",
            StempelCategory.Geraete => "Maschinen & Gerätestunden",
            StempelCategory.Sonstiges => "Schulung, Arzt, Behörde",
            _ => "",
        };
    }
}
