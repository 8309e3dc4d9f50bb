using System.Linq;
using System.Text.Json.Serialization;

namespace ValneVik.Zeit.Models;

/// <summary>
/// Laufender Zeit-Eintrag.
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
    [JsonPropertyName("beginn")]        public string Beginn { get; init; } = "";
    /// <summary>
    /// Defaults to "arbeit" when the JSON has no "typ"; TodayEntry defaults to "" instead.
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
    [JsonPropertyName("typ")]            public string Typ { get; init; } = "";
    [JsonPropertyName("beginn")]         public string? Beginn { get; init; }
    [JsonPropertyName("ende")]           public string? Ende { get; init; }
    [JsonPropertyName("pauseMinuten")]   public int PauseMinuten { get; init; }
    /// <summary>
    /// Nullable, so a missing duration stays distinguishable from zero minutes, whereas a missing
    /// "pauseMinuten" becomes 0.
    /// </summary>
    [JsonPropertyName("dauerMinuten")]   public int? DauerMinuten { get; init; }
    [JsonPropertyName("status")]         public string? Status { get; init; }
    [JsonPropertyName("taetigkeit")]     public string? Taetigkeit { get; init; }
    [JsonPropertyName("fahrtVon")]       public string? FahrtVon { get; init; }
    [JsonPropertyName("fahrtNach")]      public string? FahrtNach { get; init; }
    [JsonPropertyName("fahrstrecke")]    public double? Fahrstrecke { get; init; }
    [JsonPropertyName("notiz")]          public string? Notiz { get; init; }

    /// <summary>Anzeige-Name für die Listen-Sicht.</summary>
    public string DisplayName
    {
        get
        {
            // Precedence is fixed: a project name wins over order, organisation, activity and
            // travel route, so an entry with both a project and an order shows only the project.
            if (!string.IsNullOrEmpty(ProjectName)) return ProjectName!;
            // Null or empty parts are dropped before joining, so number "A-7" with no title gives
            // "A-7" with no trailing space; number "A-7" and title "Dach" give "A-7 Dach".
            var auftrag = string.Join(" ", new[] { AuftragNummer, AuftragTitel }.Where(s => !string.IsNullOrEmpty(s)));
            if (!string.IsNullOrEmpty(auftrag))
                return !string.IsNullOrEmpty(AuftragKundeName) ? auftrag + " · " + AuftragKundeName : auftrag;
            if (!string.IsNullOrEmpty(OrgName)) return OrgName!;
            if (!string.IsNullOrEmpty(Taetigkeit)) return Taetigkeit!;
            // Travel is shown if either end is set, with "?" for the missing one, e.g. only
            // FahrtVon "Lager" gives "Lager → ?". An empty string counts as set here, unlike the
            // checks above.
            if (FahrtVon != null || FahrtNach != null)
                return $"{FahrtVon ?? "?"} → {FahrtNach ?? "?"}";
            // Empty when nothing identifies the entry; callers get "" rather than null.
            return "";
        }
    }
}

/// <summary>
/// Organisations-Kategorie / Projekt / Auftrag — gemeinsame Shape.
/// </summary>
public record OrgUnit
{
    [JsonPropertyName("id")]        public string Id { get; init; } = "";
    [JsonPropertyName("parentId")]  public string? ParentId { get; init; }
    [JsonPropertyName("name")]      public string Name { get; init; } = "";
    [JsonPropertyName("fullName")]  public string? FullName { get; init; }
    [JsonPropertyName("city")]      public string? City { get; init; }
    [JsonPropertyName("type")]      public string? Type { get; init; }
    [JsonPropertyName("orgType")]   public int? OrgType { get; init; }
}
