/*
 * Defines the data shapes for the time-tracking client and the strings the server uses for them.
 * ZeitService fills MeResult, RunningEntry, TodayEntry, ZeitStatus and OrgUnit by reading JSON
 * properties by hand, so the JsonPropertyName attributes only take effect where these records go
 * through System.Text.Json serialization directly. EntryItem is a mutable copy of a TodayEntry for
 * UI tables and ComboBox items, built with FromTyped. The enums StempelCategory and WorkerStatus
 * map to API strings and German labels through the two helper extension classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValneVik.Zeit.Models
{
    /// <summary>
    /// Fields of the current user. Each stays null when the server omits it or sends a value that
    /// is not a string, because GetMeAsync reads them with GetStringOrNull.
    /// </summary>
    public record MeResult
    {
        public string? Id { get; init; }
        public string? Name { get; init; }
        public string? Email { get; init; }
    }

    /// <summary>
    /// Laufender Zeit-Eintrag.
    /// The defaults match the fallbacks in GetStatusAsync, so a record created without the service
    /// gets the same values.
    /// </summary>
    public record RunningEntry
    {
        [JsonPropertyName("id")]            public string Id { get; init; } = "";
        [JsonPropertyName("projectId")]     public string? ProjectId { get; init; }
        [JsonPropertyName("orgId")]         public string? OrgId { get; init; }
        [JsonPropertyName("projectName")]   public string? ProjectName { get; init; }
        [JsonPropertyName("orgName")]       public string? OrgName { get; init; }
        [JsonPropertyName("auftragNummer")] public string? AuftragNummer { get; init; }
        [JsonPropertyName("auftragTitel")]  public string? AuftragTitel { get; init; }
        [JsonPropertyName("auftragKundeName")] public string? AuftragKundeName { get; init; }
        /// <summary>
        /// Beginn holds the raw server string; nothing in these models parses it into a date.
        /// </summary>
        [JsonPropertyName("beginn")]        public string Beginn { get; init; } = "";
        /// <summary>
        /// The default "arbeit" is the same string CategoryHelper.ToTyp gives for
        /// StempelCategory.Projekt, so an entry without a typ reads as that category's typ.
        /// </summary>
        [JsonPropertyName("typ")]           public string Typ { get; init; } = "arbeit";
        [JsonPropertyName("datum")]         public string? Datum { get; init; }
        [JsonPropertyName("taetigkeit")]    public string? Taetigkeit { get; init; }
        [JsonPropertyName("fahrtVon")]      public string? FahrtVon { get; init; }
        [JsonPropertyName("fahrtNach")]     public string? FahrtNach { get; init; }
    }

    /// <summary>
    /// Historischer Tageseintrag.
    /// </summary>
    public record TodayEntry
    {
        [JsonPropertyName("id")]             public string Id { get; init; } = "";
        [JsonPropertyName("projectId")]      public string? ProjectId { get; init; }
        [JsonPropertyName("orgId")]          public string? OrgId { get; init; }
        [JsonPropertyName("projectName")]    public string? ProjectName { get; init; }
        [JsonPropertyName("orgName")]        public string? OrgName { get; init; }
        [JsonPropertyName("auftragNummer")]  public string? AuftragNummer { get; init; }
        [JsonPropertyName("auftragTitel")]   public string? AuftragTitel { get; init; }
        [JsonPropertyName("auftragKundeName")] public string? AuftragKundeName { get; init; }
        /// <summary>
        /// Unlike RunningEntry, Typ defaults to an empty string here, and both GetStatusAsync and
        /// GetEntriesAsync also fall back to "" when typ is missing.
        /// </summary>
        [JsonPropertyName("typ")]            public string Typ { get; init; } = "";
        [JsonPropertyName("beginn")]         public string? Beginn { get; init; }
        [JsonPropertyName("ende")]           public string? Ende { get; init; }
        /// <summary>
        /// PauseMinuten is not nullable and becomes 0 when absent. DauerMinuten stays null, so a
        /// missing duration can be told apart from a zero duration.
        /// </summary>
        [JsonPropertyName("pauseMinuten")]   public int PauseMinuten { get; init; }
        [JsonPropertyName("dauerMinuten")]   public int? DauerMinuten { get; init; }
        [JsonPropertyName("status")]         public string? Status { get; init; }
        [JsonPropertyName("taetigkeit")]     public string? Taetigkeit { get; init; }
        [JsonPropertyName("fahrtVon")]       public string? FahrtVon { get; init; }
        [JsonPropertyName("fahrtNach")]      public string? FahrtNach { get; init; }
        /// <summary>
        /// GetEntriesAsync fills this with GetDoubleOrNull, so it is null unless the server sent a
        /// JSON number.
        /// </summary>
        [JsonPropertyName("fahrstrecke")]    public double? Fahrstrecke { get; init; }
        [JsonPropertyName("sonstigesArt")]   public string? SonstigesArt { get; init; }
        [JsonPropertyName("notiz")]          public string? Notiz { get; init; }

        /// <summary>Anzeige-Name für die Listen-Sicht.</summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(ProjectName)) return ProjectName!;
                // Null and empty parts are filtered out before joining, so a missing title leaves
                // no trailing space. If both parts are missing, the result is an empty string and
                // the getter moves on to the next check.
                var auftrag = string.Join(" ", new[] { AuftragNummer, AuftragTitel }.Where(s => !string.IsNullOrEmpty(s)));
                if (!string.IsNullOrEmpty(auftrag))
                    return !string.IsNullOrEmpty(AuftragKundeName) ? auftrag + " · " + AuftragKundeName : auftrag;
                if (!string.IsNullOrEmpty(OrgName)) return OrgName!;
                if (!string.IsNullOrEmpty(Taetigkeit)) return Taetigkeit!;
                // This check uses null rather than empty, so a route shows when either end is set
                // and the missing end prints as "?". For example, FahrtVon "Lager" with FahrtNach
                // null gives "Lager → ?". An empty-string end still counts as present and prints
                // as nothing.
                if (FahrtVon != null || FahrtNach != null)
                    return $"{FahrtVon ?? "?"} → {FahrtNach ?? "?"}";
                return "";
            }
        }
    }

    /// <summary>
    /// Snapshot built by GetStatusAsync. Running is null when the reply has no running object,
    /// Today lists the day's entries, and both totals are 0 when the server omits them.
    /// </summary>
    public record ZeitStatus
    {
        public RunningEntry? Running { get; init; }
        public List<TodayEntry> Today { get; init; } = new();
        public int TotalMinutes { get; init; }
        public int TotalPause { get; init; }
        public string? ServerTime { get; init; }
    }

    // Ein einzelner Zeiteintrag aus der Tabelle "Meine Zeit" — öffentlich,
    // weil die ZeitCalendarPage (Code-behind) sie in ComboBox-Items lesen muss.
    public class EntryItem
    {
        /// <summary>
        /// Unlike the records, every property here has a public setter, so UI code can edit an item
        /// in place. Id, Typ, Beginn and Ende start as "" rather than null.
        /// </summary>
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
        /// Copies a TodayEntry field by field. Null Beginn, Ende and datum become "", Fahrstrecke
        /// is stored as FahrstreckeKm, and DauerMinuten is dropped because EntryItem has no such
        /// field. datum is a separate argument because TodayEntry carries no date of its own.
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

    // org_units sind die hierarchische Firmenstruktur (Projekte, Abteilungen, Lager).
    /// <summary>
    /// Organisations-Kategorie / Projekt / Auftrag — gemeinsame Shape.
    /// </summary>
    public record OrgUnit
    {
        /// <summary>
        /// Id and Name fall back to "" when read by GetOrgUnitsAsync. ParentId holds another unit's
        /// Id and so forms the hierarchy described above.
        /// </summary>
        [JsonPropertyName("id")]        public string Id { get; init; } = "";
        [JsonPropertyName("parentId")]  public string? ParentId { get; init; }
        [JsonPropertyName("name")]      public string Name { get; init; } = "";
        [JsonPropertyName("fullName")]  public string? FullName { get; init; }
        [JsonPropertyName("city")]      public string? City { get; init; }
        /// <summary>
        /// Type is a text value and OrgType a separate number; both are taken from the server
        /// unchanged and stay null when missing.
        /// </summary>
        [JsonPropertyName("type")]      public string? Type { get; init; }
        [JsonPropertyName("orgType")]   public int? OrgType { get; init; }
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

    /// <summary>
    /// Each member maps to one lower-case API string and one label in WorkerStatusHelper.
    /// NichtGestartet is also the fallback for anything unknown.
    /// </summary>
    public enum WorkerStatus
    {
        NichtGestartet,
        Arbeitet,
        Pause,
        Feierabend,
        Urlaub,
        Krank,
    }

    public static class WorkerStatusHelper
    {
        /// <summary>
        /// The discard arm only matches integers cast to WorkerStatus outside the defined members,
        /// and sends them as "nicht_gestartet".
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
        /// Inverse of ToApiString. Null, unknown strings and "nicht_gestartet" itself all reach the
        /// default arm, so every defined member survives a round trip. Matching is case-sensitive:
        /// "Arbeitet" becomes NichtGestartet.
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

        /// <summary>
        /// German display text. Out-of-range values show as "Nicht gestartet", the same fallback as
        /// the other two mappings.
        /// </summary>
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
        /// Projekt maps to "arbeit", not to a "projekt" string. Out-of-range values also fall back
        /// to "arbeit".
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
        /// Projekt is labelled "Baustelle", and so is any out-of-range value.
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

        /// <summary>
        /// Unlike Label, the fallback here is an empty string, so an out-of-range value gets a
        /// label but no description.
        /// </summary>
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
