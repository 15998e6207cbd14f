/*
 * Runs the messenger's main window: a sign-in form first, then the home view that Home builds and
 * Refresh keeps current. The login handler swaps Api for a fresh Client, signs in or registers,
 * sets the chosen presence and calls Home. Home rebuilds the layout around long-lived controls and
 * starts the timer whose ticks call Refresh. Refresh pulls a sync batch, merges revised and new
 * messages into History, stores the batch in Data and pushes changes to the list, the open chat,
 * calls and background work. The busy flag keeps login and refresh from overlapping, and the
 * generation counter, bumped by Home and on closing, makes earlier awaited work drop its result.
 */
using System.Net.Http;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace LorviVex;
public partial class Main : Shell
{
    /// <summary>
    /// Each tick calls Refresh; Refresh itself shortens or restores this interval after every
    /// successful batch.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly Button reconnect = UI.Btn("Reconectare", () => { });
    readonly HashSet<long> collapsed = [];
    readonly string[] filters = ["Toți", "Online", "Favorite", "Necitite", "Invitații"];

    /// <summary>
    /// Replaced by a new Client on every sign-in attempt, so code must read this property each time
    /// rather than keep the old instance.
    /// </summary>
    public Client Api { get; private set; } = new();
    /// <summary>
    /// Messages kept in arrival order; Refresh uses the last entry's Id as the sync starting point,
    /// edits entries in place from revisions and prunes room messages.
    /// </summary>
    public readonly List<Message> History = [];
    readonly TextBlock connection = UI.T("", 12, false, "#6A657D");
    /// <summary>
    /// These controls are created once and reused by every Home call, which first detaches them
    /// from their previous parents.
    /// </summary>
    readonly StackPanel rows = UI.Stack();
    readonly TextBox search = new() { MaxLength = 50 };
    readonly Button self = UI.Btn("", () => { });
    readonly TextBlock status = UI.T("", 13, false, "#FFFFFF");
    readonly Button contacts = UI.Btn("Contacte", () => { });
    readonly Button recent = UI.Btn("Recente", () => { });
    readonly TextBlock count = UI.T("", 12, true, "#777187");
    readonly Button conferences = UI.Btn("Conferințe", () => { });
    readonly Button feedTab = UI.Btn("Feed", () => { });
    readonly Button watchTab = UI.Btn("Watch", () => { });
    readonly Dictionary<string, SudokuDraft> boards = [];

    public Main(Options prefs)
        : base(prefs, "Valraren! Messenger", prefs.Width, prefs.Height, 344, 490)
    {
        Restore(prefs.Position);
        host = UI.Scroll(rows);
        settings = UI.Symbol("\uE713", "Preferințe", Preferences);
        Tool(settings);
        more = UI.Symbol("\uE712", "Cont", AccountMenu);
        Tool(more);
        // The tick handler is async void in effect; overlapping ticks are absorbed by the busy
        // check at the top of Refresh.
        timer.Tick += async (_, _) => await Refresh();
        reconnect.Click += (_, _) => Reconnect();
        StateChanged += (_, _) => Minimized();
        PreviewKeyDown += (_, e) =>
        {
            // Message search needs a loaded sync batch, so Ctrl+F is left to the focused control
            // until Data is set.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && Data != null)
            {
                e.Handled = true;
                SearchMessages();
            }
        };
        search.TextChanged += (_, _) => ListContacts();
        self.Click += (_, _) => UI.Menu(self,
            ("Profilul meu", EditProfile), ("Schimbă imaginea", ProfileMenu));
        self.ToolTip = "Profilul meu";
        self.Padding = new(2);
        // SwitchList gets two flags: contacts pass (false, false), recent chats (false, true) and
        // conferences (true, false).
        recent.Click += (_, _) => SwitchList(false, true);
        contacts.Click += (_, _) => SwitchList(false, false);
        feedTab.Click += (_, _) => OpenSocial("Feed");
        watchTab.Click += (_, _) => OpenSocial("Watch Party");
        watchTab.ToolTip = "Watch Party";
        conferences.ToolTip = "Conferințe";
        conferences.Click += (_, _) => SwitchList(true, false);
        // Setting closed and bumping generation first makes any Refresh or Home still awaiting the
        // network return without touching the UI after the window starts closing.
        Closing += (_, _) =>
        {
            closed = true;
            socialPanel?.Close();
            generation++;
            timer.Stop();
            ActiveCall?.Close();
            StopBackground();
            ChatWindow?.Close();
            // Size and position are stored only in the normal state, so a maximized or minimized
            // window does not overwrite the saved restore bounds.
            if (WindowState == WindowState.Normal)
            {
                Pref.Width = Width;
                Pref.Height = Height;
                Pref.Position = new Point(Left, Top);
            }
            Save();
        };
        // The client is disposed only after the window is fully closed, once the closing handler
        // has shut the call and chat windows.
        Closed += (_, _) => Api.Dispose();
        LoginView();
    }

