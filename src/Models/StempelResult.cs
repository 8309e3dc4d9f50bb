/*
 * Carries a stamp operation's outcome: a success flag plus optional id, message, error, warnings
 * and start flag.
 */
using System.Collections.Generic;

namespace ValneVik.Zeit.Models;

public record StempelResult
{
    public bool Ok { get; init; }
    public string? Id { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
    public string? GeofenceWarning { get; init; }
    public bool? Started { get; init; }
    public List<string>? Warnings { get; init; }
}
