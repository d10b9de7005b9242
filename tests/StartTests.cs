/*
 * Checks the client's start-up pieces against the shared test server. It covers saved settings
 * coming back on the next load, typed server addresses being normalised, a wrong API key turning
 * into the settings message, and the Greek and English text lookups. The "server" collection keeps
 * these tests from running in parallel with the window tests that share the same fixture.
 */
using MiteRa.Desktop;

namespace MiteRa.Tests;

// The start's settings, the server address and key, the two languages.
[Collection("server")]
public class StartTests(ServerFixture server)
{
    [Fact]
    public void SettingsSavedAreLoadedAtTheNextStart()
    {
        // The test writes the settings file at home.Folder/MiteRa/client.json, so everything saved
        // here stays inside the temporary folder for this test alone.
        using var home = new TempConfig();
        Assert.Equal("el", ClientSettings.Load().Language);   // no file yet: the defaults
        new ClientSettings { ServerUrl = server.Url, ApiKey = "k1", Language = "en" }.Save();
        var loaded = ClientSettings.Load();
        Assert.Equal((server.Url, "k1", "en"), (loaded.ServerUrl, loaded.ApiKey, loaded.Language));
        // A file that is not valid JSON must not throw on the next Load; the settings fall back to
        // defaults, seen here as an empty ApiKey.
        File.WriteAllText(Path.Combine(home.Folder, "MiteRa", "client.json"), "{ broken");
        Assert.Equal("", ClientSettings.Load().ApiKey);
    }

    [Theory]
    [InlineData("server", "http://server:5091")]
    [InlineData(" server:6000/ ", "http://server:6000")]
    [InlineData("https://server", "https://server:5091")]
    [InlineData("http://127.0.0.1:80/", "http://127.0.0.1:80")]
    [InlineData("", "")]
    public void TypedServerAddressesAreNormalised(string typed, string url) => Assert.Equal(url, ClientSettings.NormalizeUrl(typed));

    [Fact]
    public async Task WrongKeyGivesTheSettingsMessage()
    {
        // A key the server refuses must surface as an ApiException carrying the settings hint. The
        // fixture's own Api then shows the server itself was reachable all along.
        var api = new Api(new ClientSettings { ServerUrl = server.Url, ApiKey = "wrong" });
        var e = await Assert.ThrowsAsync<ApiException>(() => api.Status());
        Assert.Equal("The server rejected the API key (Settings).", e.Message);
        Assert.True((await server.Api().Status()).Contacts > 0);   // the right key gets in
    }

    [Fact]
    public void TextsShowInGreekAndEnglish()
    {
        // L.Greek is static state shared by every test, so the finally sets it back to Greek even
        // when an assertion fails.
        try
        {
            L.Greek = true;
            Assert.Equal("Εισερχόμενα", L.T("Inbox"));
            // Text with no translation, like an unknown state, comes back unchanged rather than
            // empty.
            Assert.Equal("Untranslated text", L.T("Untranslated text"));
            Assert.Contains("3", L.F("{0} contacts", 3));
            Assert.NotEqual("sent", L.State("sent"));
            Assert.Equal("weird", L.State("weird"));
            // A category list is translated item by item, and unknown items are left as typed.
            Assert.Equal("Πελάτης, Other", L.Category("Customer, Other"));
            Assert.Equal("Ο αριθμός ανήκει ήδη στην επαφή «Ann».", L.Server("This number already belongs to «Ann»."));
            Assert.Equal("έξοδος από την εφαρμογή", L.AuditDetails("app closed (Exit)"));
            L.Greek = false;
            Assert.Equal(("Inbox", "sent", "Customer, Other", "app closed (Exit)"),
                (L.T("Inbox"), L.State("sent"), L.Category("Customer, Other"), L.AuditDetails("app closed (Exit)")));
        }
        finally { L.Greek = true; }
    }
}