    void LoginView()
    {
        more.Visibility = Visibility.Collapsed;
        Title = Caption.Text = "Valraren! Messenger";
        bool register = false;
        // The ID box is prefilled from the saved preferences; the password is never prefilled.
        TextBox id = new() { Text = Pref.Id, MaxLength = 24, Height = 41, Name = "LoginId" };
        PasswordBox pass = new() { MaxLength = 128, Height = 41, Name = "Password" };
        // Starts checked when a reconnect ticket is already saved for this PC.
        CheckBox auto = new() { Content = "Reconectare automată pe acest PC", IsChecked = Pref.Ticket != "", FontSize = 13 };
        string initial = "";
        Button presence = UI.Btn("Păstrează ultimul status  ▾", () => { });
        // The presence menu marks the current choice, and the chosen value becomes the status
        // sent after sign-in.
        presence.Click += (_, _) => PresenceMenu(presence, initial, choice =>
        {
            initial = choice;
            presence.Content = (choice == "" ? "Păstrează ultimul status" : choice) + "  ▾";
        }, true);
        TextBlock error = UI.T("", 12, false, "#A62747");
        error.TextWrapping = TextWrapping.Wrap;
        TextBlock title = UI.T("Bine ai revenit", 21, true);
        Button submit = UI.Btn("Conectare", () => { }, true);
        submit.Height = 42;
        submit.IsDefault = true;
        Button toggle = UI.Btn("Creează un cont", () => { });
        UI.Style(toggle, Control.ForegroundProperty, "Link");
        TextBlock passwordLabel = UI.T("Parolă", 13, true);
        // One form serves both sign-in and registration; the register flag picks the labels here
        // and the access mode sent on submit.
        toggle.Click += (_, _) =>
        {
            register = !register;
            title.Text = register ? "Hai să înceapă conversația" : "Bine ai revenit";
            passwordLabel.Text = register ? "Alege un ID Valraren! și o parolă" : "Parolă";
            toggle.Content = register ? "Am deja un cont" : "Creează un cont";
            submit.Content = register ? "Creează contul" : "Conectare";
            error.Text = "";
        };
        Image logo = UI.Logo(77);
        loginLogo = logo;
        SetLogo(false, false);
        TextBlock brand = UI.T("Valraren!", 36, true, "#FFFFFF");
        StackPanel header = UI.Row(logo,
            UI.Margin(UI.Stack(brand, UI.T("M E S S E N G E R", 11, true, "#F5E9FF")), 12, 9, 0, 0));
        header.HorizontalAlignment = HorizontalAlignment.Center;
        Button forgot = UI.Btn("Ai uitat parola?", () => ResetPassword(id, pass), false);
        forgot.FontSize = 12;
        forgot.Padding = new(4);
        UI.Style(forgot, Control.ForegroundProperty, "Link");
        UI.Style(submit, Control.BackgroundProperty, "Band");
        submit.FontSize = 15;
        UI.Style(presence, Control.BackgroundProperty, "Field");
        presence.FontSize = 13;
        Border card = UI.Card(UI.Margin(UI.Stack(title,
            UI.Margin(UI.T("ID Valraren!", 13, true), 0, 16, 0, 6), id,
            UI.Margin(UI.Docked(passwordLabel, (Dock.Right, forgot)), 0, 9, 0, 5),
            pass, UI.Margin(presence, 0, 12, 0, 0),
            UI.Margin(auto, 0, 15, 0, 6), error, UI.Margin(submit, 0, 11, 0, 6), toggle), 23, 21, 23, 14), 23);
        TextBlock build = UI.T("Valraren! pentru Windows" + "    ·    " + Release.Current, 12, false, "#706A80");
        build.TextAlignment = TextAlignment.Center;
        Button serverChoice = UI.Btn("", () => { });
        serverChoice.FontSize = 12;
        UI.Style(serverChoice, Control.ForegroundProperty, "Link");
        // Counts picker openings; a dialog result is used only if no later click or unload has
        // bumped the counter meanwhile.
        int pickerOpenings = 0;
        void UpdateServerChoice()
        {
            serverChoice.Content = "Server  " + Client.ServerName(Client.Server) + "  ▾";
        }
        UpdateServerChoice();
        serverChoice.Click += (_, _) =>
        {
            int attempt = ++pickerOpenings;
            string[]? url = ServerPicker();
            if (attempt != pickerOpenings || url == null)
            {
                return;
            }
            Options current = Pref;
            // Addresses are compared after normalizing, so two spellings of the same server do not
            // count as a change.
            bool changed = TrustedServer.Normalize(current.Address) != TrustedServer.Normalize(url[0]);
            current.Address = url[0];
            // On a real server change the saved identity, ticket, unread and muted lists are
            // cleared and a new device id is made, so nothing from the old server carries over.
            if (changed)
            {
                current.Id = "";
                current.Name = "";
                current.Face = 0;
                current.Ticket = "";
                current.Device = Guid.NewGuid().ToString("N");
                current.Unread.Clear();
                current.Muted.Clear();
            }
            current.Save();
            string address = current.Address;
            TrustedServer.Remember(address);
            if (changed)
            {
                Client.Forget();
            }
            // The app restarts itself in login mode; the fallback server gets no --server
            // argument, any other address is passed URL-escaped, and this window then closes.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Environment.ProcessPath!, address == Options.Host
                    ? "--login"
                    : "--login --server " + Uri.EscapeDataString(address))
            { UseShellExecute = true }
            );
            Close();
        };
        // Unloading the picker invalidates any dialog still open, so its result is ignored.
        serverChoice.Unloaded += (_, _) => pickerOpenings++;
        StackPanel panel = UI.Margin(UI.Stack(card,
            UI.Margin(serverChoice, 0, 5, 0, 0), UI.Margin(build, 0, 3, 0, 12)), 19, -22, 19, 0);
        panel.MaxWidth = 422;
        Grid head = UI.Banner(UI.Margin(header, 0, 22, 0, 44));
        ScrollViewer page = UI.Scroll(UI.Stack(head, panel));
        UI.Style(page, Control.BackgroundProperty, "Paper");
        View(page);
        submit.Click += async (_, _) =>
        {
            // Ignores repeated clicks or Enter presses while a sign-in or a refresh is in
            // progress.
            if (busy)
            {
                return;
            }
            busy = true;
            id.IsEnabled = pass.IsEnabled = submit.IsEnabled = toggle.IsEnabled = false;
            error.Text = "";
            HttpResponseMessage? response = null;
            try
            {
                // Each attempt starts from a fresh Client so no state from a failed attempt or an
                // earlier account remains.
                Api.Dispose();
                Api = new Client();
                string device = Pref.Device;
                // The last argument asks for a partial session when automatic reconnect is checked
                // and a plain login otherwise.
                response = await Api.Access(register ? "register" : "login", id.Text, pass.Password, null, device, auto.IsChecked == true ? "partial" : "login");
                // An account with two-step verification is asked for the authenticator's code once.
                if (response.StatusCode == System.Net.HttpStatusCode.PreconditionRequired && AskOtp()?.Trim() is { Length: > 0 } code)
                    response = await Api.Access("login", id.Text, pass.Password, code, device, auto.IsChecked == true ? "partial" : "login");
                string raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    using JsonDocument doc = JsonSignature.ReadTrusted(raw);
                    error.Text = Client.Value(doc, "error");
                    return;
                }
                await Remember();
                string? ticket;
                using (JsonDocument reply = JsonSignature.ReadTrusted(raw)) ticket = Client.Value(reply, "ticket");
                // The ticket and the device id used for this request are saved together, and only
                // when the user asked for automatic reconnect and the server returned a ticket. It is
                // kept protected, the form in which the next start's resume reads it.
                if (auto.IsChecked == true && ticket != null)
                {
                    Pref.Remember(ticket);
                    Pref.Device = device;
                    Save();
                }
                await Api.Presence(initial);
                // The key tags load on the thread pool without being awaited, so Home is not
                // delayed; failures are only recorded.
                _ = Task.Run(async () =>
                {
                    try { await Api.LoadKeyTags(); }
                    catch (Exception failure) when (failure is not OutOfMemoryException and not StackOverflowException)
                    {
                        Diagnostics.Record(failure);
                    }
                });
                await Home();
            }
            catch (Exception ex)
            {
                // A server Date header more than 15 minutes from local UTC points to a wrong PC
                // clock; e.g. a header 20 minutes ahead gives 20 and selects the clock message.
                // When Access itself threw, response is null and this check is false.
                bool clock = response?.Headers.Date is { } date && Math.Abs((date - DateTimeOffset.UtcNow).TotalMinutes) > 15;
                // Security exceptions show their own message, signature or JSON failures a generic
                // unsafe-response message, and anything else the network message.
                error.Text = clock
                    ? "Ora Windows nu este corectă. Setează ora automat și încearcă din nou."
                    : ex is ServerSecurityException or SecurityException
                    ? ex.Message
                    : ex is CryptographicException or JsonException
                    ? "Răspuns nesigur de la server."
                    : Client.Network;
            }
            finally
            {
                // Runs on success too, after Home has finished, so the inputs are re-enabled even
                // though the view has changed.
                busy = false;
                id.IsEnabled = pass.IsEnabled = submit.IsEnabled = toggle.IsEnabled = true;
                if (!closed && page != null)
                {
                    Keyboard.Focus(page);
                }
            }
        };
        // A saved ticket signs in without the password. A refused one is dropped; a network failure keeps it.
        async void Resume()
        {
            busy = true;
            try { await Api.Login(Pref, "", false, true, true); Save(); await Home(); }
            catch (Exception ex)
            {
                if (ex is not HttpRequestException) { Pref.Ticket = ""; Save(); }
                error.Text = ex is HttpRequestException ? Client.Network : "Sesiunea nu mai este disponibilă. Introdu parola.";
            }
            finally { busy = false; }
        }
        if (Pref.Ticket != "") Resume();
        // Connects to the server on a background thread once the form is shown, recording
        // any failure instead of letting it escape.
        panel.Loaded += (_, _) => _ = Task.Run(async () =>
        {
            try { await Api.Preconnect(); }
            catch (Exception failure) when (failure is not OutOfMemoryException and not StackOverflowException)
            {
                Diagnostics.Record(failure);
            }
        });
    }

    internal void PreviewTitle()
    {
        // The version is cut to two parts, e.g. 2.4.1 gives "2.4".
        Title = Caption.Text = "Test " + Version.Parse(Release.Current).ToString(2) + " • " + Api.Me;
    }

    public async Task Home()
    {
        showingRooms = false;
        // A WPF element can have only one parent, so each reused control is removed from its old
        // panel or border before the new layout adds it again.
        foreach (FrameworkElement reusable in new FrameworkElement[] {
            status, self, contacts, recent, conferences, feedTab, watchTab, search,
            count, host, connection, reconnect })
        {
            if (reusable.Parent is Panel old)
            {
                old.Children.Remove(reusable);
            }
            else if (reusable.Parent is Border border)
            {
                border.Child = null;
            }
        }
        // Invalidates any Refresh still waiting on the network so its batch is not applied to the
        // layout being rebuilt.
        generation++;
        UIElement? previous = Body.Child;
        // In preview runs the previous view is disabled while the home view loads.
        if (previous != null && Environment.GetCommandLineArgs().Any(arg => arg is "--preview" or "--preview-passwords"))
        {
            previous.IsEnabled = false;
        }
        TextBlock name = UI.T(Api.Me, 20, true, "#FFFFFF");
        name.Cursor = System.Windows.Input.Cursors.Hand;
        name.ToolTip = "Profilul meu";
        name.MouseLeftButtonUp += (_, _) => EditProfile();
        Button state = UI.Btn(UI.Row(status, UI.T("  ▾", 13, true, "#FFFFFF")), StatusMenu);
        state.Padding = new(10, 4, 10, 4);
        state.Tag = "pill";
        state.Background = UI.Paint("#32FFFFFF");
        state.Margin = new(0, 5, 0, 0);
        state.HorizontalAlignment = HorizontalAlignment.Left;
        status.MaxWidth = 195;
        Grid top = UI.Banner(UI.Margin(UI.Docked(
            UI.Margin(UI.Stack(name, state), 13, 0, 0, 0),
            (Dock.Left, self)), 19, 12, 16, 26));
        Grid switcher = new();
        // The widths act as star weights, so the five tabs share the row in the ratio
        // 72:64:85:45:55 whatever the window width.
        foreach ((Button button, int width) in new[] { (contacts, 72), (recent, 64), (conferences, 85), (feedTab, 45), (watchTab, 55) })
        {
            button.FontSize = 12;
            button.Padding = new(0, 8, 0, 8);
            Grid.SetColumn(button, switcher.ColumnDefinitions.Count);
            switcher.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            switcher.Children.Add(button);
        }
        // The same button adds a friend in the contact lists and creates a room in the conferences
        // list, chosen by showingRooms at click time.
        add = UI.Symbol("\uE710", "Adaugă prieten", () =>
        {
            if (showingRooms)
            {
                NewRoom();
            }
            else
            {
                Add();
            }
        });
        UI.Style(add, Control.BackgroundProperty, "Accent");
        add.Foreground = Brushes.White;
        TextBlock hint = UI.T("Caută după nume sau ID", 13, false, "#837F90");
        // The hint and the search icon let clicks pass through to the text box underneath.
        hint.IsHitTestVisible = false;
        // Binds to the text length through the converter, so the hint shows only while the search
        // box is empty.
        hint.SetBinding(VisibilityProperty, new Binding("Text.Length")
        {
            Source = search,
            Converter = new EmptyTextVisibility()
        });
        search.Padding = new(34, 8, 8, 8);
        TextBlock icon = UI.T(Glyph.Search, 14, false, "#706A80");
        icon.FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        icon.IsHitTestVisible = false;
        Grid searchPanel = new();
        searchPanel.Children.Add(search);
        searchPanel.Children.Add(UI.Margin(icon, 11, 0, 0, 0));
        searchPanel.Children.Add(UI.Margin(hint, 35, 0, 0, 0));
        filter = UI.Btn("Toți ▾", Filters);
        filter.FontSize = 12;
        create = UI.Btn("+ Grup", () =>
        {
            if (showingRooms)
            {
                NewRoom();
            }
            else
            {
                CreateGroup();
            }
        });
        create.FontSize = 12;
        UI.Style(create, Control.ForegroundProperty, "Link");
        Grid home = new();
        socialPanel = new SocialPanel(this, Pref, home);
        StackPanel stack = UI.Stack(socialPanel.Strip,
            UI.Margin(UI.Card(UI.Margin(switcher, 3, 3, 3, 3), 14), 0, 7, 0, 0));
        StackPanel controls = UI.Stack(UI.Margin(UI.Docked(searchPanel, (Dock.Right, UI.Margin(add, 8, 0, 0, 0))), 0, 10, 0, 4),
            UI.Docked(count, (Dock.Right, filter), (Dock.Right, create)));
        Border list = UI.Margin(UI.Card(host, 16), 10, 0, 10, 3);
        listPage = UI.Docked(list, (Dock.Top, UI.Margin(controls, 13, 0, 13, 0)));
        // The contact list page and the social page share one grid cell; the social panel switches
        // between them.
        Grid layers = new();
        layers.Children.Add(listPage);
        layers.Children.Add(socialPanel.Page);
        DockPanel footer = UI.Docked(UI.Margin(connection, 18, 7, 14, 9),
            (Dock.Right, UI.Margin(reconnect, 0, 0, 10, 2)));
        DockPanel layout = UI.Docked(layers,
            (Dock.Top, top), (Dock.Top, UI.Margin(stack, 10, -15, 10, 0)), (Dock.Bottom, footer));
        UI.Style(layout, Panel.BackgroundProperty, "Paper");
        home.Children.Add(layout);
        toast = UI.Card(null, 16);
        toast.VerticalAlignment = VerticalAlignment.Bottom;
        toast.Visibility = Visibility.Collapsed;
        UI.Style(toast, Border.BackgroundProperty, "Band");
        home.Children.Add(UI.Margin(toast, 15, 0, 15, 12));
        connection.Text = "Se încarcă…";
        StartBackground();
        // Captured before the first refresh so a later Home or window close during the awaits
        // below stops this call from showing its view.
        int gen = generation;
        // Refresh returns at once while busy is set or no user is signed in.
        await Refresh();
        if (logoAwake && Pref.Motion)
        {
            // Gives the logo animation time to finish before the view changes, only when motion is
            // enabled.
            await Task.Delay(480);
        }
        if (closed || gen != generation)
        {
            return;
        }
        Title = Caption.Text = "Valraren!" + "   •   " + Api.Me;
        more.Visibility = Visibility.Visible;
        loginLogo = null;
        View(home);
        // Polling starts only for a signed-in, unexpired session; otherwise the view stays without
        // a timer.
        if (!expired && Api.Me != "")
        {
            timer.Start();
            if (Pref.AutoUpdates) { CheckOnline(this, true); }
        }
    }

    public async Task Refresh()
    {
        // Nothing is fetched while another refresh or login is running, after closing, after the
        // session expired, or before sign-in.
        if (busy || closed || expired || Api.Me == "")
        {
            return;
        }
        busy = true;
        int gen = generation;
        try
        {
            try
            {
                Message? last = History.LastOrDefault();
                // Syncs from the last known message id (0 when History is empty) and from the
                // previous batch's cursor, reporting whether the user has been idle for the
                // configured minutes.
                Feed batch = await Api.Sync(last?.Id ?? 0, IsIdle(Pref.IdleMinutes), Data?.Cursor ?? 0);
                // A Home call or window close during the request bumps generation, so the stale
                // batch is dropped; the finally block still clears busy.
                if (gen != generation)
                {
                    return;
                }
                bool first = Data == null;
                watchTab.Content = batch.WatchInvites == 0 ? "Watch" : "Watch •";
                // Notifies only when the invite count rose since the last batch, notifications are
                // on and the status is not "Nu deranja"; the first batch is compared with zero.
                if (batch.WatchInvites > (Data?.WatchInvites ?? 0)
                    && Pref.Notifications && batch.Status != "Nu deranja")
                {
                    NotifyInside("Watch Party", "Ai o invitație la vizionare.", "#watch");
                }
                // Any status, room, group or contact difference, or any new message, marks the
                // list as changed; the first batch always counts as changed.
                bool changed = first || Data!.Status != batch.Status
                    || !Data.Rooms.SequenceEqual(batch.Rooms)
                    || !Data.Groups.SequenceEqual(batch.Groups)
                    || !Data.Contacts.SequenceEqual(batch.Contacts)
                    || batch.Messages.Length > 0;
                // Revisions are keyed by message id; two revisions with the same id make
                // ToDictionary throw, which the last catch below shows in the connection line.
                Dictionary<long, Message> updates = batch.Revisions.ToDictionary(m => m.Id);
                bool updated = false;
                if (updates.Count > 0)
                {
                    for (int i = 0; i < History.Count; i++)
                    {
                        // Only messages already in History are replaced; revisions for messages
                        // not held locally are ignored.
                        if (updates.TryGetValue(History[i].Id, out Message? replacement)
                            && History[i] != replacement)
                        {
                            History[i] = replacement;
                            // A redraw of the open chat is needed only when a replaced message
                            // belongs to its peer.
                            if (ChatWindow != null && Belongs(replacement, ChatWindow.Peer))
                            {
                                updated = true;
                            }
                        }
                    }
                }
                changed |= updates.Count > 0;
                // Own photo is refetched on the first batch or when the face or photo changed.
                bool avatarChanged = first || Data!.Face != batch.Face || Data.Photo != batch.Photo;
                if (avatarChanged)
                {
                    await Api.Photo(Api.Me, batch.Photo);
                }
                if (changed)
                {
                    foreach (Contact changedContact in batch.Contacts)
                    {
                        await Api.Photo(changedContact.Id, changedContact.Photo);
                    }
                }
                // Photo downloads above are awaited, so the generation is checked again before
                // touching the window.
                if (gen != generation)
                {
                    return;
                }
                if (avatarChanged)
                {
                    self.Content = UI.Avatar(Api, Api.Me, batch.Face, 55, UI.Dot(true, batch.Status));
                }
                else if (Data!.Status != batch.Status)
                {
                    self.Content = UI.Avatar(Api, Api.Me, batch.Face, 55, UI.Dot(true, batch.Status));
                }
                int exceptionCount = batch.Contacts.Count(f => f.CanSeeMe);
                // An invisible status shows how many contacts can still see the user: 0 gives
                // "Invizibil pentru toți", 1 one exception, 3 gives "Invizibil • 3 excepții".
                status.Text = batch.Status == "Invizibil"
                    ? exceptionCount switch { 0 => "Invizibil pentru toți", 1 => "Invizibil • o excepție", _ => $"Invizibil • {exceptionCount} excepții" }
                    : batch.Status;
                status.TextTrimming = TextTrimming.CharacterEllipsis;
                status.ToolTip = status.Text;
                // Data is replaced only here, after all comparisons above have used the previous
                // batch.
                Data = batch;
                SetLogo(batch.Status != "Invizibil", true);
                if (first | avatarChanged | changed)
                {
                    socialPanel?.RefreshStories();
                }
                if (changed)
                {
                    // Room messages, whose recipient starts with '@', are kept only if that room
                    // is still listed with Since of 0 or more and the message id is above Since;
                    // e.g. with Since 100, message 150 stays and 90 is removed, and with Since -1
                    // all go.
                    History.RemoveAll(m =>
                        m.To.StartsWith('@') && !batch.Rooms.Any(r =>
                            r.Id == m.To && r.Since >= 0 && m.Id > r.Since));
                }
                History.AddRange(batch.Messages);
                // Messages that arrive while history is still loading are passed on as not fresh,
                // so they don't trigger effects.
                bool fresh = !loadingHistory;
                // A batch of 200 is a full page; the first shorter batch marks history loading as
                // finished.
                if (batch.Messages.Length < 200)
                {
                    loadingHistory = false;
                }
                failures = 0;
                reconnect.Visibility = Visibility.Collapsed;
                if (changed)
                {
                    ListContacts();
                }
                ChatWindow?.Update(batch.Messages, fresh);
                if (updated)
                {
                    ChatWindow?.RefreshChanges();
                }
                // Message effects play only for fresh batches and never while the status is "Nu
                // deranja".
                if (fresh && batch.Status != "Nu deranja" && batch.Effects != null)
                {
                    ChatWindow?.ReceiveEffects(batch.Effects);
                }
                CheckCalls(batch.Call);
                int online = batch.Contacts.Count(f => f.State == "ok" && f.Online);
                BackgroundUpdate(batch, fresh, online, changed);
                // A full page of 200 polls again after 80 ms to catch up quickly, an active call
                // polls every 450 ms, and otherwise the interval returns to one second.
                timer.Interval = TimeSpan.FromMilliseconds(batch.Messages.Length == 200 ? 80 : batch.Call != null ? 450 : 1000);
            }
            catch (Exception ex) when (ex is SessionExpired or HttpRequestException or TaskCanceledException)
            {
                // Failures of a stale refresh are ignored so they cannot mark a newer session as
                // disconnected.
                if (gen != generation)
                {
                    return;
                }
                // An expired session also ends any active call before the connection-lost handling
                // runs.
                if (ex is SessionExpired)
                {
                    CloseCall();
                }
                ConnectionLost(ex);
            }
            catch (Exception ex)
            {
                // Any other error is shown as text in the connection line and does not trigger
                // reconnect handling.
                if (gen == generation)
                {
                    connection.Text = ex.Message;
                }
            }
        }
        finally
        {
            // Always clears busy, including after the early returns above, so the next tick or
            // login can proceed.
            busy = false;
        }
    }
}
