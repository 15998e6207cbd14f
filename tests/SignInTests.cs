/*
 * Runs sign-in against the stub the way the sign-in page and the preview start do. The tests cover
 * registering and logging in again, a refused password, which address ends up in VideoServer,
 * resuming from a remembered ticket, and the extra authenticator code. Each test uses its own
 * account id.
 */
using LorviVex;
using Xunit;

/// <summary>The sign-in as the sign-in page and the preview start run it against the stub.</summary>
[Collection("stub")]
public sealed class SignInTests(StubServer stub)
{
    [Fact]
    public async Task RegisterThenSignInAndAWrongPasswordIsRefused()
    {
        using var created = await stub.SignUp("signin_mara");
        using var again = new Client();
        // The third Login argument is false for a normal start; the preview test passes true.
        await again.Login(new Options { Address = stub.Url, Id = "signin_mara" }, StubServer.Password, false);
        Assert.Equal("signin_mara", again.Me);
        using var wrong = new Client();
        var refused = await Assert.ThrowsAsync<Exception>(() => wrong.Login(new Options { Address = stub.Url, Id = "signin_mara" }, "parola-gresita", false));
        // A refusal surfaces as a plain Exception carrying the server's text.
        Assert.Equal("Id sau parolă greșită.", refused.Message);
    }

    [Fact]
    public async Task TheSignInPageReachesTheHostedAddressThatTheSettingNames()
    {
        using var api = new Client();
        // Access returns the raw HTTP reply, which the using statement disposes.
        using var reply = await api.Access("register", "signin_hosted", StubServer.Password, null, new Options().Device, "login");
        Assert.True(reply.IsSuccessStatusCode);
        // VideoServer is Options.PublicServer here, and the Sync(0) that follows must succeed on
        // the new session.
        Assert.Equal(Options.PublicServer, api.VideoServer);
        await api.Sync(0);
    }

    [Fact]
    public async Task APreviewWindowSignsInAtTheAddressItIsHanded()
    {
        string own = stub.Url.Replace("127.0.0.1", "localhost");
        using var api = new Client();
        await api.Login(new Options { Address = own, Id = "signin_preview" }, StubServer.Password, true);
        // A preview keeps the exact address it was handed, here with localhost in place of
        // 127.0.0.1.
        Assert.Equal(own, api.VideoServer);
    }

    [Fact]
    public async Task KeepSignedInStoresTheTicketThatTheNextStartResumesWith()
    {
        var pref = new Options { Address = Options.PublicServer };
        using (var page = new Client())
        {
            using var reply = await page.Access("register", "signin_keep", StubServer.Password, null, pref.Device, "partial");
            // The ticket is read from the partial reply and stored through Remember. The next
            // Client then logs in with an empty password and the two extra true flags, and it
            // resumes from pref.Ticket.
            string? ticket = Client.Value(JsonSignature.ReadTrusted(await reply.Content.ReadAsStringAsync()), "ticket");
            pref.Id = page.Me!;
            pref.Remember(ticket!);
        }
        using var next = new Client();
        await next.Login(pref, "", false, true, true);
        Assert.Equal("signin_keep", next.Me);
        // After resuming, pref still holds a non-empty ticket.
        Assert.NotEqual("", pref.Ticket);
    }

    [Fact]
    public async Task TheSignInPageSendsTheAuthenticatorsCodeWhenTheServerAsksForIt()
    {
        using var owner = await stub.SignUp("signin_otp");
        // begin returns the authenticator's secret, and confirm with a current code turns the
        // factor on. AccountTests.Code computes that code from the secret.
        string key = (await owner.Factor("begin", "", StubServer.Password)).GetProperty("secret").GetString()!;
        await owner.Factor("confirm", AccountTests.Code(key));
        using var page = new Client();
        // Without a code the server answers 428 Precondition Required. The second request,
        // carrying the code, succeeds.
        using (var asked = await page.Access("login", "signin_otp", StubServer.Password, null, "device", "login"))
            Assert.Equal(System.Net.HttpStatusCode.PreconditionRequired, asked.StatusCode);
        using var reply = await page.Access("login", "signin_otp", StubServer.Password, AccountTests.Code(key), "device", "login");
        Assert.True(reply.IsSuccessStatusCode);
        await page.Sync(0);
    }
}
