/*
 * Runs the account features against the shared stub: each test signs up fresh accounts through
 * StubServer.SignUp, drives them with Client calls and checks both the replies and the server's
 * refusal messages. Code computes the current authenticator code from the secret the server hands
 * back, and Wrong derives a code that cannot match it. Mailed reads the last code the server wrote
 * to its outbox, so the factor, recovery and mail flows finish with no one typing. The update test
 * fetches the three updates/windows routes over plain HTTP and verifies the package with the
 * embedded release.pem.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using LorviVex;
using Xunit;

/// <summary>The account menu's security dialog, password reset, profile, admin window and update check against the stub.</summary>
[Collection("stub")]
public sealed class AccountTests(StubServer stub)
{
    /// <summary>The authenticator app's current code for a base32 key (RFC 6238: SHA-1, 30 s, 6 digits).</summary>
    internal static string Code(string key)
    {
        // Each base32 letter becomes its 5-bit index, padded to five digits; 'B' is 1 and becomes
        // 00001. The bits are then concatenated, so a 16-letter key gives 80 bits.
        var bits = string.Concat(key.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // The bit string is cut into whole bytes and any tail shorter than 8 bits is dropped, so
        // 80 bits give a 10-byte HMAC key.
        var secret = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is the number of 30-second steps since the Unix epoch. Reversing its byte
        // order before BitConverter yields the 8 big-endian bytes the RFC hashes, on a
        // little-endian host.
        var h = HMACSHA1.HashData(secret, BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30)));
        // The low 4 bits of the last hash byte pick an offset from 0 to 15. Four bytes are read
        // big-endian from there and the sign bit is masked off. The remainder modulo one million
        // is padded to six digits, so 42 becomes 000042.
        return ((BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(h[^1] & 15)) & 0x7fffffff) % 1_000_000).ToString("D6");
    }
    /// <summary>
    /// Adding half a million modulo a million always gives a different six-digit code: 123456
    /// becomes 623456, and 700000 becomes 200000.
    /// </summary>
    static string Wrong(string key) => ((int.Parse(Code(key)) + 500_000) % 1_000_000).ToString("D6");
    /// <summary>
    /// Sign-in options aimed at the stub's URL for one account id, for the Login, Recover and
    /// RequestEmail calls made on a fresh Client.
    /// </summary>
    Options For(string id) => new() { Address = stub.Url, Id = id };
    /// <summary>The code in the last mail the stub wrote to its outbox for the address.</summary>
    string Mailed(string to) => File.ReadLines(Path.Combine(stub.Data, "server", "outbox.txt")).Last(l => l.StartsWith(to + "\t")).Split('\t')[2];

    [Fact]
    public async Task TheAuthenticatorIsTurnedOnAndSignInAsksForItsCodeAndTheBackupCodeResetsThePassword()
    {
        using var api = await stub.SignUp("a24_mara");
        // A new account starts with the authenticator off, an empty mail address and zero backup
        // codes.
        Assert.Equal(new SecurityInfo(false, "", true, 0), await api.Security());
        // Starting enrolment needs the password and returns the base32 secret that the
        // authenticator app would store.
        string key = (await api.Factor("begin", "", StubServer.Password)).GetProperty("secret").GetString()!;
        // Confirming with a live code turns the factor on and returns one backup code, which is
        // why Codes reads 1 below.
        string rescue = (await api.Factor("confirm", Code(key))).GetProperty("rescue").GetString()!;
        var info = await api.Security();
        Assert.Equal((true, 1), (info.Otp, info.Codes));
        // Without a prompt for the second factor, a correct password alone ends in NeedFactor.
        using (var plain = new Client()) await Assert.ThrowsAsync<NeedFactor>(() => plain.Login(For("a24_mara"), StubServer.Password, false));
        using (var asked = new Client())
        {
            await asked.Login(For("a24_mara"), StubServer.Password, false, prompt: () => Code(key));
            Assert.Equal("a24_mara", asked.Me);
        }
        // A backup code sets a new password from a client that is not signed in.
        using (var reset = new Client()) await reset.Recover(For("a24_mara"), "a24_mara", rescue, "parola-noua-1");
        // The backup code turned the authenticator off, so the password alone signs in.
        using (var lost = new Client()) await lost.Login(For("a24_mara"), "parola-noua-1", false);
        // Enrolment starts again with a new secret and the password now in force.
        key = (await api.Factor("begin", "", "parola-noua-1")).GetProperty("secret").GetString()!;
        await api.Factor("confirm", Code(key));
        // With the password and a current code, a backup code is issued on demand. It is kept for
        // the recovery after the authenticator is turned off.
        string code = await api.Recovery("parola-noua-1", Code(key));
        await api.Factor("disable", Code(key), "parola-noua-1");
        Assert.False((await api.Security()).Otp);
        // The backup code issued earlier still resets the password while the authenticator is off.
        using (var again = new Client()) await again.Recover(For("a24_mara"), "a24_mara", code, "parola-noua-2");
        using var back = new Client();
        await back.Login(For("a24_mara"), "parola-noua-2", false);
    }

    [Fact]
    public async Task AWrongPasswordOrAuthenticatorCodeIsRefused()
    {
        using var api = await stub.SignUp("a24_wrong");
        // A wrong password stops enrolment before any secret is issued, and the server's message
        // arrives on a plain Exception.
        Assert.Equal("Parola nu este corectă.", (await Assert.ThrowsAsync<Exception>(() => api.Factor("begin", "", "parola-gresita"))).Message);
        string key = (await api.Factor("begin", "", StubServer.Password)).GetProperty("secret").GetString()!;
        // A wrong code at confirmation leaves the authenticator off, as the next assertion checks.
        Assert.Equal("Codul din aplicație nu este corect.", (await Assert.ThrowsAsync<Exception>(() => api.Factor("confirm", Wrong(key)))).Message);
        Assert.False((await api.Security()).Otp);
        await api.Factor("confirm", Code(key));
        // A wrong code from the prompt ends in NeedFactor again instead of a sign-in.
        using (var signIn = new Client()) await Assert.ThrowsAsync<NeedFactor>(() => signIn.Login(For("a24_wrong"), StubServer.Password, false, prompt: () => Wrong(key)));
        // Disabling needs both a right code and the right password; failing either one leaves Otp
        // on.
        await Assert.ThrowsAsync<Exception>(() => api.Factor("disable", Wrong(key), StubServer.Password));
        await Assert.ThrowsAsync<Exception>(() => api.Factor("disable", Code(key), "parola-gresita"));
        Assert.True((await api.Security()).Otp);
    }

    [Fact]
    public async Task AnAddressIsConfirmedByMailAndAMailedCodeResetsThePassword()
    {
        using var api = await stub.SignUp("mail_ana");
        // Adding an address mails one confirmation code, which Mailed then reads back from the
        // outbox.
        Assert.Equal(1, (await api.Check("check-mail", "ana@example.ro", 0)).Sent);
        Assert.Equal("ana@example.ro", (await api.Call("verify-mail", "", "", Mailed("ana@example.ro"))).Mail);
        Assert.Equal("ana@example.ro", (await api.Security()).Mail);
        string key = (await api.Factor("begin", "", StubServer.Password)).GetProperty("secret").GetString()!;
        await api.Factor("confirm", Code(key));
        using var reset = new Client();
        // A mailed reset sends a code to the confirmed address of the named account.
        await reset.RequestEmail(For("mail_ana"), "mail_ana");
        await reset.Recover(For("mail_ana"), "mail_ana", Mailed("ana@example.ro"), "parola-noua-2");
        // Unlike a backup code, a mailed code leaves the authenticator on, so the next sign-in
        // still asks for its code.
        Assert.True((await api.Security()).Otp);
        using var back = new Client();
        await back.Login(For("mail_ana"), "parola-noua-2", false, prompt: () => Code(key));
    }

    [Fact]
    public async Task AFriendReadsTheSavedProfileAndNoPhotoWhenItIsNotShared()
    {
        using Client pia = await stub.SignUp("a24_pia"), ion = await stub.SignUp("a24_ion");
        await stub.Friends(pia, ion);
        // A three-byte photo is uploaded, so there is a photo the friend could be shown.
        await pia.Call("photo", "", Convert.ToBase64String([1, 2, 3]));
        await pia.SaveProfile(new ProfileInfo("Pia", "Pop", "pixi", "despre", ShareName: true, ShareAbout: true, SharePhoto: false));
        var seen = await ion.Profile("a24_pia");
        // The shared name, alias and about text are visible, and the photo flag reads false.
        Assert.Equal(("Pia", "Pop", "pixi", "despre", false), (seen.FirstName, seen.LastName, seen.Alias, seen.About, seen.SharePhoto));
        var contact = (await ion.Sync(0)).Contacts.Single(c => c.Id == "a24_pia");
        Assert.Equal("pixi", contact.Alias);
        // Asking for an unshared photo leaves nothing in the client's photo cache.
        await ion.Photo("a24_pia", contact.Photo);
        Assert.False(ion.Photos.ContainsKey("a24_pia"));
    }

    [Fact]
    public async Task PickingAFaceClearsTheUploadedPhoto()
    {
        using var api = await stub.SignUp("a24_face");
        await api.Call("photo", "", Convert.ToBase64String([1, 2, 3]));
        Assert.NotNull((await api.Sync(0)).Photo);
        // Choosing face 7 replaces the uploaded photo, so the next sync shows the face and no
        // photo.
        await api.Call("face", "", "", 7);
        var feed = await api.Sync(0);
        Assert.Equal((7, null), (feed.Face, feed.Photo));
    }

    [Fact]
    public async Task TheAdminResolvesReportsBacksUpAndSuspendsAnAccountThatThenCannotSignIn()
    {
        using Client admin = await stub.SignUp("admin_test"), spam = await stub.SignUp("admin_spam"), reporter = await stub.SignUp("admin_reporter");
        // This account reports itself as admin in its sync, and the admin calls below depend on
        // that.
        Assert.True((await admin.Sync(0)).Admin);
        await reporter.Call("report", "admin_spam", "reclame");
        // The list is narrowed by the admin_ text so that accounts of other tests in the shared
        // stub stay out. Users come sorted by id, and only the admin has the admin flag.
        var open = await admin.AdminList("admin_");
        Assert.Equal([new UserRow("admin_reporter", false, false), new UserRow("admin_spam", false, false), new UserRow("admin_test", true, false)], open.Users);
        var issue = open.Issues.Single(i => i.Reporter == "admin_reporter");
        Assert.Equal(("admin_spam", "reclame"), (issue.Peer, issue.Reason));
        // Resolving by id removes the report even from the unfiltered list.
        await admin.Call("admin-resolve", "", "", issue.Id);
        Assert.DoesNotContain((await admin.AdminList()).Issues, i => i.Id == issue.Id);
        // Backup returns the name of a file the server has written under server/Backups in the
        // data folder.
        Assert.True(File.Exists(Path.Combine(stub.Data, "server", "Backups", await admin.Backup())));
        await admin.Call("admin-suspend", "admin_spam");
        Assert.True((await admin.AdminList("admin_spam")).Users.Single().Suspended);
        // Suspension ends the account's live session, so its next sync throws SessionExpired, and
        // a new sign-in is refused with the suspension message.
        await Assert.ThrowsAsync<SessionExpired>(() => spam.Sync(0));
        using (var again = new Client())
            Assert.Equal("Contul este suspendat.", (await Assert.ThrowsAsync<Exception>(() => again.Login(For("admin_spam"), StubServer.Password, false))).Message);
        // Activation lifts the suspension, and the same password signs in again.
        await admin.Call("admin-activate", "admin_spam");
        using var back = new Client();
        await back.Login(For("admin_spam"), StubServer.Password, false);
    }

    [Fact]
    public async Task ANonAdminIsRefusedTheAdminWindow()
    {
        using var api = await stub.SignUp("guest_ion");
        Assert.False((await api.Sync(0)).Admin);
        // An account without the admin flag is refused the admin list with the access message.
        Assert.Equal("Acces interzis.", (await Assert.ThrowsAsync<Exception>(() => api.AdminList())).Message);
    }

    /// <summary>
    /// Release.Download and Verify sit beside the WPF App in src/Valraren.cs, so they don't compile
    /// here: this reads updates/windows as Download does and checks the package as Verify does, with
    /// the app's own release.pem.
    /// </summary>
    [Fact]
    public async Task TheServedSetupIsSignedForTheAppsKeyAndAChangedOneFailsVerify()
    {
        using var http = new HttpClient { BaseAddress = new Uri(stub.Url) };
        // The version route answers 0.0.0 until a package exists.
        Assert.Equal("0.0.0", await http.GetStringAsync("updates/windows"));
        string setup = Path.Combine(stub.Data, "server", "Valraren-Setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(setup)!);
        // Any file with version resources will do, so the xUnit assembly is copied in as the
        // package. The version route then reports its major.minor.build.
        File.Copy(typeof(Assert).Assembly.Location, setup);
        var version = FileVersionInfo.GetVersionInfo(setup);
        Assert.Equal($"{version.FileMajorPart}.{version.FileMinorPart}.{version.FileBuildPart}", await http.GetStringAsync("updates/windows"));
        // The signature and the package are fetched as raw bytes from their two routes.
        byte[] signature = await http.GetByteArrayAsync("updates/windows/signature"), package = await http.GetByteArrayAsync("updates/windows/setup");
        using var key = RSA.Create();
        using (var pem = new StreamReader(typeof(AccountTests).Assembly.GetManifestResourceStream("release.pem")!)) key.ImportFromPem(pem.ReadToEnd());
        // An RSA signature is as long as the modulus, 256 bytes for a 2048-bit key. This checks
        // that the signing key has the app key's size.
        Assert.Equal(key.KeySize / 8, signature.Length);
        // Verification must use the same PSS padding over SHA-256 that the server signs with, or
        // even an unchanged package fails.
        Assert.True(key.VerifyData(package, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        package[^1] ^= 1;
        // Flipping one bit of the last byte is enough to fail verification.
        Assert.False(key.VerifyData(package, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }
}
