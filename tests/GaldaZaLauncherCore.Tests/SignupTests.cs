/*
 * Tests Signup's form rules and how it turns each server reply into a message. Validate must apply
 * its rules in a fixed order and return null when the form is fine. CreateAsync must validate
 * first, post the trimmed username and code as JSON, and map the status and body to Ok and a
 * message. Bad input never reaches the network.
 */
using System.Text.Json;

namespace GaldaZa.Launcher.Core.Tests;

public class SignupTests
{
    const string Url = "https://site.test/api/signup";

    [Theory]
    [InlineData(" Arthas1 ", "frostmourne", "frostmourne", "code", null)]
    [InlineData("a@b.com", "frostmourne", "frostmourne", "code", "Use a username, not an email address.")]
    [InlineData("ab", "frostmourne", "frostmourne", "code", "Username must be 3-16 letters or digits.")]
    [InlineData("RndBot7", "frostmourne", "frostmourne", "code", "That name is reserved.")]
    [InlineData("Arthas1", "frost mourne", "frost mourne", "code", "Password must be 6-16 characters with no spaces (WoW 3.3.5a allows 16 max).")]
    [InlineData("Arthas1", "frostmourne", "Frostmourne", "code", "Passwords do not match.")]
    [InlineData("Arthas1", "frostmourne", "frostmourne", " ", "The signup code is required. Get it from our Discord.")]
    public void Validate_AppliesTheRulesInOrder(string user, string pass, string confirm, string invite, string? reason) =>
        Assert.Equal(reason, Signup.Validate(user, pass, confirm, invite));

    [Theory]
    [InlineData(200, """{"ok":true}""", true, "Account Arthas1 created!")]
    [InlineData(200, """{"ok":false,"error":"Signups are closed."}""", false, "Signups are closed.")]
    [InlineData(409, """{"error":"Arthas1 is taken."}""", false, "Arthas1 is taken.")]
    [InlineData(403, "", false, "That signup code is not valid.")]
    [InlineData(400, """{"error":"bad invite"}""", false, "The account service rejected that request: bad invite")]
    [InlineData(503, "down", false, "Request failed (503).")]
    public async Task Create_PostsTheTrimmedForm_AndTurnsTheReplyIntoAMessage(int status, string body, bool ok, string message)
    {
        var server = new FakeServer();
        string? sent = null;
        // Records the request body so the test can check exactly what was posted.
        server.Answer = r => { sent = r.Content!.ReadAsStringAsync().Result; return FakeServer.Reply(status, body); };

        var result = await Signup.CreateAsync(server.Client(), Url, " Arthas1 ", "frostmourne", "frostmourne", " code ");

        Assert.Equal(ok, result.Ok);
        Assert.StartsWith(message, result.Message);
        // The username and code arrive trimmed; the password is sent as typed.
        Assert.Equal("""{"username":"Arthas1","password":"frostmourne","invite":"code"}""", sent);
    }

    [Fact]
    public async Task Create_WithBadInput_NeverReachesTheNetwork()
    {
        var server = new FakeServer();

        // The mismatched confirmation is caught by validation, so no request is made.
        var result = await Signup.CreateAsync(server.Client(), Url, "Arthas1", "frostmourne", "other", "code");

        Assert.Equal(new Signup.Result(false, "Passwords do not match."), result);
        Assert.Empty(server.Requests);
    }
}
