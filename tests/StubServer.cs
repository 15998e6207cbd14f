using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LorviVex;
using Xunit;

// Options.Folder and the VALRAREN_SERVER setting are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServer>;

/// <summary>
/// Starts stubs/Server, which is built with the tests, on a free loopback port with its own data
/// folder (VALRAREN_ADMIN=admin_test), points the hosted-server setting at it, and stops it at the end.
/// </summary>
public sealed class StubServer : IDisposable
{
    public const string Password = "parola-test-1";
    public string Url { get; }
    public string Data { get; } = Directory.CreateTempSubdirectory("LorviVexStub-").FullName;
    readonly Process process;

    public StubServer()
    {
        using (var free = new TcpListener(IPAddress.Loopback, 0))
        {
            free.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        }
        string tests = AppContext.BaseDirectory;
        while (Path.GetFileName(tests.TrimEnd('/')) != "tests") tests = Path.GetDirectoryName(tests.TrimEnd('/'))!;
        string build = Path.GetRelativePath(tests, AppContext.BaseDirectory);
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(tests, "..", "stubs", "Server", build, "Server.dll"), Url.TrimEnd('/'), Path.Combine(Data, "server") } };
        start.Environment["VALRAREN_ADMIN"] = "admin_test";
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        process = Process.Start(start)!;
        using var health = new HttpClient();
        for (int i = 0; ; i++)
        {
            try { if (health.GetStringAsync(Url + "health").Result == "ok") break; }
            catch (AggregateException) when (i < 100 && !process.HasExited) { Thread.Sleep(200); }
        }
        Options.Folder = Path.Combine(Data, "client");
        Environment.SetEnvironmentVariable("VALRAREN_SERVER", Url);
    }

    /// <summary>Registers a new account and returns its signed-in client, as the sign-in does.</summary>
    public async Task<Client> SignUp(string id)
    {
        var api = new Client();
        await api.Login(new Options { Address = Url, Id = id }, Password, true);
        return api;
    }

    /// <summary>One asks, the other accepts, as the contact menu's "add" does on both sides.</summary>
    public async Task Friends(Client a, Client b)
    {
        await a.Call("add", b.Me!);
        await b.Call("add", a.Me!);
    }

    /// <summary>Two new accounts that are friends.</summary>
    public async Task<(Client A, Client B)> Pair(string a, string b)
    {
        var one = await SignUp(a); var two = await SignUp(b);
        await Friends(one, two);
        return (one, two);
    }

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
        Directory.Delete(Data, true);
    }
}
