/*
 * Checks that a saved session reads back intact, and that clearing the session and clearing the
 * credentials each remove only their own data.
 */
using ValneVik.Zeit.Services;
using Xunit;

namespace ValneVik.Zeit.Tests;

public class TokenStorageTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts in its own empty folder.
    /// </summary>
    public TokenStorageTests()
    {
        // ApplicationData on Linux follows XDG_CONFIG_HOME: a fresh folder keeps the user's own
        // files out of reach.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("valnevik-zeit-tests").FullName);
    }

    [Fact]
    public void Session_RoundTrip_AndClearKeepsCredentialsAndSettings()
    {
        // Nothing is saved in the fresh folder yet, so both reads return null.
        Assert.Null(TokenStorage.Load().Token);
        Assert.Null(TokenStorage.LoadSetting("gpsEnabled"));

        TokenStorage.Save("tok", "ref", "u-anna", "Anna Berger");
        TokenStorage.SaveCredentials("anna@valnevik.test", "anna-pass");
        TokenStorage.SaveSetting("gpsEnabled", "off");
        Assert.Equal(("tok", "ref", "u-anna", "Anna Berger"), TokenStorage.Load());

        // Clear removes only the four session values; credentials and the setting still load.
        TokenStorage.Clear();
        Assert.Equal((null, null, null, null), TokenStorage.Load());
        Assert.Equal(("anna@valnevik.test", "anna-pass"), TokenStorage.LoadCredentials());
        Assert.Equal("off", TokenStorage.LoadSetting("gpsEnabled"));

        // ClearCredentials empties the pair but leaves the setting in place.
        TokenStorage.ClearCredentials();
        Assert.Equal((null, null), TokenStorage.LoadCredentials());
        Assert.Equal("off", TokenStorage.LoadSetting("gpsEnabled"));
    }
}
