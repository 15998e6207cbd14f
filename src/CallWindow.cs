/*
 * Hosts a call inside an embedded Edge WebView2 page and relays data between that page and the
 * server. The server pushes call state through Sync. After the first accepted state, StartMedia
 * builds the browser and restricts its navigation, permissions and network access. The page sends
 * back JSON messages: "ready" gets the ICE servers and unlocks delivery of the remote description or the group roster,
 * "answer" and "link" become server calls, and "connected" stops the timeout. Every failure path
 * goes through Fail, which closes the window and reports the reason.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LorviVex;

/// <summary>
/// Sync, Deliver and the message handlers share the flags and cached state below, so they are
/// expected to run on the window's dispatcher thread.
/// </summary>
public sealed class CallWindow : Shell {
    private const string Page = "https://call.valraren.invalid/index.html";
    private readonly Client api;
    private readonly LiveCall call;
    private WebView2? browser;
    private readonly Button end;
    private readonly TextBlock status;
    private readonly Border stage;
    private readonly DispatcherTimer watchdog;
    private bool accepted, ready, closed, remote, delivered, connected;
    private string? sdp;
    private LiveCall? group;
    private string? lastRoster;
    private DateTime lastSync;
    /// <summary>
    /// When set, the hook runs on the browser core before navigation, and Fail writes failures to
    /// the console instead of showing a message box.
    /// </summary>
    internal static Func<CoreWebView2, Task>? TestStream { get; set; }
    internal CoreWebView2? Engine => browser?.CoreWebView2;
    public string Id => call.Id;

    /// <summary>
    /// An incoming call that is not yet accepted gets an answer button before the end button; Sync
    /// removes it once the call is accepted. The watchdog fails the call when Main stops syncing.
    /// </summary>
    public CallWindow(Options prefs, Client api, LiveCall state, Contact? contact) : base(prefs, "Valraren! • Apel", 560, 620, 380, 420) {
        this.api = api; call = state; lastSync = DateTime.UtcNow;
        status = UI.T(state.Outgoing ? "Se apelează…" : state.Video ? "Apel video primit" : "Apel audio primit", 14, false, null);
        end = UI.Btn(state.Outgoing ? "Anulează" : "Refuză", Close, false);
        var buttons = UI.Row(end);
        if (!state.Outgoing && !state.Accepted) buttons.Children.Insert(0, UI.Margin(UI.Btn("Răspunde", async () => { try { await api.Call("call-accept", Id); } catch (Exception ex) { Fail(ex.Message); } }, true), 0, 0, 8, 0));
        stage = new Border { CornerRadius = new(12), ClipToBounds = true, Background = Brushes.Black };
        var title = UI.Stack(UI.T(contact?.Id ?? state.Room ?? state.Peer, 20, true, null), status);
        SetPage(UI.Margin(UI.Docked(stage, (Dock.Top, UI.Margin(title, 0, 0, 0, 12)), (Dock.Bottom, UI.Margin(buttons, 0, 12, 0, 0))), 18, 16, 18, 16));
        // Main syncs an active call about twice a second; 20 seconds without a sync means the
        // connection to the server is lost.
        watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        watchdog.Tick += (_, _) => { if (DateTime.UtcNow - lastSync > TimeSpan.FromSeconds(20)) Fail("Legătura cu serverul s-a pierdut."); };
        watchdog.Start();
        // A close from this side tells the server; RemoteClose skips that.
        Closed += (_, _) => { closed = true; watchdog.Stop(); DisposeMedia(); if (!remote) _ = End(); };
    }

    /// <summary>
    /// Reads settings from environment variables with the prefix VALRAREN_, such as VALRAREN_TURN_URL; an
    /// unset variable counts as empty. Each entry uses the browser's ICE server shape (urls,
    /// username, credential).
    /// </summary>
    internal static object[] IceServers() {
        string Read(string name) => Environment.GetEnvironmentVariable("VALRAREN_" + name) ?? "";
        var servers = new List<object>();
        var stun = Read("STUN_URL");
        var turn = Read("TURN_URL");
        if (Options.Alpha && stun == "") stun = "stun:stun.cloudflare.com:3478";
        if (stun != "") {
            // A STUN address that does not start with "stun:" throws rather than being skipped,
            // and the same applies to TURN below.
            if (!stun.StartsWith("stun:", StringComparison.Ordinal)) throw new InvalidOperationException("Adresa STUN este invalidă.");
            servers.Add(new { urls = stun });
        }
        if (turn != "") {
            var user = Read("TURN_USER");
            var credential = Read("TURN_PASSWORD");
            // A TURN entry is accepted only with a turn: or turns: scheme and a non-empty user and
            // password; any missing part throws.
            if ((!turn.StartsWith("turn:", StringComparison.Ordinal) && !turn.StartsWith("turns:", StringComparison.Ordinal)) ||
                user == "" || credential == "") throw new InvalidOperationException("Verifică adresa și datele de acces TURN.");
            servers.Add(new { urls = turn, username = user, credential });
        }
        return servers.ToArray();
    }
    /// <summary>
    /// Best-effort call: any failure of the call-end request is swallowed.
    /// </summary>
    private async Task End() { try { await api.Call("call-end", Id); } catch (Exception) { } }
    private void DisposeMedia() { if (browser == null) return; browser.Dispose(); browser = null; }
    /// <summary>
    /// Marks the close as coming from the other side before closing.
    /// </summary>
    public void RemoteClose() { remote = true; Close(); }
    private void Fail(string reason) {
        // Repeated failures after the window is closed are ignored, so at most one report is shown
        // per closed window.
        if (closed) return;
        Close();
        if (TestStream != null) Console.WriteLine("Media failure " + reason);
        else MessageBox.Show(reason, "Valraren! • Apel");
    }
    /// <summary>
    /// Each server update replaces the stored description, and a state with a Room becomes the
    /// group state used for roster delivery.
    /// </summary>
    public void Sync(LiveCall state) {
        if (closed) return;
        lastSync = DateTime.UtcNow;
        sdp = state.Description;
        if (state.Room != null) group = state;
        // The accepted flag makes this block run once, so StartMedia starts only one browser even
        // if several accepted states arrive.
        if (state.Accepted && !accepted) {
            accepted = true;
            status.Text = "Pregătesc dispozitivele…";
            end.Content = "Închide apelul";
            // When the button row holds exactly two controls, the first one is removed and only
            // the end button remains.
            if (end.Parent is StackPanel panel && panel.Children.Count == 2) panel.Children.RemoveAt(0);
            StartMedia();
        }
        Deliver();
    }
    /// <summary>
    /// Has two modes. In a group call it posts the roster whenever its serialized JSON differs from
    /// the last one sent, so two Syncs with identical links and waiting lists post only once.
    /// Otherwise it sends the remote description once, and only after the page reports ready.
    /// </summary>
    private void Deliver() {
        if (group != null && ready && !closed) {
            var roster = JsonSerializer.Serialize(new { type = "roster", links = group.Links, waiting = group.Waiting }, JsonSerializerOptions.Web);
            if (lastRoster != roster) browser!.CoreWebView2.PostWebMessageAsJson(lastRoster = roster);
            return;
        }
        if (!ready || delivered || sdp is null || closed) return;
        delivered = true;
        browser!.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "remote", sdp }));
    }
    private async void StartMedia() {
        try {
            var view = new WebView2();
            browser = view;
            stage.Child = view;
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Options.Folder, "WebView"), options);
            // The window can close while the environment is being created, so each await is
            // followed by a closed check before continuing.
            if (closed) return;
            await view.EnsureCoreWebView2Async(environment);
            if (closed) return;
            var core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            // Only the embedded call page may load; any other navigation is cancelled.
            core.NavigationStarting += (_, e) => { if (e.Uri != Page) e.Cancel = true; };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => {
                e.SavesInProfile = false;
                var trusted = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
                              uri.GetLeftPart(UriPartial.Authority) == "https://call.valraren.invalid";
                if (trusted && e.PermissionKind == CoreWebView2PermissionKind.Autoplay) {
                    e.State = CoreWebView2PermissionState.Allow;
                    return;
                }
                // For the trusted origin, the microphone is always left at its default state, and
                // the camera only when the call is a video call. Every other request, and every
                // request from another origin, is denied.
                if (!trusted || (e.PermissionKind != CoreWebView2PermissionKind.Microphone && (!call.Video || e.PermissionKind != CoreWebView2PermissionKind.Camera)))
                    e.State = CoreWebView2PermissionState.Deny;
            };
            // Every request goes through the handler below. The call page is served from the
            // assembly resource, and everything else gets a 404, so the page cannot fetch anything
            // else.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) => {
                if (e.Request.Uri == Page) {
                    var html = typeof(CallWindow).Assembly.GetManifestResourceStream("LorviVex.Call.html");
                    e.Response = environment.CreateWebResourceResponse(html, 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                } else e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            };
            core.WebMessageReceived += async (_, e) => {
                try {
                    using var document = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = document.RootElement;
                    var type = root.GetProperty("type").GetString();
                    if (type == "ready" && !closed) {
                        ready = true;
                        // The page learns the ICE servers, whether to ask for the camera, and the call's kind.
                        core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "start", ice = IceServers(), video = call.Video, group = group != null }));
                        Deliver();
                    } else if (type == "answer") {
                        status.Text = "Se conectează…";
                        await api.Call("call-answer", Id, root.GetProperty("data").GetString()!);
                    } else if (type == "link") {
                        var link = root.GetProperty("data").GetString();
                        // Sends an invite only when the link is not already among the group's
                        // links.
                        if (group?.Links.Any(l => l.Id == link) != true) await api.Call("call-invite", Id, link!);
                    } else if (type == "error") Fail("Nu am putut porni ferestra de apel.");
                    else if (type == "connected") {
                        connected = true;
                        status.Text = "Conectat";
                        stage.BorderThickness = new Thickness(1);
                        stage.BorderBrush = (Brush)TryFindResource("Cyan")!;
                        if (group != null) {
                            var remote = root.GetProperty("remote").GetInt32();
                            var local = root.GetProperty("localId").GetInt32();
                            // In group calls, the media id joins the page's two numbers: localId 3
                            // and remote 7 give "3:audio-live:7".
                            await api.Call("call-media", Id, local + ":audio-live:" + remote, MediaId.Number(local, "audio-live", remote));
                            bool media = root.GetProperty("media").GetBoolean();
                            status.Text = group.Room + " • " + (media ? "Conectat" : "Audio");
                        }
                    } else if (type == "end") Close();
                } catch (Exception ex) { Fail(ex.Message); }
            };
            // This event may not arrive on the UI thread, so Fail is marshalled to the dispatcher.
            core.ProcessFailed += (_, _) => { if (!closed) Dispatcher.InvokeAsync(() => Fail("Componenta de apel s-a oprit.")); };
            if (TestStream != null) await TestStream(core);
            if (!closed) core.Navigate(Page);
            // The page has 85 seconds after navigation to report "connected"; otherwise the call
            // fails with a timeout.
            await Task.Delay(TimeSpan.FromSeconds(85));
            if (!closed && !connected) Fail("Timpul de conectare a expirat.");
        } catch (WebView2RuntimeNotFoundException) { Fail("Instalează Microsoft Edge WebView2 Runtime pentru apeluri."); }
        catch (Exception ex) { if (!closed) Fail(ex.Message); }
    }
}

/// <summary>
/// Number form of a group media id for the call-media request: the page's local id in the high 32
/// bits and the remote id in the low ones, so 3 and 7 give 3 * 2^32 + 7. Every media id of a call
/// has the same kind, so kind does not change the number.
/// </summary>
static class MediaId {
    internal static long Number(int local, string kind, int remote) => ((long)local << 32) | (uint)remote;
}
