using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using NAudio.Wave;

namespace LorviVex;

public partial class Main : Shell
{
    // Window state shared by the Main.* parts. generation is bumped on each sign-in and on closing,
    // so awaits started earlier drop their result; busy keeps sign-in and refresh from overlapping.
    int generation, failures, mode, totalUnread;
    bool closed, busy, expired, checkingUpdate, logoAwake, showingRooms, byTime, dialing, loadingHistory = true;
    SocialPanel? socialPanel;
    TrayIcon? tray;
    Button settings, more, filter = null!, create = null!, add = null!;
    Border toast = null!;
    Image? loginLogo;
    DockPanel? listPage;
    ScrollViewer host;
    string latestPeer = "";
    string? ending;
    SoundPlayer? player;
    string Id => Api.Me ?? "";

    private void BackgroundUpdate(Feed batch, bool live, int online, bool changed)
    {
        if (changed)
        {
            Dictionary<string, long> seen = batch.Contacts.Where(c => c.State == "ok").ToDictionary(c => c.Id, c => c.Seen);
            foreach (Room room in batch.Rooms)
                if (room.Since >= 0) seen[room.Id] = room.Seen;
            totalUnread = History.Count(m => m.From != Api.Me && seen.TryGetValue(m.To.StartsWith('@') ? m.To : m.From, out long after) && m.Id > after);
        }
        string suffix = totalUnread switch { 0 => "", 1 => "    •    1 necitit", _ => $"    •    {totalUnread} necitite" };
        connection.Text = $"Conectat    •    {online} online" + suffix;
        tray?.Update("Valraren! • " + Api.Me + " • " + batch.Status + suffix);
        if (!IsVisible && tray?.Ready != true) RestoreWindows();
        if (!live || batch.Status == "Nu deranja") return;
        Message[] incoming = batch.Messages.Where(m => m.From != Api.Me).ToArray();
        Message? buzz = incoming.LastOrDefault(m => m.Body == "BUZZ!!!");
        if (buzz is not null) PlayTheme(buzz.BuzzTheme, false);
        else if (Pref.Sound && incoming.Length != 0)
        {
            int tune = TuneId(incoming[^1].Body);
            if (tune >= 0) PlayTune(tune);
            else PlaySound(Pref.ContactSounds.GetValueOrDefault(SoundKey(incoming[^1].From), Pref.MessageSound), false, false);
        }
        if (incoming.Length == 0) return;
        Message[] unseen = incoming.Where(m => { Chat? chat = ChatWindow; return chat is null || !chat.IsActive || !chat.IsVisible || !Belongs(m, chat.Peer); }).ToArray();
        if (unseen.Length == 0) return;
        Message last = unseen[^1];
        latestPeer = last.To.StartsWith('@') ? last.To : last.From;
        if (!Pref.Notifications) return;
        string title = last.To.StartsWith('@') ? ChatName(last.To) + " • " + last.From : "Valraren! • " + last.From;
        string summary = unseen.Length > 1 ? $"{unseen.Length} mesaje noi" : last.FileName is not null ? "Atașament nou" : last.Body == "BUZZ!!!" ? last.DisplayText : "Mesaj nou";
        string text = Pref.PreviewMessages && unseen.Length == 1 ? last.DisplayText : summary;
        if (IsActive && IsVisible && WindowState != WindowState.Minimized) { NotifyInside(title, text, latestPeer); return; }
        tray?.Notify(title, text);
    }

    private void ConnectionLost(Exception error)
    {
        SetLogo(false, true);
        expired = error is SessionExpired;
        int seconds = 1 << Math.Min(5, failures++);
        timer.Interval = TimeSpan.FromSeconds(seconds);
        if (expired) { timer.Stop(); socialPanel?.Close(); }
        connection.Text = expired ? "Sesiune expirată" : $"Offline • reîncerc în {seconds} s";
        reconnect.Visibility = Visibility.Visible;
        tray?.Update("Valraren! • " + Api.Me + " • " + connection.Text);
        if (expired && Pref.Notifications && Data?.Status != "Nu deranja") tray?.Notify("Valraren!", "Reconectează-te pentru a primi mesaje.");
    }

