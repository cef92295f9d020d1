/*
 * Drives AuthService.Login through ApiClient against a TestServer. The tests check the session
 * built from the login JSON, the login request itself, and that the token is sent on later calls.
 * For a rejected login, they check that the status and the error body stay readable on ApiClient.
 */
using Xunit;

namespace FennoLio.Tests;

public class LoginTests
{
    /// <summary>
    /// The two accounts differ on purpose: " MoP " has spaces and capitals yet is read back under
    /// the key "mop", and one gives "account_id" while the other gives "id", yet both ids come
    /// back.
    /// </summary>
    private const string Success = """
        {
          "success": true,
          "accountName": "Fenno",
          "token": "tok-123",
          "dp": 250,
          "gm_level": 2,
          "accounts": [
            { "expansion": " MoP ", "username": "fenno_mop", "account_id": 11 },
            { "expansion": "wotlk", "username": "fenno_wotlk", "id": 22 }
          ]
        }
        """;

    [Fact]
    public async Task LoginGivesASessionAndLaterCallsCarryItsToken()
    {
        using var server = new TestServer(r => r.Path == "/api/launcher/login"
            ? TestServer.Json(200, Success)
            : TestServer.Json(200, "{}"));
        // Keeping the trailing slash on "api/" makes relative paths such as "launcher/ping"
        // resolve under /api/ rather than replacing the last segment.
        var api = new ApiClient(server.BaseUrl + "api/");
        var auth = new AuthService(api);

        var session = await auth.Login("fenno@mail.example", "secret");

        Assert.NotNull(session);
        Assert.Equal("Fenno", session.AccountName);
        Assert.Equal("tok-123", session.Token);
        Assert.Equal(250, session.Coins);
        Assert.Equal(2, session.GmLevel);
        Assert.Equal("fenno_mop", session.Accounts["mop"]);
        Assert.Equal("fenno_wotlk", session.Accounts["wotlk"]);
        Assert.Equal(11, session.GetAccountId("mop"));
        Assert.Equal(22, session.GetAccountId("wotlk"));
        var login = Assert.Single(server.Requests);
        Assert.Contains("\"email\":\"fenno@mail.example\"", login.Body);
        // No token exists before login, so the login request carries no Authorization header.
        Assert.Null(login.Authorization);

        // The ping is sent through the same ApiClient, so the token the login stored must come out
        // as the Bearer header.
        await api.PostAsync("launcher/ping", new { });

        Assert.Equal("Bearer tok-123", server.Requests.Last().Authorization);
    }

    [Fact]
    public async Task RejectedLoginGivesNullWithStatusAndServerMessage()
    {
        using var server = new TestServer(_ => TestServer.Json(401, """{ "message": "Wrong password." }"""));
        var api = new ApiClient(server.BaseUrl + "api/");

        var session = await new AuthService(api).Login("fenno@mail.example", "bad");

        Assert.Null(session);
        Assert.Equal(401, api.LastStatusCode);
        // LastErrorBody holds the raw 401 body, so the server's own message can be read from it.
        Assert.Contains("Wrong password.", api.LastErrorBody);
    }
}
