/*
 * Holds one order as a selectable option with minute counters, and derives display text for its
 * label and its target and actual hours.
 */
using System.Linq;

namespace ValneVik.Zeit.Models;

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

    /// <summary>
    /// Pre-formatted line: "Auftragsnummer — Titel · Kunde". Falls back to
    /// "(ohne Titel)" when neither number nor title is set.
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            // Null or empty parts are dropped before joining, so a missing number yields only the
            // title, with no stray dash.
            var head = string.Join(" — ",
                new[] { Auftragsnummer, Titel }.Where(s => !string.IsNullOrEmpty(s)));
            if (string.IsNullOrEmpty(head)) head = "(ohne Titel)";
            if (string.IsNullOrEmpty(KundeName)) return head;
            return $"{head} · {KundeName}";
        }
    }

    /// <summary>
    /// Minutes become hours with one decimal and a comma separator, e.g. 90 gives "1,5h"; a null
    /// target gives "".
    /// </summary>
    public string SollMinHours =>
        SollMin is null ? "" : $"{SollMin / 60.0:0.0}h".Replace('.', ',');

    public string IstMinHours => $"{IstMin / 60.0:0.0}h".Replace('.', ',');
}
