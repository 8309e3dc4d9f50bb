namespace ValneVik.Zeit.Models;

/// <summary>
/// One notification from the backend's list. IsRead is settable, so marking it read updates the
/// item in place.
/// </summary>
public class NotificationItem
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Body { get; init; }
    public string? Context { get; init; }
    public bool IsRead { get; set; }
}
