/*
 * Describes a project by id and name, with optional number and city.
 */
using System.Text.Json.Serialization;

namespace ValneVik.Zeit.Models;

public record ZeitProject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ProjectNumber { get; init; }
    public string? City { get; init; }
}
