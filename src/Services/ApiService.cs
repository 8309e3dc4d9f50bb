/*
 * Wraps a JSON-over-HTTP API that posts every request to one data endpoint and one login endpoint
 * on a single base address. One shared cookie container holds the session cookies. Tokens get into
 * it in one of three ways: the server sets them on login, LoginAsync copies them from the response
 * body, or a caller supplies them through SetTokens. CallAsync adds no auth header of its own, so
 * it depends on one of those paths having run first.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ValneVik.Zeit.Services;

/// <summary>
/// API client for Construction Manager.
/// </summary>
public class ApiService
{
    /// <summary>
    /// Read once when the type is first used. The fallback is used when the variable is unset, and
    /// the value also serves as the Origin header and the cookie URI.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("VALNEVIK_API_URL") ?? "https://dash.sample-host.example";
    private const string ApiEndpoint = "/api/v2/data";
    private const string AuthEndpoint = "/api/v2/auth";

    private readonly HttpClient _http;
    /// <summary>
    /// The handler sends cookies stored here on every request and stores any cookies that responses
    /// set. This is how login tokens reach later CallAsync requests.
    /// </summary>
    private readonly System.Net.CookieContainer _cookies;

    public string? Token { get; private set; }
    public string? RefreshToken { get; private set; }

    public ApiService()
    {
        _cookies = new System.Net.CookieContainer();
        var handler = new System.Net.Http.HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(BaseUrl),
            Timeout = TimeSpan.FromSeconds(15)
        };
        _http.DefaultRequestHeaders.Add("Origin", BaseUrl);
    }

    /// <summary>
    /// Set tokens from an external source.
    /// </summary>
    public void SetTokens(string token, string refreshToken)
    {
        Token = token;
        RefreshToken = refreshToken;

        var uri = new Uri(BaseUrl);
        // Cookies are scoped to the base URI, so they only accompany requests to that host.
        _cookies.Add(uri, new System.Net.Cookie("construction-token", token));
        _cookies.Add(uri, new System.Net.Cookie("construction-refresh", refreshToken));
    }

    /// <summary>
    /// Only Token is checked; a missing RefreshToken still counts as having tokens.
    /// </summary>
    public bool HasTokens => !string.IsNullOrEmpty(Token);

    /// <summary>
    /// Call a Construction Manager API endpoint.
    /// </summary>
    public async Task<JsonElement> CallAsync(string view, Dictionary<string, object?>? parameters = null)
    {
        // For example, view "jobs" with params {id: 5} becomes {"view":"jobs","params":{"id":5}}.
        // When parameters is null, the "params" key is left out entirely.
        var body = new Dictionary<string, object?> { ["view"] = view };
        if (parameters != null) body["params"] = parameters;

        var json = JsonSerializer.Serialize(body, JsonOpts);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _http.PostAsync(ApiEndpoint, content);

        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            // The message carries only the status code, such as "HTTP 401"; the raw body is kept
            // for callers to inspect.
            throw new ApiException($"HTTP {(int)response.StatusCode}", responseBody);
        }

        var responseJson = await response.Content.ReadAsStringAsync();
        // Returns the whole response document. A body that isn't valid JSON throws here.
        return JsonSerializer.Deserialize<JsonElement>(responseJson, JsonOpts);
    }

    /// <summary>
    /// Authenticate with email/password via direct API call.
    /// Returns error message if failed, null on success.
    /// </summary>
    public async Task<(bool Success, string? Error)> LoginAsync(string email, string password)
    {
        var body = new { email = email, password = password };
        var json = JsonSerializer.Serialize(body, JsonOpts);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _http.PostAsync(AuthEndpoint, content);
        var responseJson = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            try
            {
                var err = JsonSerializer.Deserialize<JsonElement>(responseJson, JsonOpts);
                // If "error" exists but isn't a string, GetString throws, and the catch below
                // falls back to the generic message.
                var msg = err.TryGetProperty("error", out var e) ? e.GetString() : "Anmeldung fehlgeschlagen";
                return (false, msg);
            }
            catch
            {
                return (false, "Anmeldung fehlgeschlagen");
            }
        }

        // Tokens are in cookies (HttpClient handler captures them)
        var baseUri = new Uri(BaseUrl);
        var cookies = _cookies.GetCookies(baseUri);
        // Looked up by name; a cookie the server didn't set gives null.
        Token = cookies["construction-token"]?.Value;
        RefreshToken = cookies["construction-refresh"]?.Value;

        // Fallback: parse tokens from response body
        if (string.IsNullOrEmpty(Token))
        {
            try
            {
                var result = JsonSerializer.Deserialize<JsonElement>(responseJson, JsonOpts);
                if (result.TryGetProperty("token", out var t)) Token = t.GetString();
                if (result.TryGetProperty("refreshToken", out var rt)) RefreshToken = rt.GetString();
                // Copies body-supplied tokens into the cookie jar so later calls send them. A
                // missing refresh token becomes an empty cookie value.
                if (!string.IsNullOrEmpty(Token))
                    SetTokens(Token, RefreshToken ?? "");
            }
            catch { }
        }

        // Login counts as successful only if a token was found in either cookies or body.
        return string.IsNullOrEmpty(Token) ? (false, "Keine Token erhalten") : (true, null);
    }

    /// <summary>
    /// Camel case renames only the anonymous object's properties, not dictionary keys. Null values
    /// are omitted, and property reads ignore case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };
}

/// <summary>
/// Keeps the server's response body alongside the status message.
/// </summary>
public class ApiException : Exception
{
    public string ResponseBody { get; }
    public ApiException(string message, string responseBody) : base(message)
    {
        ResponseBody = responseBody;
    }
}
