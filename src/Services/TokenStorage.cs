using System.Text.Json;

namespace ValneVik.Zeit.Services;

/// <summary>
/// Keeps the session, the remembered login and small settings in one JSON file in the user's
/// application-data folder, so they survive a restart. What was never saved loads as null.
/// </summary>
public static class TokenStorage
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValneVik", "Zeit", "storage.json");

    public static (string? Token, string? RefreshToken, string? UserId, string? UserName) Load()
    {
        var data = Read();
        return (data.GetValueOrDefault("token"), data.GetValueOrDefault("refreshToken"),
                data.GetValueOrDefault("userId"), data.GetValueOrDefault("userName"));
    }

    public static void Save(string token, string refreshToken, string? userId, string? userName)
        => Write(new() { ["token"] = token, ["refreshToken"] = refreshToken, ["userId"] = userId, ["userName"] = userName });

    /// <summary>
    /// Ends the session only. Remembered credentials and settings stay, so the login form can be
    /// refilled after logout.
    /// </summary>
    public static void Clear()
        => Write(new() { ["token"] = null, ["refreshToken"] = null, ["userId"] = null, ["userName"] = null });

    public static (string? Email, string? Password) LoadCredentials()
    {
        var data = Read();
        return (data.GetValueOrDefault("email"), data.GetValueOrDefault("password"));
    }

    public static void SaveCredentials(string email, string password)
        => Write(new() { ["email"] = email, ["password"] = password });

    public static void ClearCredentials() => Write(new() { ["email"] = null, ["password"] = null });

    public static string? LoadSetting(string key) => Read().GetValueOrDefault("setting." + key);

    public static void SaveSetting(string key, string value) => Write(new() { ["setting." + key] = value });

    private static Dictionary<string, string?> Read()
    {
        if (!File.Exists(FilePath)) return new();
        return JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(FilePath)) ?? new();
    }

    /// <summary>
    /// Merges the changes into the stored values; a null value removes its key.
    /// </summary>
    private static void Write(Dictionary<string, string?> changes)
    {
        var data = Read();
        foreach (var (key, value) in changes)
        {
            if (value == null) data.Remove(key);
            else data[key] = value;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(data));
    }
}
