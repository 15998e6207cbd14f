/*
 * Holds the client's settings and saves them as JSON in a per-user local application data folder.
 * Load tries the current file first, then migrates the previous file version, then takes only an
 * account id from a legacy text file, and otherwise returns defaults. Save writes to a temporary
 * file and then moves it over the real one. Remember and Resume encrypt and decrypt the sign-in
 * token with Windows data protection, using Id and Address as entropy, so both must be unchanged
 * between the two calls.
 */
using System.IO; using System.Text; using System.Text.Json; using System.Windows;
namespace LorviVex;

/// <summary>A server reply that fails a security check; its message is shown as is.</summary>
public sealed class ServerSecurityException(string message) : Exception(message);

/// <summary>Servers chosen in the server picker, kept by normalized address.</summary>
public static class TrustedServer
{
    /// <summary>
    /// Lower-case scheme and host, no default port and one trailing slash, so
    /// "HTTP://127.0.0.1:5191" and "http://127.0.0.1:5191/" match; other text is only trimmed.
    /// </summary>
    public static string Normalize(string address) =>
        Uri.TryCreate(address.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) ? uri.AbsoluteUri : address.Trim();

    /// <summary>Adds the address to servers.txt in the settings folder once.</summary>
    public static void Remember(string address)
    {
        string file = Path.Combine(Options.Folder, "servers.txt"), entry = Normalize(address);
        if (File.Exists(file) && File.ReadAllLines(file).Contains(entry)) return;
        Directory.CreateDirectory(Options.Folder);
        File.AppendAllLines(file, [entry]);
    }
}

/// <summary>The local history kept for one signed-in account: the peers and rooms it holds.</summary>
public sealed record Identity(string Id, HashSet<string> Peers);

/// <summary>Authentication factor required or already submitted by the client.</summary>
public sealed class NeedFactor : Exception { public NeedFactor() : base("Introdu codul din aplicația de autentificare.") { } }

/// <summary>Options shared by client variants.</summary>
public sealed class Options
{
    /// <summary>The hosted server; the VALRAREN_SERVER environment variable points it elsewhere, such as a local server.</summary>
    public static string PublicServer => Environment.GetEnvironmentVariable("VALRAREN_SERVER") is { Length: > 0 } server ? server : "https://api.messenger.example/";
    public const string Local = "http://127.0.0.1:5191/";

    /// <summary>The default chat server, the one an empty address falls back to.</summary>
    public static string Host => Alpha ? PublicServer : Local;

    /// <summary>
    /// Fixed to true, so Folder and the default Address always take their first branch.
    /// </summary>
    public static bool Alpha => true;

    /// <summary>
    /// Static and computed once when the type is first used; changing it later redirects every
    /// following Load and Save.
    /// </summary>
    public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Alpha ? "ValrarenAlphaClient" : "Valraren");

    public int IdleMinutes { get; set; } = 10;

    /// <summary>Default chat server.</summary>
    public string Address { get; set; } = Host;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Face { get; set; }
    /// <summary>This install's device id, sent with each sign-in; a new one is made on a server change.</summary>
    public string Device { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Unread counts per peer and the muted peers of the signed-in account.</summary>
    public Dictionary<string, int> Unread { get; set; } = new();
    public HashSet<string> Muted { get; set; } = new();
    public int MusicStatusTune { get; set; }
    public List<Identity> Identities { get; set; } = new();
    public string Color { get; set; } = "#5842BA";
    public bool Frost { get; set; } = true;
    public bool Sound { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool Notifications { get; set; } = true;
    public Dictionary<string, string> ContactSounds { get; set; } = new();
    public string MessageSound { get; set; } = "";
    public string BuzzSound { get; set; } = "";
    public bool Motion { get; set; } = true;
    public bool BuzzEffects { get; set; } = true;
    public MessageStyle TextStyle { get; set; } = new();
    public string Gradient { get; set; } = "#006F9C";
    public bool ReadReceipts { get; set; } = true;
    public bool Typing { get; set; } = true;
    public bool Downloads { get; set; } = true;

    /// <summary>Last signed-in account token, protected with the Windows user account. Empty until sign-in succeeds once.</summary>
    public string Ticket { get; set; } = "";
    public double Width { get; set; } = 382;
    public double Height { get; set; } = 660;
    public double ChatWidth { get; set; } = 820;
    public double ChatHeight { get; set; } = 656;
    public bool AutoUpdates { get; set; }
    public bool Dark { get; set; }
    public bool Classic { get; set; }
    public bool PreviewMessages { get; set; }

    public Point? Position { get; set; }
    public Point? ChatPosition { get; set; }

    static string FilePath => Path.Combine(Folder, "wpf06.json");

    /// <summary>Loads settings, migrating the previous file on first start. A missing file means first run and is not fatal.</summary>
    public static Options Load()
    {
        try
        {
            // A file holding only JSON null deserializes to null and falls back to defaults;
            // properties missing from the JSON keep their initializer values.
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Options>(File.ReadAllText(FilePath)) ?? new();
            var previous = Path.Combine(Folder, "wpf05.json");
            if (File.Exists(previous) && JsonSerializer.Deserialize<Options>(File.ReadAllText(previous)) is { } old)
            {
                // The local development server moved to a new port.
                if (old.Address == "http://127.0.0.1:5190/") old.Address = Local;
                // Cleared for every migrated file; the address may have been rewritten just above,
                // and a changed address would make the old ticket's entropy stop matching in
                // Resume.
                old.Ticket = "";
                return old;
            }
            var legacy = Path.Combine(Folder, "client.txt");
            // Only the first line is read; an empty legacy file gives an empty Id.
            if (File.Exists(legacy)) return new Options { Id = File.ReadLines(legacy).FirstOrDefault() ?? "" };
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or JsonException) { }
        // Reached after I/O, access or JSON failures, or when no file exists; any other exception
        // type propagates to the caller.
        return new();
    }

    /// <summary>Saves atomically.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Unique temporary file: two client instances must not corrupt each other's write.
        var temporary = FilePath + "." + Environment.ProcessId;
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        // A failure before this move leaves the previous settings file untouched.
        File.Move(temporary, FilePath, overwrite: true);
    }

    // Per Windows account only: another account on the same machine cannot read it.
    // Entropy binds the token to this account id and server address.
    byte[] Entropy => Encoding.UTF8.GetBytes(Id + "|" + Address);

    public void Remember(string token) => Ticket = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
        Encoding.UTF8.GetBytes(token), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));

    /// <summary>Restores the stored token; throws when this Windows account is not the one that saved it.</summary>
    public string Resume() => Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
        Convert.FromBase64String(Ticket), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
}
