/*
 * Starts the app in one of two ways and fetches signed updates. OnStartup opens a single window
 * from saved options. StartPreview instead launches a bundled local server with fresh demo
 * credentials, waits for it to answer, then opens, logs in and fills two side-by-side windows; its
 * local Stop function owns the server process and runs on exit or failure. Release.Download reads
 * an advertised version, downloads a signature and an installer under size caps, and accepts them
 * only if Verify confirms the RSA-PSS signature and the installer's own file version.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;

namespace LorviVex;

sealed class EmptyTextVisibility: IValueConverter
{
    /// <summary>
    /// A count of exactly 0 gives Visible; any other count, or a value that is not an int, gives
    /// Collapsed.
    /// </summary>
    public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture) => value is int count && count == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only one-way bindings can use this converter, because converting back always throws.
    /// </summary>
    public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

public partial class App: Application
{
    private readonly Mutex running = new(false, Options.Alpha ? "ValrarenAlpha29" : "ValrarenMessengerWpf16");
    private bool ownsMutex;
    private async void StartPreview(bool showPasswords = false)
    {
      var server = Path.Combine(AppContext.BaseDirectory, "Server", "Server.exe");
      Process process = null;
      // Keeps the app alive while no window is shown during setup; it switches to closing with the
      // main window only after both windows are up.
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      void Stop()
      {
        if (process is null) return;
        try
        {
          if (!process.HasExited)
          {
            process.Kill();
            process.WaitForExit(3500);
          }
        }
        catch (InvalidOperationException) { }
        finally
        {
          process.Dispose();
          process = null;
        }
      }
      Exit += (_, _) => Stop();
      try
      {
        if (!File.Exists(server)) throw new IOException("Extrage tot folderul, inclusiv Server.");
        var folder = Directory.CreateTempSubdirectory("ValrarenPreview-");
        Options.Folder = folder.FullName;
        string url;
        // Binding to port 0 makes the OS pick a free loopback port; the listener is closed before
        // the server starts so the server can bind that port.
        using (var free = new TcpListener(IPAddress.Loopback, 0))
          {
            free.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
          }
        // A sign-in after Deconectare goes to this server too.
        Client.Server = url;
        var start = new ProcessStartInfo(server)
        {
          WorkingDirectory = Path.GetDirectoryName(server),
          UseShellExecute = false,
          CreateNoWindow = true
        };
        // Strips inherited VALRAREN_ variables so only the values set below reach the child server.
        foreach (var key in start.Environment.Keys.Where(k => k.StartsWith("VALRAREN_", StringComparison.OrdinalIgnoreCase)).ToArray()) start.Environment.Remove(key);
        start.Environment["VALRAREN_URL"] = url.TrimEnd('/');
        start.Environment["VALRAREN_DATA"] = Path.Combine(folder.FullName, "Data");
        start.Environment["VALRAREN_DEMO"] = "1";
        string[] ids = ["mara_test", "alex_test"];
        // 24 random bytes become a 48-character hex password, new for every run.
        var passwords = ids.Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(24))).ToArray();
        for (var i = 0; i < 2; i++) start.Environment[$"VALRAREN_PASS_{ids[i]}"] = passwords[i];
        process = Process.Start(start) ?? throw new IOException("Serverul local nu a pornit.");
        using var health = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // Polls up to 50 times, each attempt limited to 2 seconds plus a 180 ms pause, and stops
        // early once social-version returns exactly "1"; a server that exits meanwhile aborts
        // setup.
        for (var i = 0; i < 50; i++)
        {
          if (process.HasExited) throw new IOException("Serverul de test s-a oprit.");
          try
          {
            if (await health.GetStringAsync($"{url}social-version") is "1") break;
          }
          catch (HttpRequestException) { }
          catch (TaskCanceledException) { }
          await Task.Delay(180);
        }
        var area = SystemParameters.WorkArea;
        // For a 1000-pixel work area, (1000-40)/2 = 480 is clamped to 396.
        var width = Math.Clamp((area.Width - 40) / 2, 344, 396);
        var windows = new List<Main>();
        for (var i = 0; i < 2; i++)
        {
          var options = new Options
          {
            Address = url,
            Id = ids[i],
            Width = width,
            Height = Math.Min(730, area.Height - 26),
            MinimizeToTray = false,
            Position = new(area.Left + Math.Max(0, (area.Width - 2 * width - 18) / 2) + i * (width + 18), area.Top + 12)
          };
          if (i == 0) UI.Theme(options);
          var window = new Main(options);
          // Both accounts log in with the passwords handed to the server, so sample content can be
          // created through each window's Api.
          await window.Api.Login(options, passwords[i], false);
          if (i == 0)
          {
            await window.Api.Call("photo", "", Convert.ToBase64String(LorviVex.Main.AvatarBytes(1, 0, 0)));
          }
          else await window.Api.Call("face", "", "", 7);
          await window.Api.Publish(i == 0 ? "Bun venit! Aici apar momentele noastre." : "Seară de film? 🍿", true, null);
          await window.Api.Publish(i == 0 ? "Cine joacă Sudoku Battle?" : "Eu! Și după aceea alegem un clip pentru Watch Party.", false, null);
          windows.Add(window);
        }
        // The first window becomes the main window, so after the mode change below, closing it
        // ends the app and, through Exit, stops the server.
        MainWindow = windows[0];
        foreach (var window in windows)
        {
          window.Show();
          await window.Home();
          window.PreviewTitle();
        }
        if (showPasswords)
        {
          var notes = Path.Combine(folder.FullName, "Parole-test.txt");
          // The password file lives in the temporary folder and is removed on exit; delete errors
          // are ignored.
          Exit += (_, _) =>
          {
            try { File.Delete(notes); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
          };
          File.WriteAllLines(notes,
          [
            $"Valraren! Test 0.28   •   {url}",
            "Valabile doar în această sesiune locală. Nu le reutiliza.",
            "",
            ids[0], passwords[0],
            "",
            ids[1], passwords[1]
          ]);
        }
        ShutdownMode = ShutdownMode.OnMainWindowClose;
      }
      catch (Exception ex)
      {
        // Any setup failure kills the server before the message box, then ends the app.
        Stop();
        MessageBox.Show("Nu am putut porni testul local. " + ex.Message, "Valraren!");
        Shutdown();
      }
    }
    protected override void OnExit(ExitEventArgs e)
    {
        if (ownsMutex) running.ReleaseMutex();
        running.Dispose();
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args is ["--preview" or "--preview-passwords"])
        {
          StartPreview(e.Args[0] == "--preview-passwords");
          return;
        }
        // A second normal start finds the mutex taken and ends without a window; a restart in
        // login mode waits for the closing instance to let it go.
        if (!(ownsMutex = running.WaitOne(e.Args.FirstOrDefault() == "--login" ? 10000 : 0)))
        {
          Shutdown();
          return;
        }
        var options = Options.Load();
        if (e.Args is ["--login", "--server", var chosen]) Client.Server = Uri.UnescapeDataString(chosen);
        // In Alpha builds a saved address other than the fixed one, or the one --server names, is
        // replaced, and Ticket is cleared along with it.
        if (Options.Alpha && options.Address != Client.Server)
        {
          options.Address = Client.Server;
          options.Ticket = "";
        }
        UI.Theme(options);
        MainWindow = new Main(options);
        MainWindow.Show();
    }
}

public static class Release
{
    public static async Task<Version> Download(string address, Version current, string folder)
    {
        var source = new Uri(Client.Address(address));
        // Plain HTTP is accepted only for loopback addresses.
        if (source.Scheme != "https" && !source.IsLoopback) throw new IOException("Este necesar HTTPS.");
        // With redirects off, a 3xx reply fails at EnsureSuccessStatusCode instead of moving the
        // download elsewhere.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = source };
        // One four-minute budget covers all three requests together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        async Task Get(string suffix, Stream target, long limit)
        {
          using var result = await http.GetAsync("updates/windows" + suffix, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
          result.EnsureSuccessStatusCode();
          // The Content-Length check rejects early; the loop below still enforces the cap when the
          // header is absent. With limit 64, reading 70 bytes leaves -6 and throws.
          if (result.Content.Headers.ContentLength > limit) throw new InvalidDataException("Dimensiune prea mare.");
          using var content = await result.Content.ReadAsStreamAsync(timeout.Token);
          var buffer = new byte[65536];
          int read;
          while ((read = await content.ReadAsync(buffer, timeout.Token)) > 0)
          {
            limit -= read;
            if (limit < 0) throw new InvalidDataException("Descărcare prea mare.");
            await target.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
          }
        }
        using var meta = new MemoryStream();
        await Get("", meta, 64);
        var next = Version.Parse(System.Text.Encoding.ASCII.GetString(meta.ToArray()));
        // Returns null when the advertised version is not newer, e.g. 1.4.1 against current 1.4.1.
        if (next <= current) return null;
        var path = Path.Combine(folder, "Valraren-Setup.exe");
        // CreateNew fails if a previous .sig or installer file is already in the folder.
        await using (var sig = File.Open(path + ".sig", FileMode.CreateNew, FileAccess.Write))
          await Get("/signature", sig, 512);
        await using (var package = File.Open(path, FileMode.CreateNew, FileAccess.Write))
          await Get("/setup", package, 200L << 20);
        await using var input = File.OpenRead(path);
        if (await Task.Run(() => Verify(input)) != next) throw new InvalidDataException("Versiunea primită diferă.");
        return next;
    }
    /// <summary>
    /// Formats three components, for example "1.4.2".
    /// </summary>
    public static string Current => typeof(Release).Assembly.GetName().Version.ToString(3);

    // Even when the TLS download channel is trusted, the app asks for an independent check of
    // the package.
    public static Version Verify(FileStream package)
    {
        using var key = RSA.Create();
        using var reader = new StreamReader(typeof(Release).Assembly.GetManifestResourceStream("release.pem")!);
        key.ImportFromPem(reader.ReadToEnd());
        // Looks for the signature beside the package under the same ".sig" name Download writes.
        var detached = new FileInfo(package.Name + ".sig");
        // The signature must be exactly the key size in bytes (256 for a 2048-bit key) before the
        // SHA-256 PSS check runs.
        if (!detached.Exists || detached.Length != key.KeySize / 8
          || !key.VerifyData(package, File.ReadAllBytes(detached.FullName), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
          throw new InvalidDataException("Semnătura lipsește sau pachetul a fost modificat. Instalarea a fost oprită.");
        // Reads the version from the installer's own version resource, which the signature covers.
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(package.Name);
        return new(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart);
    }
}