    // An expired session signs in again with the password; otherwise the token is checked and a
    // failed check leaves polling running.
    private void Reconnect() => Guard(async () =>
    {
        if (expired) { await ReconnectLocal(); return; }
        timer.Stop();
        try { await Api.Validate(); } catch { timer.Start(); throw; }
        failures = 0;
        SetLogo(true, true);
        timer.Interval = TimeSpan.FromSeconds(SocialRefreshSeconds);
        await Refresh();
        timer.Start();
    });

    public CallWindow? ActiveCall { get; private set; }

    private void PickCall(Room room, bool video) => PickPeople(video ? "Conferință video" : "Conferință audio", room.Title, "Alege între 1 și 3 membri disponibili. Toți vor vedea ID-urile celor invitați, inclusiv ID-ul tău dacă ești invizibil.",
        "Pornește apelul", room.People.Where(peer => peer != Api.Me), 1, 3, chosen => Api.Call("conference", "", "", long.Parse(room.Id[1..]), setup: chosen.Select(peer => new CallSetup(peer, video)).ToArray()));

    /// <summary>Checks least to most of the people and hands them to run; the dialog stays open when run fails.</summary>
    public void PickPeople(string title, string heading, string hint, string label, IEnumerable<string> people, int least, int most, Func<string[], Task> run)
    {
        Shell dialog = Dialog(title, 420, 465);
        StackPanel panel = UI.Stack();
        Dictionary<string, CheckBox> choices = [];
        Button start = UI.Btn(label, () => { }, true);
        void Refresh()
        {
            int count = choices.Values.Count(x => x.IsChecked == true);
            for (int i = 0; i < panel.Children.Count; i++) ((CheckBox)panel.Children[i]).IsEnabled = count < most || ((CheckBox)panel.Children[i]).IsChecked == true;
            start.IsEnabled = count >= least && count <= most;
        }
        foreach (string peer in people)
        {
            Contact? contact = Find(peer);
            CheckBox box = new() { Content = UI.Row(UI.Avatar(Api, peer, contact?.Face ?? 0, 34, UI.Dot(contact?.Online == true, contact?.Status ?? "")), UI.Margin(UI.T(peer, 15, true), 12, 0, 0, 0)), Margin = new Thickness(4, 7, 0, 7), VerticalContentAlignment = VerticalAlignment.Center };
            choices[peer] = box;
            panel.Children.Add(box);
            box.Click += (_, _) => Refresh();
        }
        Refresh();
        start.Click += async (_, _) =>
        {
            Busy(start, true);
            try { await run([.. choices.Where(item => item.Value.IsChecked == true).Select(item => item.Key)]); dialog.Close(); }
            catch (Exception error) { Report(error, dialog); }
            finally { Busy(start, false); }
        };
        dialog.SetPage(UI.Margin(UI.Docked(UI.Scroll(panel), (Dock.Top, UI.Stack(UI.T(heading, 19, true), UI.Margin(Note(hint), 0, 8, 0, 14))), (Dock.Bottom, UI.Margin(start, 0, 14, 0, 0))), 18, 18, 18, 16));
        dialog.ShowDialog();
    }

