/*
 * Runs one watch-party window: a timer-driven Poll fetches the shared party state, Push renders it
 * in a heading and clock and sends it to an embedded player page, and host-only commands send
 * play, pause, seek or clip changes before rendering the returned state. The seq counter, revision
 * numbers and the closed flag let late async replies be dropped when newer state or a closed
 * window has overtaken them. TikTok clips also get a direct script probe of their player frame to
 * seek, pause and detect stalls or an ended clip. A second, optional browser hosts the voice chat,
 * tied to a per-session key that the join, poll, signal and leave calls carry.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LorviVex;

public class WatchWindow : Shell
{
    private const string Page = "https://valraren.messenger.wpf/watch";
    /// <summary>
    /// Playback browser; its CoreWebView2 exists only after Load finishes its async setup, so code
    /// that touches it checks for null or the loaded flag first.
    /// </summary>
    internal readonly WebView2 web;
    private readonly Client api;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private readonly TextBlock status;
    private readonly TextBlock clock;
    private readonly StackPanel controls;
    private readonly TextBlock heading;
    internal readonly Button change;
    private readonly bool host;
    /// <summary>
    /// Last party state from the server; replaced whole on each poll or command reply, and its
    /// Revision tells a real change from a repeat.
    /// </summary>
    internal PartyInfo state;
    private bool closed;
    /// <summary>
    /// True while a poll is awaiting the server, so timer ticks never overlap requests.
    /// </summary>
    private bool inFlight;
    /// <summary>
    /// Set when the page reports "loaded"; until then Push neither messages the page nor probes
    /// TikTok.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// True while a host command is awaiting the server; Poll, Command and ChangeClip all refuse to
    /// start while it is set.
    /// </summary>
    private bool sending;
    /// <summary>
    /// Bumped by each poll and by each command, so a poll reply whose number is no longer current
    /// is discarded.
    /// </summary>
    private long seq;
    /// <summary>
    /// Clip the player page was loaded for; comparing it to state.Clip is how Push notices a clip
    /// change that needs a reload.
    /// </summary>
    private string displayClip;
    internal CoreWebView2Frame tiktokFrame;
    /// <summary>
    /// True once a probe saw the TikTok video advance or the party is paused; suppresses the page's
    /// "manual" warning.
    /// </summary>
    private bool tiktokConfirmed;
    private bool checkingVideo;
    /// <summary>
    /// Last TikTok time read from the video; -1 after a reset, so the first sample counts as
    /// progress.
    /// </summary>
    private double lastVideoTime;
    /// <summary>
    /// Consecutive probes where playback was expected but the time did not advance.
    /// </summary>
    private int stalls;

    /// <summary>
    /// Reports the last TikTok time seen, which is -1 right after a reset.
    /// </summary>
    internal double ObservedSeconds => lastVideoTime;

    /// <summary>
    /// Opens the party described by party; only its host gets the playback controls and the clip
    /// button. Polling and the player start in Load.
    /// </summary>
    public WatchWindow(Options prefs, Client client, PartyInfo party) : base(prefs, "Watch Party", 1000, 720, 560, 480)
    {
        api = client; state = party; host = party.Host == client.Me; displayClip = ""; lastVideoTime = -1;
        web = new WebView2();
        heading = UI.T("", 16, true); heading.TextTrimming = TextTrimming.CharacterEllipsis;
        clock = UI.T("", 13, false); clock.FontFamily = new("Consolas");
        status = UI.T("", 13, false); status.TextWrapping = TextWrapping.Wrap;
        change = UI.Btn("Schimbă clipul", delegate { }, true); change.Click += change_Click;
        controls = UI.Row(UI.Btn("−10 s", minus_Click), UI.Margin(UI.Btn("Redă", play_Click, true), 5, 0, 0, 0),
            UI.Margin(UI.Btn("Pauză", pause_Click), 5, 0, 0, 0), UI.Margin(UI.Btn("+10 s", plus_Click), 5, 0, 0, 0));
        controls.Visibility = change.Visibility = host ? Visibility.Visible : Visibility.Collapsed;
        var resync = UI.Btn("Sincronizează", resync_Click); resync.ToolTip = "Revino la poziția comună.";
        // The voice browser only carries audio, so its slot stays one pixel wide.
        voiceSlot = new Grid { Width = 1, Height = 1 };
        audioButton = UI.Btn("Intră în audio", delegate { }, true);
        muteButton = UI.Btn("Oprește microfonul", delegate { });
        clipSound = UI.Btn("Oprește sunetul clipului", delegate { });
        audioState = UI.T("", 12, false);
        timer = new() { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += Timer_Tick;
        voiceTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        var top = UI.Docked(UI.Stack(heading, clock), (Dock.Right, change));
        var bar = UI.Docked(UI.Margin(status, 10, 0, 10, 0), (Dock.Left, controls), (Dock.Right, resync));
        SetPage(UI.Margin(UI.Docked(UI.Card(web, 10), (Dock.Top, UI.Margin(top, 0, 0, 0, 10)), (Dock.Bottom, VoiceBar()),
            (Dock.Bottom, UI.Margin(bar, 0, 10, 0, 8))), 14, 12, 14, 8));
        PlaybackStatus();
        Loaded += Load;
        Closed += Window_Closed;
    }

    /// <summary>
    /// Forgets the tracked TikTok frame and its progress history; called whenever a new clip is
    /// loaded so old samples do not leak into the new one.
    /// </summary>
    private void ResetTikTok()
    {
        tiktokFrame = null;
        tiktokConfirmed = false;
        lastVideoTime = -1;
        stalls = 0;
    }

    private void PlaybackStatus() =>
        status.Text = host ? "Controlezi redarea din bara de jos." : "Gazda controlează redarea.";

    /// <summary>
    /// Sends the wanted play state and position into the TikTok frame and reads back one video
    /// sample; the checkingVideo flag keeps at most one probe running at a time.
    /// </summary>
    private async void CheckTikTok(bool force)
    {
        var frame = tiktokFrame;
        if (frame is null || checkingVideo || !ClipLink.Valid(state.Clip)) return;
        checkingVideo = true;
        // The state is captured so the reply can be checked against the revision it was made for.
        var current = state;
        try
        {
            // Clip[3..] drops the three-character prefix, so the path the script compares against
            // is the player path for that clip id.
            var command = JsonSerializer.Serialize(new
            {
                path = "/player/v1/" + current.Clip[3..], play = current.Playing, t = current.Seconds, force
            });
            // The script returns null unless the frame is on the expected TikTok path with exactly
            // one visible video. Seeks happen only past a tolerance (0.3 s when forced, 1.5 s
            // otherwise) toward a target kept 0.1 s before the end: with t=30 and duration 20 the
            // target is 19.9.
            const string script = """
(cmd=>{
    if(location.origin!=='https://www.tiktok.com'||location.pathname!==cmd.path)return null;
    const videos=Array.from(document.querySelectorAll('video')).filter(v=>v.clientWidth>0&&v.clientHeight>0);
    if(videos.length!==1)return null;
    const v=videos[0];
    const result={time:v.currentTime,paused:v.paused,ended:v.ended,error:!!v.error};
    if(v.error)return result;
    if(v.ended&&cmd.play&&cmd.t>1)return result;
    if(!cmd.play&&!v.paused)v.pause();
    if(v.readyState>=1&&Number.isFinite(v.duration)&&v.duration>0){
        const target=Math.min(cmd.t,Math.max(0,v.duration-.1));
        if(!v.seeking&&(cmd.force||v.readyState>=3)&&Math.abs(v.currentTime-target)>(cmd.force ? 0.3 : 1.5))
            v.currentTime=target;
    }
    if(cmd.play&&v.paused)v.play().catch(()=>{});
    return result;
})
""";
            var json = await frame.ExecuteScriptAsync(script + "(" + command + ")");
            // The reply is ignored if the window closed, the frame was replaced, or a newer
            // revision arrived during the await.
            if (closed || !ReferenceEquals(frame, tiktokFrame) || state.Revision != current.Revision) return;
            // A null script result arrives as the JSON null, which deserializes to null here.
            var sample = JsonSerializer.Deserialize<Sample>(json);
            if (sample is null) return;
            if (sample.error)
            {
                status.Text = "TikTok nu poate reda acest clip.";
                return;
            }
            // An ended video while the party is playing past the first second means the clip
            // finished; the host pauses, and the huge negative delta clamps the position to 0 in
            // Command.
            if (sample.ended && current.Playing && current.Seconds > 1)
            {
                if (host) Command(false, -TimeSpan.FromDays(1).TotalSeconds);
                return;
            }
            // Progress means the video is unpaused and moved more than 0.01 s since the last
            // sample; a paused party always counts as confirmed.
            if (!current.Playing || (!sample.paused && sample.time > lastVideoTime + 0.01))
            {
                stalls = 0;
                tiktokConfirmed = true;
                PlaybackStatus();
            }
            else if (++stalls >= 5)
            {
                tiktokConfirmed = false;
                status.Text = "TikTok nu a pornit încă. Verifică disponibilitatea clipului.";
            }
            lastVideoTime = sample.time;
            clock.Text = TimeSpan.FromSeconds(Math.Clamp(sample.time, 0, 200_000)).ToString(@"hh\:mm\:ss")
                + "   •   " + state.Watching + " în sesiune";
        }
        catch (Exception ex) when (ex is
            InvalidOperationException or ArgumentException or JsonException or System.Runtime.InteropServices.COMException or TaskCanceledException)
        {
        }
        finally
        {
            checkingVideo = false;
        }
    }

    /// <summary>
    /// Renders the current state and hands it to the player; force asks the page and the TikTok
    /// probe to snap to the exact position rather than tolerate drift.
    /// </summary>
    private void Push(bool force)
    {
        if (closed) return;
        heading.Text = (state.Clip.StartsWith("yt:") ? "YouTube" : "TikTok") + "   ·   " + state.Host;
        heading.ToolTip = heading.Text;
        // For a TikTok clip already on screen the clock shows the sampled video time (never below
        // 0); a TikTok clip not yet shown shows 0; YouTube shows the server position.
        var displayed = state.Clip.StartsWith("tt:") && displayClip == state.Clip
            ? Math.Max(0, lastVideoTime) : state.Clip.StartsWith("tt:") ? 0 : state.Seconds;
        clock.Text = TimeSpan.FromSeconds(Math.Clamp(displayed, 0, 200_000)).ToString(@"hh\:mm\:ss")
            + "   •   " + state.Watching + " în sesiune";
        // A clip change reloads the whole page and resets the TikTok tracking, and the page's
        // later "loaded" message resends the state; otherwise, once loaded, the state is posted as
        // JSON.
        if (displayClip != "" && displayClip != state.Clip)
        {
            displayClip = state.Clip;
            loaded = false;
            ResetTikTok();
            status.Text = "Se încarcă noul clip…";
            web.CoreWebView2.Reload();
        }
        else if (loaded)
            web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                clip = state.Clip, playing = state.Playing, seconds = state.Seconds, force
            }));
        if (loaded && state.Clip.StartsWith("tt:")) CheckTikTok(force);
    }
    /// <summary>
    /// Fetches the party once per timer tick; skipped while a poll or a host command is pending.
    /// </summary>
    private async void Poll()
    {
        if (closed || inFlight || sending) return;
        inFlight = true;
        var request = ++seq;
        try
        {
            var next = (await api.Social("watch-view", room: state.Room)).Party;
            if (request != seq || closed) return;
            // Push is forced only when the revision moved, so unchanged repeats let the player
            // tolerate small drift.
            var changed = next.Revision != state.Revision;
            state = next;
            Push(changed);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // On a network failure the local copy is marked paused and pushed, so the player stops
            // instead of running on unsynchronized.
            if (closed || request != seq) return;
            status.Text = "Se reface conexiunea…";
            state = state with { Playing = false };
            Push(true);
        }
        catch
        {
            // Any other failure closes the window, unless a newer request has taken over.
            if (closed || request != seq) return;
            Close();
        }
        finally
        {
            inFlight = false;
        }
    }

    /// <summary>
    /// Host-only clip switch; controls are disabled and seq bumped so a poll already in flight
    /// cannot overwrite the reply.
    /// </summary>
    internal async Task ChangeClip(string clip)
    {
        if (!host || closed || sending || !ClipLink.Valid(clip)) return;
        sending = true;
        controls.IsEnabled = change.IsEnabled = false;
        seq++;
        try
        {
            state = (await api.Social("watch-change", clip: clip, room: state.Room)).Party;
            Push(true);
        }
        catch (Exception ex)
        {
            if (!closed) status.Text = ex.Message;
        }
        finally
        {
            sending = false;
            controls.IsEnabled = change.IsEnabled = true;
        }
    }

    /// <summary>
    /// Host-only play or pause at the current position plus delta seconds, sent in milliseconds.
    /// </summary>
    private async void Command(bool play, double delta = 0)
    {
        if (!host || closed || sending) return;
        sending = true;
        controls.IsEnabled = change.IsEnabled = false;
        seq++;
        try
        {
            // Position is clamped to 0..86,400 seconds: 5 s with delta -10 sends 0 ms, 30 s with
            // delta +10 sends 40,000 ms.
            var ms = (long)(Math.Clamp(state.Seconds + delta, 0, 86_400) * 1000);
            var result = await api.Social(play ? "watch-play" : "watch-pause", clip: state.Clip, room: state.Room, ms: ms);
            state = result.Party;
            Push(true);
        }
        catch (Exception ex)
        {
            if (!closed) status.Text = ex.Message;
        }
        finally
        {
            sending = false;
            controls.IsEnabled = change.IsEnabled = true;
        }
    }

    private const string VoicePage = "https://audio.valraren.invalid/watch";
    internal WebView2 voice;
    /// <summary>
    /// When set, it is awaited with the voice core before navigation, the microphone permission is
    /// denied, and no ICE servers are sent.
    /// </summary>
    internal static Func<CoreWebView2, Task> TestVoice;
    private readonly Grid voiceSlot;
    internal readonly Button audioButton, muteButton, clipSound;
    internal readonly TextBlock audioState;
    private readonly System.Windows.Threading.DispatcherTimer voiceTimer;
    /// <summary>
    /// voicePolling stops overlapping voice calls, muted mirrors what the page last reported,
    /// joined is set after the first successful join or poll.
    /// </summary>
    private bool voicePolling, muted, joined;
    /// <summary>
    /// Key of the current voice session; set by StartVoice and cleared by StopVoice, so an async
    /// reply with a different key belongs to a session that is over.
    /// </summary>
    private string voiceKey = "";

    /// <summary>
    /// Builds the voice and clip-sound controls and wires their clicks; clip sound mutes only the
    /// playback browser, while the mute button asks the voice page, which answers with a "muted"
    /// message.
    /// </summary>
    private FrameworkElement VoiceBar()
    {
        audioButton.ToolTip = "Pornește microfonul pentru conversația cu ceilalți participanți audio.";
        clipSound.ToolTip = "Schimbă doar sunetul videoclipului pe acest PC.";
        clipSound.Click += (_, _) =>
        {
            var core = web.CoreWebView2; if (core is null) return;
            core.IsMuted = !core.IsMuted;
            clipSound.Content = core.IsMuted ? "Activează sunetul clipului" : "Oprește sunetul clipului";
        };
        clipSound.FontSize = 12; clipSound.Padding = new Thickness(9, 6, 9, 6);
        muteButton.Visibility = Visibility.Collapsed;
        muteButton.Click += (_, _) => { if (voice?.CoreWebView2 is not null && joined) VoiceSend(new { type = "mute", muted = !muted }); };
        audioButton.Click += (_, _) => { if (voice is null) StartVoice(); else StopVoice("Microfon oprit"); };
        audioState.TextWrapping = TextWrapping.Wrap;
        voiceTimer.Tick += (_, _) => UpdateVoice();
        var row = new WrapPanel();
        row.Children.Add(audioButton);
        row.Children.Add(UI.Margin(muteButton, 6, 0, 0, 0));
        row.Children.Add(UI.Margin(clipSound, 5, 0, 0, 0));
        return UI.Margin(UI.Stack(UI.Docked(row, (Dock.Left, voiceSlot)), UI.Margin(audioState, 3, 5, 0, 0)), 0, 0, 0, 9);
    }

    /// <summary>
    /// Web serializer defaults give the page camel-case JSON; nothing is sent when no voice browser
    /// exists.
    /// </summary>
    private void VoiceSend(object data)
    {
        var core = voice?.CoreWebView2;
        if (core is not null) core.PostWebMessageAsJson(JsonSerializer.Serialize(data, JsonSerializerOptions.Web));
    }

    /// <summary>
    /// Tears down the voice session: the key is captured before it is cleared so the server can be
    /// told which session left, unless the window is closing.
    /// </summary>
    private void StopVoice(string reason)
    {
        voiceTimer.Stop();
        if (voice is null) return;
        var stopped = voice;
        var key = voiceKey;
        voice = null;
        voiceKey = "";
        voicePolling = muted = joined = false;
        voiceSlot.Children.Clear();
        stopped.Dispose();
        muteButton.Visibility = Visibility.Collapsed;
        muteButton.Content = "Oprește microfonul";
        audioButton.Content = "Intră în audio";
        audioState.Text = reason;
        audioState.ToolTip = null;
        if (!closed) _ = Leave(key);
    }
    /// <summary>
    /// Leaving is best effort; failures are ignored.
    /// </summary>
    private async Task Leave(string key)
    {
        try { await api.Social("watch-voice-leave", voice: [key], room: state.Room); }
        catch { }
    }
    /// <summary>
    /// Joins once or polls the voice roster and forwards it to the page; join is true only for the
    /// first call after the microphone starts.
    /// </summary>
    private async void UpdateVoice(bool join = false)
    {
        if (voice is null || voicePolling || closed) return;
        var key = voiceKey;
        voicePolling = true;
        try
        {
            var result = await api.Social(join ? "watch-voice-join" : "watch-voice-poll", voice: [key], room: state.Room);
            // If the session ended during the call, a join that still went through is undone with
            // the old key.
            if (voiceKey != key)
            {
                if (join) await Leave(key);
                return;
            }
            joined = true;
            muteButton.Visibility = Visibility.Visible;
            audioButton.Content = "Ieși din audio";
            VoiceSend(new { type = "roster", rows = result.Voice ?? [] });
        }
        catch (Exception ex)
        {
            if (key == voiceKey) StopVoice("Audio oprit. " + ex.Message);
        }
        finally
        {
            // Only the session that set the flag clears it, so a stale reply cannot let a new
            // session's polls overlap.
            if (key == voiceKey) voicePolling = false;
        }
    }
    /// <summary>
    /// Creates a fresh voice browser in its own profile folder; after every await it checks the
    /// view is still current, since StopVoice may have run meanwhile.
    /// </summary>
    private async void StartVoice()
    {
        var view = new WebView2 { Focusable = false };
        voice = view;
        voiceSlot.Children.Add(view);
        var key = voiceKey = Guid.NewGuid().ToString("N");
        audioButton.Content = "Anulează";
        audioState.Text = "Pregătesc microfonul…";
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Options.Folder, "PartyAudio"),
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            if (!ReferenceEquals(view, voice)) return;
            await view.EnsureCoreWebView2Async(environment);
            if (!ReferenceEquals(view, voice)) return;
            var core = view.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Navigation is limited to the voice page, and permissions are granted only for its
            // origin: autoplay always, the microphone only while TestVoice is unset.
            core.NavigationStarting += (_, e) => e.Cancel = !Equals(e.Uri, VoicePage);
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) =>
            {
                e.SavesInProfile = false;
                var trusted = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                    && uri.GetLeftPart(UriPartial.Authority) == "https://audio.valraren.invalid";
                var allowed = e.PermissionKind == CoreWebView2PermissionKind.Autoplay
                    || (TestVoice is null && e.PermissionKind == CoreWebView2PermissionKind.Microphone);
                e.State = ReferenceEquals(view, voice) && trusted && allowed
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            // Every request is intercepted: the voice page is served from an embedded resource and
            // everything else gets a 404.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (e.Request.Uri == VoicePage)
                {
                    var html = typeof(WatchWindow).Assembly.GetManifestResourceStream("LorviVex.WatchVoice.html");
                    e.Response = environment.CreateWebResourceResponse(html, 200, "OK",
                        "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                }
                else e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            };
            // A crashed browser process ends the session on the UI thread, if that view is still
            // the current one.
            core.ProcessFailed += (_, _) => Dispatcher.InvokeAsync(() => { if (ReferenceEquals(view, voice)) StopVoice("Reconectează audio."); });
            // Handles the voice page's messages: "ready" gets the session key and ICE servers,
            // "mic" joins and starts polling, "signal" is relayed to the server, and "muted",
            // "state" or "error" update or end the session.
            core.WebMessageReceived += async (_, e) =>
            {
                if (!ReferenceEquals(view, voice) || e.Source != VoicePage) return;
                try
                {
                    using var data = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = data.RootElement;
                    if (root.GetProperty("type").GetString() == "ready")
                        VoiceSend(new
                        {
                            type = "start", key,
                            ice = TestVoice is null ? CallWindow.IceServers() : Array.Empty<object>()
                        });
                    else if (root.GetProperty("type").GetString() == "mic")
                    {
                        audioState.Text = "Microfon activ • conectare…";
                        UpdateVoice(true);
                        voiceTimer.Start();
                    }
                    else if (root.GetProperty("type").GetString() == "signal")
                        await api.Social("watch-voice-signal", clip: root.GetProperty("sdp").GetString(),
                            room: state.Room, voice: [key, root.GetProperty("target").GetString(),
                            root.GetProperty("key").GetString()!]);
                    else if (root.GetProperty("type").GetString() == "muted")
                    {
                        muted = root.GetProperty("muted").GetBoolean();
                        muteButton.Content = muted ? "Pornește microfonul" : "Oprește microfonul";
                        audioState.Text = muted ? "Microfon oprit" : "Microfon activ";
                    }
                    else if (root.GetProperty("type").GetString() == "state")
                    {
                        // Peer names exclude this user, which is why the tooltip prepends api.Me
                        // and the total adds one: count 2 with 1 name shows connecting; count 2
                        // with 2 names shows 3 in audio.
                        var names = JsonSerializer.Deserialize<string[]>(root.GetProperty("names"))!;
                        var count = root.GetProperty("count").GetInt32();
                        audioState.ToolTip = string.Join(", ", names.Prepend(api.Me));
                        audioState.Text = (muted ? "Microfon oprit" : "Microfon activ") + " • " +
                            (root.GetProperty("failed").GetBoolean() ? "Conexiune eșuată" :
                            count == 0 ? "Aștept participanți"
                            : names.Length < count ? "Conectare…" : $"{names.Length + 1} în audio");
                    }
                    else if (root.GetProperty("type").GetString() == "error")
                        StopVoice("Verifică microfonul și accesul audio.");
                }
                catch (Exception ex)
                {
                    // A malformed message (a missing property, for example) ends the session.
                    if (ReferenceEquals(view, voice)) StopVoice("Audio oprit. " + ex.Message);
                }
            };
            if (TestVoice is not null) await TestVoice(core);
            if (ReferenceEquals(view, voice)) core.Navigate(VoicePage);
        }
        catch (Exception ex) { if (ReferenceEquals(voice, view)) StopVoice(ex.Message); }
    }
    private async void change_Click(object sender, RoutedEventArgs e)
    {
        // Opens the picker and applies its choice only if the window is still open when the dialog
        // returns.
        var picker = new ClipPicker(Pref, api, state.Clip.StartsWith("tt:")) { Owner = this };
        if (picker.ShowDialog() == true && !closed) await ChangeClip(ClipLink.Parse(picker.SelectedUrl));
    }
    /// <summary>
    /// The seek buttons keep the current play state and move 10 seconds.
    /// </summary>
    private void minus_Click() => Command(state.Playing, -10);
    private void play_Click() => Command(true);
    private void pause_Click() => Command(false);
    private void plus_Click() => Command(state.Playing, 10);
    /// <summary>
    /// Resends the current state with force, so the player snaps back to the shared position.
    /// </summary>
    private void resync_Click() => Push(true);
    private void Timer_Tick(object sender, EventArgs e) => Poll();
    /// <summary>
    /// Starts polling at once, then sets up the playback browser in its own profile folder; the
    /// closed checks after each await stop setup on a window that already closed.
    /// </summary>
    private async void Load(object sender, RoutedEventArgs e)
    {
        timer.Start();
        Poll();
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Options.Folder, "PartyPlayback"),
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            if (closed) return;
            await web.EnsureCoreWebView2Async(environment);
            if (closed) return;
            var core = web.CoreWebView2;
            // While a TikTok clip is shown, the newest frame is tracked for probing; its load
            // triggers a forced Push, and its destruction drops it.
            core.FrameCreated += (_, e) =>
            {
                if (!displayClip.StartsWith("tt:")) return;
                var frame = e.Frame;
                tiktokFrame = frame;
                frame.Destroyed += (_, _) => { if (ReferenceEquals(tiktokFrame, frame)) tiktokFrame = null; };
                frame.DOMContentLoaded += (_, _) => { if (ReferenceEquals(tiktokFrame, frame) && !closed) Push(true); };
            };
            if (core.IsMuted) clipSound.Content = "Activează sunetul clipului";
            core.Settings.AreHostObjectsAllowed = false;
            // Only autoplay is granted, and only to HTTPS pages on the watch page host, YouTube or
            // TikTok.
            core.PermissionRequested += (_, e) =>
            {
                e.SavesInProfile = false;
                var https = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
                var trusted = https && uri.Host is "valraren.messenger.wpf" or "www.youtube.com" or "www.tiktok.com";
                e.State = trusted && e.PermissionKind == CoreWebView2PermissionKind.Autoplay
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            // The top document can only be the watch page, which is served from an embedded
            // resource.
            core.NavigationStarting += (_, e) => e.Cancel = e.Uri != Page;
            core.AddWebResourceRequestedFilter(Page, CoreWebView2WebResourceContext.Document);
            core.WebResourceRequested += (_, e) =>
            {
                if (e.Request.Uri != Page) return;
                var stream = typeof(WatchWindow).Assembly.GetManifestResourceStream("LorviVex.Watch.html");
                e.Response = environment.CreateWebResourceResponse(stream, 200, "OK",
                    "Content-Type: text/html; charset=utf-8\r\nReferrer-Policy: strict-origin-when-cross-origin");
            };
            core.WebMessageReceived += (_, e) =>
            {
                if (closed || e.Source != Page) return;
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("type", out var type)
                    || type.ValueKind != JsonValueKind.String) return;
                switch (type.GetString())
                {
                    case "loaded":
                        loaded = true;
                        Push(true);
                        break;
                    case "ready":
                        PlaybackStatus();
                        break;
                    case "error":
                        status.Text = "Clip indisponibil. Verifică dacă furnizorul permite redarea integrată.";
                        break;
                    // The page's "manual" warning is shown only while no probe has confirmed
                    // TikTok playback.
                    case "manual" when !tiktokConfirmed:
                        status.Text = "TikTok nu confirmă sincronizarea. Verifică dacă acest clip este disponibil.";
                        break;
                    case "blocked":
                        status.Text = "Apasă pe clip pentru a permite redarea.";
                        break;
                    case "ended":
                        // When a clip ends the host pauses it and rewinds to 0.
                        if (host && state.Playing) Command(false, -TimeSpan.FromDays(1).TotalSeconds);
                        break;
                }
            };
            // Set before navigating so FrameCreated and Push know which clip the page belongs to.
            displayClip = state.Clip;
            core.Navigate(Page);
        }
        catch (Exception ex)
        {
            if (!closed) status.Text = "Player indisponibil. " + ex.Message;
        }
    }
    /// <summary>
    /// closed is set first so pending async work bails out; StopVoice then skips its own leave
    /// call, and a single party leave is sent, with errors ignored.
    /// </summary>
    private async void Window_Closed(object sender, EventArgs e)
    {
        closed = true;
        timer.Stop();
        StopVoice("");
        web.Dispose();
        try { await api.Social("watch-leave", room: state.Room); } catch { }
    }

    /// <summary>
    /// Parameter names match the keys the probe script returns, since deserialization is
    /// case-sensitive by default.
    /// </summary>
    private record Sample(double time, bool paused, bool ended, bool error);
}