    public void StartCall(string peer, bool video)
    {
        if (ActiveCall is not null) { ActiveCall.Activate(); return; }
        if (dialing || closed) return;
        Room? conference = Conference(peer);
        if (conference is not null) { PickCall(conference, video); return; }
        Contact? contact = Find(peer);
        if (contact?.State != "ok" || !contact.Online || peer.StartsWith('@')) { MessageBox.Show(this, "Poți apela un prieten online din conversația privată."); return; }
        if (Data?.Status == "Invizibil" && Find(peer)?.CanSeeMe != true && MessageBox.Show(this, "Apelul va afișa ID-ul tău acestui prieten. Continui?", "Invizibil", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Guard(async () => { dialing = true; int gen = generation; try { await Api.Dial(peer, video); if (gen == generation) await Refresh(); } finally { dialing = false; } });
    }

    private void CheckCalls(LiveCall? state)
    {
        if (state is null) { ending = null; CloseCall(); return; }
        if (ending == state.Id) return;
        if (ActiveCall?.Id != state.Id)
        {
            CloseCall();
            CallWindow call = new(Pref, Api, state, state.Room is null ? Find(state.Peer) : null);
            ActiveCall = call;
            call.Closed += (_, _) => { if (ActiveCall == call) { ending = call.Id; ActiveCall = null; } };
            call.Show();
            if (!state.Outgoing && !state.Accepted && Data?.Status != "Nu deranja") { if (Pref.Sound) SystemSounds.Question.Play(); if (Pref.Notifications && InTray) tray?.Notify("Valraren! • " + state.Peer, state.Video ? "Apel video primit" : "Apel audio primit"); }
        }
        ActiveCall?.Sync(state);
    }

    private void CloseCall()
    {
        CallWindow? call = ActiveCall;
        ActiveCall = null;
        call?.RemoteClose();
    }

    private string SoundKey(string peer) => Pref.Address + "|" + Api.Me + "|" + peer;

    private void ChooseSound(string peer)
    {
        Shell dialog = Dialog("Sunet pentru " + peer, 405, 270);
        string key = SoundKey(peer), file = Pref.ContactSounds.GetValueOrDefault(key, "");
        TextBlock label = Note(file == "" ? "Sunetul general" : Path.GetFileName(file));
        Button choose = UI.Btn("Alege WAV", () =>
        {
            OpenFileDialog open = new() { Filter = "Fișier WAV|*.wav" };
            if (open.ShowDialog(dialog) != true) return;
            try { using (LoadSound(open.FileName)) { file = open.FileName; label.Text = Path.GetFileName(file); } }
            catch (Exception) { MessageBox.Show(dialog, "Alege un WAV local de maximum 5 MB."); }
        }, false);
        Button preview = UI.Btn("Ascultă", () => PlaySound(file, false, true), false);
        Button reset = UI.Btn("Implicit", () => { file = ""; label.Text = "Sunetul general"; }, false);
        Button save = UI.Btn("Salvează", () =>
        {
            if (file == "") Pref.ContactSounds.Remove(key); else Pref.ContactSounds[key] = file;
            Save();
            dialog.Close();
        });
        dialog.SetPage(UI.Margin(UI.Stack(UI.T("Mesaje de la " + peer, 17, true), UI.Margin(label, 0, 10, 0, 10), UI.Row(choose, preview, reset), UI.Margin(save, 0, 12, 0, 0)), 16));
        dialog.ShowDialog();
    }

    private void MusicStatus()
    {
        Guard(async () =>
        {
            if (Data is null) await Refresh();
            if (Data is null) return;
            if (Data.Status == "Muzică")
            {
                await Api.Request("PATCH", "/status", new StatusInput(Data.ReturnStatus, Data.LastSeen, Data.Receipts, Data.ReturnStatus, Data.PreviewMessages, Data.ReactionNotifications, Data.PendingBuzz, ""));
                await Refresh();
                PlayTune(Pref.MusicStatusTune);
                return;
            }
            if (Data.Status == "Indisponibil" || !OperatingSystem.IsWindows()) { MessageBox.Show(this, "Împarte-ți activitatea preferată din meniul de lângă ID-ul tău."); return; }
            MediaSessionInfo? info = await CurrentMusic();
            if (info?.Playing != true) { MessageBox.Show(this, "Pornește muzica favorită înainte de a intra în starea Muzică."); return; }
            await Api.Request("PATCH", "/status", new StatusInput("Muzică", Data.LastSeen, Data.Receipts, Data.Status, Data.PreviewMessages, Data.ReactionNotifications, Data.PendingBuzz, ""));
            await Refresh();
        });
    }

    public static string TuneBody(int id) => "🔊 " + Tunes[id];
    public static int TuneId(string text) => Array.FindIndex(Tunes, x => "🔊 " + x == text);
    internal static byte[] Melody(int index)
    {
        int[][] notes = [[523, 659, 784, 1047], [392, 392, 523, 659, 784, 1047], [659, 587, 523, 494, 523], [523, 0, 784, 659, 784, 880, 1047], [659, 554, 440, 330], [784, 659, 587, 523, 392, 523]];
        using MemoryStream stream = new();
        using (WaveFileWriter writer = new(stream, new WaveFormat(22050, 16, 1)))
        {
            int samples = 2700 + index * 400;
            foreach (int frequency in notes[index])
                for (int i = 0; i < samples; i++)
                {
                    double time = i / 22050.0, phase = 2 * Math.PI * frequency * time + .15 * Math.Sin(26 * time);
                    writer.WriteSample((float)(.29 * Math.Sin(Math.PI * i / samples) * (Math.Sin(phase) + .25 * Math.Sin(2 * phase))));
                }
        }
        return stream.ToArray();
    }

    public void PlayTune(int index)
    {
        try { player?.Dispose(); player = new(new MemoryStream(Melody(index))); player.Play(); }
        catch (Exception) { connection.Text = "Sunet indisponibil"; }
    }

    private bool Filtered => byTime || mode != 0 || search.Text.Trim() != "";

    private void ResetList()
    {
        byTime = false;
        mode = 0;
        search.Clear();
    }

    private void Filters() =>
        UI.Menu(filter, filters.Select((text, i) => (text, new Action(() => { mode = i; if (i == 4) byTime = false; ListContacts(); }))).ToArray());

    private bool Matches(Contact c, int unread)
    {
        string q = search.Text.Trim();
        bool matchesText = c.Id.Contains(q, StringComparison.CurrentCultureIgnoreCase) || c.Display.Contains(q, StringComparison.CurrentCultureIgnoreCase) || c.Alias.Contains(q, StringComparison.CurrentCultureIgnoreCase) || (Data?.Groups.FirstOrDefault(x => x.Id == c.Folder)?.Title ?? (c.State == "ok" ? "Prietenii mei" : "Invitații")).Contains(q, StringComparison.CurrentCultureIgnoreCase);
        return matchesText && (mode switch { 1 => c.Online, 2 => c.Favorite, 3 => unread > 0, 4 => c.State != "ok", _ => true });
    }

    private void Change(string op, string peer = "", string body = "", long after = 0) => Guard(async () =>
    {
        await Api.Call(op, peer, body, after);
        if (op is "group-create" or "move") { ResetList(); collapsed.Remove(after); }
        await Refresh();
    });

    private void CreateGroup()
    {
        string title = Ask("Grup nou", "Numele grupului", "", 32);
        if (!string.IsNullOrEmpty(title)) Change("group-create", body: title);
    }

    private void EditGroup(ContactGroup g, Button anchor)
    {
        UI.Menu(anchor,
            ("Redenumește…", () => { string title = Ask("Redenumește grupul", "Numele grupului", g.Title, 32); if (!string.IsNullOrEmpty(title)) Change("group-rename", body: title, after: g.Id); }),
            ("Șterge grupul…", () => { if (MessageBox.Show(this, "Ștergi grupul „" + g.Title + "”? Contactele revin în „Prietenii mei”.", "Grupuri", MessageBoxButton.YesNo) == MessageBoxResult.Yes) Change("group-delete", after: g.Id); }));
    }

    private IEnumerable<ContactGroup> Groups() => (Data?.Groups ?? []).Append(new(0, "Prietenii mei"));

    private IEnumerable<Contact> GroupRows(List<Contact> friends, Func<Contact, int> unread)
    {
        if (byTime)
        {
            // Sorted by time alone, the list gathers no group rows.
            foreach (Contact c in friends) yield return c;
            yield break;
        }

        ILookup<long, Contact> members = friends.ToLookup(c => c.State == "ok" ? c.Folder : -1);
        foreach (ContactGroup group in Groups().Prepend(new(-1, "Invitații")))
        {
            List<Contact> items = [.. members[group.Id]];
            if (items.Count == 0 && (Filtered || group.Id <= 0)) continue;

            bool folded = collapsed.Contains(group.Id) && !Filtered;
            var arrow = UI.T(Filtered ? "" : folded ? "\uE76C" : "\uE70D", 11); arrow.FontFamily = new("Segoe MDL2 Assets");
            var title = UI.T(group.Title, 13, true); title.MaxWidth = 144; title.ToolTip = group.Title;
            var count = UI.T(group.Id >= 0 ? $"{items.Count(c => c.Online)}/{items.Count}" : $"{items.Count}", 12, true); count.Foreground = UI.Link;
            StackPanel content = UI.Row(arrow, UI.Margin(title, 8, 0, 9, 0), count);
            int headerUnread = items.Sum(unread);
            if (folded && headerUnread > 0) content.Children.Add(UI.T("  • " + headerUnread, 12, true, "#B22D54"));
            Button header = UI.Btn(content, () => { if (Filtered) return; if (!collapsed.Add(group.Id)) collapsed.Remove(group.Id); ListContacts(); }, false);
            header.HorizontalAlignment = HorizontalAlignment.Left;
            header.Padding = new(10, 6, 6, 6);
            header.IsHitTestVisible = header.Focusable = !Filtered;
            header.ToolTip = "Online / total";
            Button edit = UI.Btn("•••", () => { }, false);
            edit.Padding = new(9, 4, 9, 4);
            edit.Click += (_, _) => EditGroup(group, edit);
            if (group.Id <= 0) edit.Visibility = Visibility.Collapsed;
            rows.Children.Add(UI.Margin(UI.Docked(header, (Dock.Right, edit)), 6, 7, 6, 0));
            if (folded) continue;
            if (items.Count == 0) rows.Children.Add(UI.Margin(UI.T("Alege „Mută în” din meniul unui prieten.", 12, false, "#706A80"), 24, 7, 10, 9));
            foreach (Contact c in items) yield return c;
        }
    }

    private ContextMenu ContactMenu(Contact c)
    {
        ContextMenu menu = new();
        if (c.State == "ok")
        {
            Add("Mesaj către " + c.Id, () => Open(c.Id)); Add("Vezi profilul", () => Profile(c.Id, this));
            Add("Sunet pentru mesaje…", () => ChooseSound(c.Id));
            MenuItem sounds = Add("Audibles");
            foreach (var (id, name) in Tunes.Index())
            {
                MenuItem item = new() { Header = name };
                item.Click += async (_, _) =>
                {
                    try
                    {
                        await Api.Call("send", c.Id, TuneBody(id));
                        await Refresh();
                    }
                    catch (Exception error) { Error(error); }
                };
                sounds.Items.Add(item);
            }
            if (c.Online) { Add("Apel audio", () => StartCall(c.Id, false)); Add("Apel video", () => StartCall(c.Id, true)); }
            Add(c.Favorite ? "Elimină din favorite" : "Adaugă la favorite", () => Change("favorite", c.Id, after: c.Favorite ? 0 : 1));
            MenuItem move = Add("Mută în");
            foreach (ContactGroup g in Groups()) { MenuItem item = new() { Header = UI.T(g.Title, 13), IsChecked = g.Id == c.Folder, IsEnabled = g.Id != c.Folder }; item.Click += (_, _) => Change("move", c.Id, after: g.Id); move.Items.Add(item); }
            Add("Poreclă privată…", () => { string alias = Ask("Poreclă privată", "Alias", c.Nickname, 80); if (!string.IsNullOrWhiteSpace(alias)) Change("set-alias", c.Id, alias); });
            if (Data?.Status == "Invizibil") Add(VisibilityLabel(c), () => Change("visibility", c.Id, c.CanSeeMe ? "hide" : "allow"));
            menu.Items.Add(new Separator());
        }
        Add("Raportează…", () => { string reason = Ask("Raportează " + c.Id, "Motivul raportării"); if (!string.IsNullOrWhiteSpace(reason)) Change("report", c.Id, reason); });
        Add("Blochează…", () => { string reason = Ask("Blochează " + c.Id, "Cauza blocării"); if (!string.IsNullOrWhiteSpace(reason)) Change("block", c.Id, reason); });
        Add(c.State == "in" ? "Refuză" : "Elimină contactul", () => Change(c.State == "in" ? "reject" : "delete", c.Id));
        return menu;

        MenuItem Add(string text, Action? action = null)
        {
            MenuItem item = new() { Header = text };
            if (action is not null) item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
    }

    public Feed? Data { get; private set; }

    public Chat? ChatWindow { get; private set; }

    // ------------------------------------------------------------ shared helpers
    const int SocialRefreshSeconds = 30;

    /// <summary>A wrapped, muted line of explanation.</summary>
    static TextBlock Note(string text) { var note = UI.T(text, 13, false, "#706A80"); note.TextWrapping = TextWrapping.Wrap; return note; }

    /// <summary>A modal dialog owned by and centred on this window.</summary>
    Shell Dialog(string title, double width, double height) =>
        new(Pref, title, width, height, Math.Min(width, 340), Math.Min(height, 250)) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };

    /// <summary>Disables the button while its request runs.</summary>
    static void Busy(Button button, bool running) { button.IsEnabled = !running; button.Cursor = running ? Cursors.Wait : null; }

    void Report(Exception error, Window owner) { if (owner.IsVisible) MessageBox.Show(owner, error.Message); }

    /// <summary>Shows a short message at the bottom of the home view for three seconds.</summary>
    void Toast(string text)
    {
        var shown = UI.Margin(UI.T(text, 14, true), 14, 10, 14, 10);
        toast.Child = shown;
        toast.Visibility = Visibility.Visible;
        var hide = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        hide.Tick += (_, _) => { hide.Stop(); if (toast.Child == shown) toast.Visibility = Visibility.Collapsed; };
        hide.Start();
    }

    /// <summary>A notice while the window is in front: a toast instead of a tray balloon.</summary>
    void NotifyInside(string title, string text, string peer) { latestPeer = peer; Toast(title + " • " + text); }

    /// <summary>True while the main window is hidden in the notification area.</summary>
    bool InTray => !IsVisible && tray?.Ready == true;

    /// <summary>A minimized window goes to the tray when the setting asks for it and the icon exists.</summary>
    void Minimized() { if (WindowState == WindowState.Minimized && Pref.MinimizeToTray && tray?.Ready == true) Hide(); }

    void RestoreWindows()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (ChatWindow is { IsVisible: false } chat) chat.Show();
    }

    /// <summary>The tray icon lives while a session is open.</summary>
    void StartBackground() => tray ??= new TrayIcon(this, RestoreWindows, TrayMenu, () => { RestoreWindows(); if (latestPeer != "") Open(latestPeer); });

    void StopBackground() { tray?.Dispose(); tray = null; }

    void TrayMenu()
    {
        var menu = new ContextMenu();
        AddMenuItem(menu, "Deschide", RestoreWindows);
        AddMenuItem(menu, "Status", MenuStatus);
        AddMenuItem(menu, "Reconectare", MenuReconnect);
        AddMenuItem(menu, "Setări", MenuPreferences);
        AddMenuItem(menu, "Ieșire", Close);
        menu.IsOpen = true;
    }

    /// <summary>Opens the file with Media Foundation, which throws for a missing or unreadable sound.</summary>
    static MediaFoundationReader LoadSound(string path) => new(path);

    /// <summary>
    /// Plays a chosen sound file, or the system sound when none is set. Only a preview plays while
    /// sounds are off or the status is "Nu deranja".
    /// </summary>
    public void PlaySound(string path, bool buzz, bool preview)
    {
        if (!preview && (!Pref.Sound || Data?.Status == "Nu deranja")) return;
        if (path == "") { (buzz ? SystemSounds.Exclamation : SystemSounds.Asterisk).Play(); return; }
        try
        {
            var reader = LoadSound(path);
            var output = new WaveOutEvent();
            output.PlaybackStopped += (_, _) => { output.Dispose(); reader.Dispose(); };
            output.Init(reader);
            output.Play();
        }
        catch (Exception) { SystemSounds.Asterisk.Play(); }
    }

    /// <summary>A buzz plays the saved buzz sound; the theme only picks the caption and picture.</summary>
    public void PlayTheme(int theme, bool preview) => PlaySound(Pref.BuzzSound, true, preview);

    /// <summary>Draws the avatar art as a 160 x 160 PNG.</summary>
    public static byte[] AvatarBytes(int animal, int mood, int tone)
    {
        var art = AvatarArt(animal, mood, tone);
        art.Measure(new Size(160, 160));
        art.Arrange(new Rect(0, 0, 160, 160));
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(160, 160, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(art);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>A fixed-size dialog of this window, centred on the given point.</summary>
    Shell StaticShell(double width, Point center, double minWidth, double height)
    {
        var shell = new Shell(Pref, Title, width, height, minWidth, height) { Owner = this, ResizeMode = ResizeMode.NoResize };
        shell.Left = center.X - width / 2;
        shell.Top = center.Y - height / 2;
        return shell;
    }

    /// <summary>The centre of this window on the screen.</summary>
    Point WindowCenter() => new(Left + ActualWidth / 2, Top + ActualHeight / 2);

    static TextBox Input(string text, string hint, bool dark)
    {
        var box = UI.Input(hint, 40);
        box.Text = text;
        if (dark) box.Style = DarkInput();
        return box;
    }

    /// <summary>Text and caret in the theme's ink colour, for inputs on a dark page.</summary>
    static Style DarkInput()
    {
        var style = new Style(typeof(TextBox));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Ink")));
        style.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, new DynamicResourceExtension("Ink")));
        return style;
    }

    /// <summary>A message the user has not read yet: sent to this account after the read mark.</summary>
    bool Unread(Message m) => m.From != Id && m.To == Id && m.Id > (Find(m.From)?.Seen ?? 0);

    /// <summary>The search text and the chosen filter (Toți, Online, Favorite, Necitite, Invitații).</summary>
    bool Keep(Contact c)
    {
        string wanted = search.Text.Trim();
        return (wanted == "" || c.Display.Contains(wanted, StringComparison.CurrentCultureIgnoreCase) || c.Id.Contains(wanted, StringComparison.CurrentCultureIgnoreCase))
            && mode switch { 1 => c.Online, 2 => c.Favorite, 3 => History.Any(m => m.From == c.Id && Unread(m)), 4 => c.State == "in", _ => true };
    }

    /// <summary>
    /// A cell wins when its mark is also on the cell above and the cell to the left; winner is that mark.
    /// </summary>
    static bool TicTacToe(Button? above, Button? left, string mark, out string winner)
    {
        winner = mark is "✕" or "O" && above?.Content as string == mark && left?.Content as string == mark ? mark : "";
        return winner != "";
    }

    void Administration() => new AccountsWindow(this) { WindowStartupLocation = WindowStartupLocation.CenterOwner }.Show();

    /// <summary>The blocked accounts in a dialog; Blocked fills and refreshes the list.</summary>
    void BlockList()
    {
        var dialog = Dialog("Conturi blocate", 400, 460);
        var list = UI.Stack();
        dialog.SetPage(UI.Margin(UI.Scroll(list), 20, 18, 20, 18));
        dialog.Loaded += (_, _) => Guard(() => Blocked(dialog, list));
        dialog.ShowDialog();
    }

    /// <summary>The Windows media session now in front, or null when there is none.</summary>
    static async Task<MediaSessionInfo?> CurrentMusic()
    {
        var session = (await Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager.RequestAsync()).GetCurrentSession();
        return session == null ? null : new MediaSessionInfo { Playing = session.GetPlaybackInfo()?.PlaybackStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing };
    }

    /// <summary>
    /// Asks for a server address; returns it, checked by Client.Address, or null when the dialog
    /// is closed.
    /// </summary>
    string[]? ServerPicker()
    {
        var input = new TextBox { Text = Client.Server, Height = 40, MaxLength = 512 };
        Shell dialog = Dialog("Server de conectare", 440, 280);
        string[]? chosen = null;
        var save = UI.Btn("Salvează", () =>
        {
            try { chosen = [Client.Address(input.Text)]; dialog.DialogResult = true; }
            catch (Exception exception) { MessageBox.Show(dialog, exception.Message); }
        }, true);
        dialog.SetPage(UI.Margin(UI.Stack(UI.T("Adresă HTTPS sau server local", 14, true), UI.Margin(input, 0, 10, 0, 10), UI.Btn("Folosește serverul personal", () => input.Text = Options.Local), UI.Margin(save, 0, 8, 0, 0)), 18, 16, 18, 8));
        return dialog.ShowDialog() == true ? chosen : null;
    }

    /// <summary>Saves the signed-in id and remembers the server that accepted it.</summary>
    Task Remember()
    {
        Pref.Id = Api.Me!;
        TrustedServer.Remember(Client.Server);
        Save();
        return Task.CompletedTask;
    }

    /// <summary>Failures of background work, appended to diagnostics.log in the settings folder.</summary>
    static class Diagnostics
    {
        public static void Record(Exception failure) => File.AppendAllText(System.IO.Path.Combine(Options.Folder, "diagnostics.log"), $"{DateTime.Now:u} {failure}{Environment.NewLine}");
    }
}

/// <summary>Whether the current Windows media session is playing.</summary>
public sealed class MediaSessionInfo { public bool Playing { get; init; } }
