/*
 * Builds the owner-centred modal dialogs for preferences, profile editing and viewing, and
 * invisible-mode exceptions, plus the presence menu, the logo animation, update checks and the
 * contacts/rooms list switch. Each dialog is a Shell owned by this window, assembled from UI
 * helper calls and shown with ShowDialog. Edits live in local variables or controls until a save
 * handler writes them to Pref or sends them through Api; server changes are followed by Refresh.
 * The async profile loaders capture Api before awaiting and drop the result if the client changed
 * meanwhile. The shared checkingUpdate flag keeps online and local-file update checks from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace LorviVex;

public partial class Main : Shell
{
    /// <summary>
    /// Returns false when the threshold is zero or negative, or when GetLastInputInfo fails. The
    /// tick difference is reinterpreted as uint so it survives the 32-bit TickCount wrap: TickCount
    /// -2147483000 against a last input of 2147483000 gives 1296 ms. With minutes = 5 the threshold
    /// is 300000 ms.
    /// </summary>
    static bool IsIdle(int minutes)
    {
        if (minutes <= 0) return false;
        // The Win32 call requires the size field to hold the struct size before it is called.
        var input = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
        return GetLastInputInfo(ref input) && unchecked((uint)(Environment.TickCount - (int)input.Time)) >= minutes * 60000L;
    }
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInput info);
    /// <summary>
    /// The label of the idle button: "Dezactivat" for 0, otherwise the minutes.
    /// </summary>
    static string IdleLabel(int minutes) => minutes == 0 ? "Dezactivat  ▾" : minutes + " min  ▾";
    /// <summary>
    /// Offers the idle timeouts; minutes changes and true is returned only when one is chosen.
    /// </summary>
    bool IdleDialog(ref int minutes)
    {
        var d = new Shell(Pref, "Inactiv automat", 320, 420, 300, 300) { Owner = OwnedWindows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        int chosen = minutes;
        var list = UI.Stack(UI.T("Treci pe Plecat după", 14, true));
        foreach (int n in new[] { 0, 1, 5, 10, 15, 30, 60 }) list.Children.Add(UI.Margin(UI.Btn(n == 0 ? "Dezactivat" : n + " min", () => { chosen = n; d.DialogResult = true; }, n == minutes), 0, 6, 0, 0));
        d.SetPage(UI.Margin(UI.Scroll(list), 20, 16, 20, 16));
        if (d.ShowDialog() != true) return false;
        minutes = chosen;
        return true;
    }
    /// <summary>
    /// Gives the process its own AppUserModelID, under which Windows groups its notifications.
    /// </summary>
    static class AppNotifications
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string id);
        public static Task Register(bool enabled) { if (enabled) Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID("Valraren.Messenger")); return Task.CompletedTask; }
    }
    /// <summary>
    /// A "#RRGGBB" colour prompt: ShowDialog gives true and sets Color only for a valid value.
    /// </summary>
    sealed class ColorDialog
    {
        public Color Color;
        public bool? ShowDialog()
        {
            var input = new TextBox { Text = UI.RgbText(Color), MaxLength = 7 };
            var d = new Window { Title = "Culoare", Width = 300, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var ok = UI.Btn("Aplică", () => { if (input.Text.Length == 7 && input.Text[0] == '#' && input.Text.Skip(1).All(Uri.IsHexDigit)) d.DialogResult = true; }, true);
            ok.IsDefault = true;
            d.Content = UI.Margin(UI.Stack(UI.T("Culoare • #RRGGBB", 13, true), UI.Margin(input, 0, 6, 0, 10), ok), 16, 14, 16, 14);
            if (d.ShowDialog() != true) return false;
            Color = UI.Paint(input.Text).Color;
            return true;
        }
    }

    /// <summary>
    /// All choices are held in locals and controls, and Pref changes only in the save handler. Once
    /// ShowDialog returns, whether the dialog was saved or just closed, the theme, contact list,
    /// chat style and own avatar are reapplied from Pref.
    /// </summary>
    public void Preferences()
    {
        Shell d = new(Pref, "Preferințe", 406, 670, 345, 430) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StackPanel content = UI.Stack(UI.T("Aspect", 19, true));
        UniformGrid palette = new() { Columns = 6 }, themes = new() { Columns = 3 };
        List<(Button Button, string Left, string Right)> recipes = [];
        // Working copies of the accent colour and gradient flag, changed by the swatches, scheme
        // buttons and custom picker.
        string chosen = Pref.Color;
        bool gradient = Pref.Gradient != "";
        void MarkChoice()
        {
            foreach (Button b in palette.Children.OfType<Button>()) b.Content = b.Background is SolidColorBrush s && string.Equals(UI.RgbText(s.Color), chosen, StringComparison.OrdinalIgnoreCase) ? "✓" : "";
            Border sample = (Border)content.Children[1];
            var scheme = recipes.FirstOrDefault(r => r.Left == chosen);
            sample.Background = gradient && scheme.Button != null ? new LinearGradientBrush(UI.Contrast(scheme.Left), UI.Contrast(scheme.Right), 10) : UI.Paint(chosen);
        }
        // Appends to content as it is created, so the order of calls sets the order of the options
        // on the page.
        CheckBox Check(string text, bool value)
        {
            CheckBox box = new() { Content = text, IsChecked = value, Margin = new Thickness(0, 5, 0, 5) };
            content.Children.Add(box);
            return box;
        }
        Border card = UI.Card(UI.Margin(UI.T("Valraren!    •    Disponibil", 14, true, "#FFFFFF"), 16, 12, 16, 12), 14, null);
        UI.Style(card, Border.BackgroundProperty, "Band");
        content.Children.Add(UI.Margin(card, 0, 10, 0, 0));
        // Created here so the click handler can be attached after MarkChoice's first run, and
        // added to the page below the scheme grid.
        Button custom = UI.Btn("Personalizează…", delegate { });
        foreach (string color in ColorsList)
        {
            Button swatch = UI.Btn(color == chosen ? "✓" : "", delegate { });
            swatch.Height = 38; swatch.Foreground = System.Windows.Media.Brushes.White; swatch.Background = UI.Paint(color); swatch.Margin = new Thickness(3);
            // A solid swatch always clears the gradient, so the preview and the saved
            // Pref.Gradient both become a flat colour.
            swatch.Click += delegate { chosen = color; gradient = false; MarkChoice(); };
            palette.Children.Add(swatch);
        }
        content.Children.Add(UI.Margin(palette, 0, 8, 0, 4));
        (string Name, string Left, string Right)[] schemes = [("Auroră", "#4338A9", "#007878"), ("Amurg", "#742B86", "#BA305C"), ("Laguna", "#105A9F", "#137453"), ("Cosmos", "#5842BA", "#006F9C"), ("Cireș", "#A31349", "#AD4812"), ("Pădure", "#145444", "#087575"), ("Orhidee", "#7136AA", "#AB285C"),
            ("Denim", "#183168", "#196994"), ("Vulcan", "#8C2035", "#652676"), ("Arctic", "#204267", "#127164"), ("Cacao", "#623344", "#875130"), ("Nocturn", "#171932", "#44305E")];
        foreach (var recipe in schemes)
        {
            // A scheme stores only its left colour in chosen; MarkChoice finds the right colour
            // again in recipes. Example: "Amurg" sets "#742B86" and a gradient to "#BA305C".
            Button b = UI.Btn(recipe.Name, delegate { chosen = recipe.Left; gradient = true; MarkChoice(); });
            b.Background = new LinearGradientBrush(UI.Contrast(recipe.Left), UI.Contrast(recipe.Right), 10);
            b.Foreground = System.Windows.Media.Brushes.White; b.FontSize = 12; b.Padding = new Thickness(4, 8, 4, 8);
            recipes.Add((b, recipe.Left, recipe.Right));
            themes.Children.Add(UI.Margin(b, 3, 3, 3, 3));
        }
        content.Children.Add(themes);
        // First call, made after the palette and scheme buttons exist, so the initial tick and
        // preview match Pref.
        MarkChoice();
        custom.Click += delegate
        {
            // Expects chosen as "#RRGGBB" and reads the hex pairs at offsets 1, 3 and 5. For
            // example, "#4338A9" gives 0x43, 0x38 and 0xA9.
            ColorDialog picker = new() { Color = System.Windows.Media.Color.FromRgb(Convert.ToByte(chosen.Substring(1, 2), 16), Convert.ToByte(chosen.Substring(3, 2), 16), Convert.ToByte(chosen.Substring(5, 2), 16)) };
            if (picker.ShowDialog() != true) return;
            chosen = UI.RgbText(picker.Color); gradient = false; MarkChoice();
        };
        content.Children.Add(UI.Margin(custom, 0, 4, 0, 4));
        CheckBox dark = Check("Mod întunecat", Pref.Dark), frost = Check("Panouri translucide peste decor", Pref.Frost), classic = Check("Chat clasic • mesaje aliniate la stânga", Pref.Classic), motion = Check("Animații", Pref.Motion),
            effects = Check("Mișcare la BUZZ", Pref.BuzzEffects);
        // The BUZZ motion option is enabled only while Animations is checked; the two handlers on
        // the next line keep it in step.
        effects.IsEnabled = motion.IsChecked == true;
        motion.Checked += delegate { effects.IsEnabled = true; }; motion.Unchecked += delegate { effects.IsEnabled = false; };
        content.Children.Add(UI.Margin(UI.T("Notificări și sunete", 18, true), 0, 13, 0, 4));
        CheckBox trayOption = Check("La minimizare, ascunde lângă ceas", Pref.MinimizeToTray), notify = Check("Notificări în aplicație și în Windows", Pref.Notifications), preview = Check("Arată textul mesajului în notificare", Pref.PreviewMessages), sounds = Check("Sunete pentru mesaje și BUZZ", Pref.Sound);
        // Each picker chooses a WAV, plays it or goes back to the built-in sound (an empty path).
        Settings picker = new() { main = this, d = d, content = content };
        Func<string> messageSound = picker.SoundPicker("Mesaj", Pref.MessageSound, false), buzzSound = picker.SoundPicker("BUZZ clasic", Pref.BuzzSound, true);
        int minutes = Pref.IdleMinutes;
        Button idle = UI.Btn(IdleLabel(minutes), delegate { });
        // minutes changes only when IdleDialog returns true, and reaches Pref.IdleMinutes only on
        // save.
        idle.Click += delegate { if (IdleDialog(ref minutes)) idle.Content = IdleLabel(minutes); };
        content.Children.Add(UI.Margin(UI.Docked(UI.Margin(UI.T("Inactiv automat după", 14, true), 0, 8, 0, 0), (Dock.Right, idle)), 0, 8, 0, 0));
        content.Children.Add(UI.Margin(UI.T("Confidențialitate", 18, true), 0, 15, 0, 5));
        CheckBox read = Check("Trimite confirmări de citire", Pref.ReadReceipts), writing = Check("Arată când scriu", Pref.Typing), images = Check("Încarcă miniaturile automat", Pref.Downloads);
        content.Children.Add(UI.Margin(UI.T("Server", 15, true), 0, 15, 0, 6));
        // Read-only in the Alpha build or while Api.Me is non-empty, and the hint below is shown
        // in either case.
        TextBox server = new() { Text = Pref.Address, IsReadOnly = Options.Alpha || Api.Me != "" };
        content.Children.Add(server);
        if (server.IsReadOnly) content.Children.Add(UI.Margin(UI.T("Schimbă serverul după deconectare.", 12, false, "#706A80"), 0, 3, 0, 0));
        content.Children.Add(UI.Margin(UI.T($"Valraren! pentru Windows  •  {Release.Current}", 15, true), 0, 18, 0, 5));
        content.Children.Add(Note("Alege instalatorul .exe și păstrează semnătura .exe.sig în același folder. Salvează întâi modificările și ciornele."));
        content.Children.Add(UI.Margin(UI.Btn("Verifică o actualizare locală…", () => UpdateFromFile(d)), 0, 8, 0, 0));
        CheckBox updates = Check("Descarcă actualizările la conectare", Pref.AutoUpdates);
        content.Children.Add(UI.Margin(UI.Btn("Verifică acum pe server", () => CheckOnline(d, false)), 0, 5, 0, 0));
        // Notification registration runs first and only when the build is not Alpha and both the
        // tray and notification boxes are checked. If it throws, the error is shown and the
        // handler returns before any Pref is written, so the dialog stays open with the user's
        // edits.
        Button save = UI.Btn("Salvează", async () =>
        {
            // Whitespace and trailing slashes are removed; an address left empty falls back to
            // Options.Host.
            string address = server.Text.Trim().TrimEnd('/');
            try { if (!Options.Alpha && trayOption.IsChecked == true && notify.IsChecked == true) await AppNotifications.Register(notify.IsChecked == true); } catch (Exception error) { MessageBox.Show(d, error.Message, "Notification Valraren!"); return; }
            Pref.Color = chosen; Pref.Gradient = gradient ? recipes.FirstOrDefault(r => r.Left == chosen).Right ?? "" : ""; Pref.Dark = dark.IsChecked == true; Pref.Frost = frost.IsChecked == true; Pref.Classic = classic.IsChecked == true; Pref.Motion = motion.IsChecked == true; Pref.BuzzEffects = effects.IsChecked == true;
            Pref.MinimizeToTray = trayOption.IsChecked == true; Pref.Notifications = notify.IsChecked == true; Pref.PreviewMessages = preview.IsChecked == true; Pref.Sound = sounds.IsChecked == true; Pref.MessageSound = messageSound(); Pref.BuzzSound = buzzSound();
            Pref.IdleMinutes = minutes; Pref.ReadReceipts = read.IsChecked == true; Pref.Typing = writing.IsChecked == true; Pref.Downloads = images.IsChecked == true; Pref.AutoUpdates = updates.IsChecked == true;
            if (!server.IsReadOnly) Pref.Address = string.IsNullOrWhiteSpace(address) ? Options.Host : address;
            Pref.Save();
            d.Close();
        }, true);
        d.SetPage(UI.Docked(UI.Scroll(UI.Margin(content, 22, 18, 22, 10)), (Dock.Bottom, UI.Margin(save, 22, 10, 22, 16))));
        // ShowDialog blocks until the dialog closes, so the refresh calls run after saving or
        // cancelling alike.
        d.ShowDialog(); UI.Theme(Pref); ListContacts(); ChatWindow?.ApplyStyle();
        if (Data != null) self.Content = UI.Avatar(Api, Api.Me, Data.Face, 55, UI.Dot(true, Data.Status));
    }
    /// <summary>
    /// Labels the action a toggle would perform: a contact who can see me is offered "appear
    /// offline".
    /// </summary>
    string VisibilityLabel(Contact c) => c.CanSeeMe ? "Apar offline pentru " + c.Id : "Apar online pentru " + c.Id;
    /// <summary>
    /// Sends "hide" when the contact can currently see me, otherwise "allow", then refreshes so
    /// CanSeeMe reflects the server.
    /// </summary>
    void ToggleVisibility(Contact c) => Guard(async () => { await Api.Call("visibility", c.Id, c.CanSeeMe ? "hide" : "allow"); await Refresh(); });
    /// <summary>
    /// With login set, the menu adds a "last status" entry that passes an empty string and omits
    /// the exceptions, music, custom-status and logout items. An entry is marked when current
    /// equals its status text.
    /// </summary>
    void PresenceMenu(FrameworkElement anchor, string current, Action<string> choose, bool login)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom, Background = System.Windows.Media.Brushes.White, Padding = new Thickness(4) };
        void Add(string title, string sub, string color, Action run, bool selected) => menu.Items.Add(PresenceItem(title, sub, color, selected, run));
        if (login) Add("Ultimul status", "Păstrează și excepțiile", "#79758A", delegate { choose(""); }, current == "");
        foreach (string s in new[] { "Disponibil", "Plecat", "Ocupat", "Nu deranja", "Invizibil" })
            Add(s, s == "Nu deranja" ? "Fără sunete sau vibrații BUZZ" : s == "Invizibil" ? "Apari offline și ștergi excepțiile" : "", UI.Dot(true, s), delegate { choose(s); }, current == s);
        if (!login)
        {
            menu.Items.Add(new Separator());
            // The exceptions entry appears only while the current status is Invisible, matching
            // the guard in Exceptions.
            if (current == "Invizibil") Add("Cine mă vede online?", "Gestionează excepțiile", "#7D51BD", Exceptions, false);
            Add("Melodia curentă…", "Preia titlul din Windows și confirmă", "#6F57BE", () => Guard(CurrentTrack), false);
            // Does nothing when no session data is loaded.
            Add("Status personalizat…", "Vei fi vizibil prietenilor", "#16BF83", async delegate { if (Data == null) return; await EditStatus(); }, false);
            Add("Deconectare", "", "#9B9BAA", Logout, false);
        }
        menu.IsOpen = true;
    }
    /// <summary>
    /// A menu entry with a coloured dot, a bold title and, when sub is not empty, a second line.
    /// </summary>
    static MenuItem PresenceItem(string title, string sub, string color, bool selected, Action run)
    {
        var dot = UI.Card(null, 7, UI.Paint(color)); dot.Width = dot.Height = 12;
        var text = UI.Stack(UI.T(title, 14, true)); if (sub != "") text.Children.Add(UI.T(sub, 12, false, "#605B70"));
        var item = new MenuItem { Header = UI.Row(UI.Margin(dot, 0, 0, 12, 0), text), IsChecked = selected, Padding = new Thickness(6, 5, 12, 5) };
        item.Click += (_, _) => run();
        return item;
    }
    /// <summary>
    /// Asks for a free-text status; a cancelled or blank answer leaves the status unchanged.
    /// </summary>
    Task EditStatus() { SetStatus(Ask("Status personalizat", "Ce faci acum?", "", 80) ?? ""); return Task.CompletedTask; }
    public void Exceptions()
    {
        // Opens only when the current status is Invisible.
        if (Data?.Status != "Invizibil") return;
        var d = new Shell(Pref, "Vizibilitate", 390, 440, 340, 330) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var help = UI.T("Doar prietenii bifați te văd online. Ceilalți te văd offline. Schimbările se aplică imediat.", 13, false, "#69647D"); help.TextWrapping = TextWrapping.Wrap;
        var list = UI.Stack();
        // Only contacts in state "ok" are listed.
        foreach (var c in Data.Contacts.Where(c => c.State == "ok"))
        {
            var check = new CheckBox { IsChecked = c.CanSeeMe, Content = UI.Row(UI.Avatar(Api, c.Id, c.Face, 34, UI.Dot(c.Online, c.Status)), UI.Margin(UI.T(c.Id, 15, true), 12, 6, 0, 0)), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 8, 0, 8) };
            // Each tick is sent at once, and the box is disabled during the call so it cannot be
            // clicked again. If the call fails, the box is reverted to its previous value, the
            // error is shown, and the box is enabled again in finally.
            check.Click += async delegate { bool allow = check.IsChecked == true; check.IsEnabled = false; try { await Api.Call("visibility", c.Id, allow ? "allow" : "hide"); await Refresh(); } catch (Exception ex) { check.IsChecked = !allow; Error(ex); } finally { check.IsEnabled = true; } };
            list.Children.Add(check);
        }
        // Shows a placeholder when there are no contacts in state "ok".
        if (list.Children.Count == 0) list.Children.Add(UI.T("Nu ai prieteni confirmați încă.", 13));
        d.SetPage(UI.Margin(UI.Docked(UI.Scroll(list), (Dock.Top, UI.Stack(UI.T("Cine mă vede online?", 20, true), UI.Margin(help, 0, 8, 0, 16))), (Dock.Bottom, UI.Margin(UI.Btn("Gata", d.Close, true), 0, 10, 0, 0))), 20, 18, 20, 18));
        d.ShowDialog();
    }
    /// <summary>
    /// With animate set, a call for the current state is ignored; animate = false always repaints
    /// without animation.
    /// </summary>
    void SetLogo(bool awake, bool animate = true)
    {
        if (animate && logoAwake == awake) return;
        logoAwake = awake;
        var end = awake ? logoFrames[^1] : logoFrames[0];
        void Draw(Image target)
        {
            // Removes any running animation first, because an animated value would hide the Source
            // set on the next line.
            target.BeginAnimation(Image.SourceProperty, null);
            target.Source = end;
            if (!animate || !Pref.Motion) return;
            // FillBehavior.Stop lets the local Source, already set to the final frame, show once
            // the frames end.
            ObjectAnimationUsingKeyFrames animation = new()
            {
                FillBehavior = FillBehavior.Stop
            };
            int first = awake ? 0 : logoFrames.Length - 1, last = awake ? logoFrames.Length - 1 : 0;
            // Frames are 16 ms apart in either direction. With 10 frames, waking plays frames 0 to
            // 9 at 0 to 144 ms, and sleeping plays 9 to 0 at the same times.
            for (int frame = first; awake ? frame <= last : frame >= last; frame += awake ? 1 : -1)
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(logoFrames[frame], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(Math.Abs(frame - first) * 16))));
            target.BeginAnimation(Image.SourceProperty, animation);
        }
        Icon = end;
        Draw(TitleLogo);
        if (loginLogo != null) Draw(loginLogo);
    }
    public void EditProfile() => Guard(async () =>
    {
        var client = Api;
        // Api is captured before the await; if a different client, a closed window or missing data
        // is found afterwards, the loaded profile is dropped.
        var me = await client.Profile(client.Me);
        if (client != Api || closed || Data == null) return;
        var d = new Shell(Pref, "Profilul meu", 432, 686, 365, 430) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        TextBox first = ProfileTextBox("FirstName", me.FirstName), last = ProfileTextBox("LastName", me.LastName), alias = ProfileTextBox("Alias", me.Alias);
        TextBox about = new() { Name = "About", Text = me.About, MaxLength = 300, Height = 80, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var names = new UniformGrid { Columns = 2 };
        names.Children.Add(UI.Margin(UI.Stack(UI.T("Prenume", 13, true), UI.Margin(first, 0, 5, 0, 0)), 0, 0, 5, 0));
        names.Children.Add(UI.Margin(UI.Stack(UI.T("Nume", 13, true), UI.Margin(last, 0, 5, 0, 0)), 5, 0, 0, 0));
        var panel = UI.Stack();
        CheckBox Check(string name, string text, bool value)
        {
            CheckBox box = new() { Name = name, Content = text, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(box);
            return box;
        }
        Border header = UI.Card(UI.Margin(UI.Docked(UI.Margin(UI.Stack(UI.T(client.Me, 21, true, "#FFFFFF"), UI.T("ID Valraren! permanent", 12, false, "#F6EFFF")), 15, 9, 0, 0), (Dock.Left, UI.Avatar(client, client.Me, Data.Face, 62, UI.Dot(true, Data.Status)))), 16, 14, 16, 14), 16, null);
        UI.Style(header, Border.BackgroundProperty, "Band");
        panel.Children.Add(header);
        panel.Children.Add(UI.Margin(names, 0, 14, 0, 0));
        panel.Children.Add(UI.Margin(UI.T("Pseudonim", 13, true), 0, 11, 0, 4));
        panel.Children.Add(alias);
        TextBlock count = UI.T("", 12, false, "#706A80");
        // Counts characters and whitespace-separated words, so "Salut lume" gives 10 characters
        // and 2 words. Above 270 of the 300 allowed characters, the counter turns red.
        void Count()
        {
            int characters = about.Text.Length;
            count.Text = characters + "/300 caractere • " + about.Text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length + " cuvinte";
            count.Foreground = UI.Paint(characters > 270 ? "#8A4040" : "#706A80");
        }
        Count();
        about.TextChanged += delegate { Count(); };
        panel.Children.Add(UI.Margin(UI.Docked(UI.T("Despre mine", 13, true), (Dock.Right, count)), 0, 11, 0, 4));
        panel.Children.Add(about);
        panel.Children.Add(UI.Margin(UI.T("Ce pot vedea prietenii", 17, true), 0, 15, 0, 3));
        panel.Children.Add(UI.Margin(UI.T("Câmpurile nebifate rămân private.", 12, false, "#706A80"), 0, 0, 0, 5));
        CheckBox real = Check("ShareName", "Numele și prenumele", me.ShareName), nick = Check("ShareAlias", "Pseudonimul", me.ShareAlias), bio = Check("ShareAbout", "Descrierea", me.ShareAbout), photo = Check("SharePhoto", "Fotografia sau avatarul", me.SharePhoto);
        Button save = UI.Btn("Salvează profilul", delegate { }, true);
        d.SetPage(UI.Docked(UI.Scroll(UI.Margin(panel, 20, 15, 20, 6)), (Dock.Bottom, UI.Margin(save, 20, 8, 20, 16))));
        // The dialog closes only after both SaveProfile and Refresh complete without throwing.
        save.Click += delegate { Guard(async () => { await client.SaveProfile(new(first.Text.ActiveText(), last.Text.ActiveText(), alias.Text.ActiveText(), about.Text.ActiveText(), real.IsChecked == true, nick.IsChecked == true, bio.IsChecked == true, photo.IsChecked == true)); await Refresh(); d.Close(); }); };
        d.ShowDialog();
    });
    /// <summary>
    /// A blank profile field is shown as a dash.
    /// </summary>
    static string OrDash(string text) => string.IsNullOrWhiteSpace(text) ? "—" : text;
    public void ViewProfile(string id, Window parent) => Guard(async () =>
    {
        var client = Api;
        var info = await client.Profile(id);
        // The result is also dropped when the parent window was closed or is no longer active.
        if (client != Api || !parent.IsVisible || !parent.IsActive || closed) return;
        var d = new Shell(Pref, "Informații", 410, 600, 345, 410) { Owner = parent, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = UI.Stack();
        (string Label, string Text)[] items = [("Identificator", info.Me), ("Prenume", OrDash(info.FirstName)), ("Nume", OrDash(info.LastName)), ("Pseudonim", OrDash(info.Alias)), ("Despre", OrDash(info.About))];
        // The "Despre" value is drawn larger (20) than the other fields (15).
        foreach (var item in items) panel.Children.Add(UI.Margin(UI.Stack(UI.T(item.Label, 13, true), UI.T(item.Text, item.Label == "Despre" ? 20 : 15, false)), 0, 8, 0, 8));
        Border band = UI.Card(UI.Margin(UI.Docked(panel, (Dock.Left, UI.Avatar(client, info.Me, info.Photo, 92, UI.Dot(info.Online, info.Status)))), 20, 12, 16, 12), 20, null);
        UI.Style(band, Border.BackgroundProperty, "Band");
        d.SetPage(UI.Margin(UI.Docked(UI.Scroll(band), (Dock.Bottom, UI.Margin(UI.Btn("Închide", d.Close, true), 0, 10, 0, 0))), 20, 18, 20, 18));
        d.ShowDialog();
    });
    /// <summary>
    /// Downloads and verifies a newer release into a temp folder, then offers to install it and
    /// close this session. False means there is no newer release.
    /// </summary>
    async Task<bool> Update(bool automatic)
    {
        DirectoryInfo? temp = Directory.CreateTempSubdirectory("ValrarenUpdate-");
        try
        {
            var version = await Release.Download(Pref.Address, Version.Parse(Release.Current), temp.FullName);
            if (version == null) return false;
            if (closed || ActiveCall != null || MessageBox.Show(this, $"Versiunea {version} a fost descărcată și verificată.\nÎnchizi această sesiune și instalezi acum?", "Actualizare Valraren!", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes) return true;
            using (Process.Start(new ProcessStartInfo(Path.Combine(temp.FullName, "Valraren-Setup.exe")) { UseShellExecute = false, WorkingDirectory = temp.FullName })) { }
            // The installer runs from the temp folder, so it is not deleted.
            temp = null; Close();
            return true;
        }
        finally { try { temp?.Delete(true); } catch (IOException) { } }
    }
    /// <summary>
    /// Returns at once if another update check is running. A manual check always asks the server,
    /// an automatic one only when Pref.AutoUpdates is on; if Update returns true, no message is
    /// shown. Otherwise an automatic check reports the app is up to date, and a manual one reports
    /// the running version.
    /// </summary>
    async void CheckOnline(Window owner, bool automatic)
    {
        if (checkingUpdate) return;
        checkingUpdate = true;
        try
        {
            if ((!automatic || Pref.AutoUpdates) && await Update(automatic)) return;
            MessageBox.Show(owner, automatic ? "Valraren! este la zi." : "Valraren! rulează versiunea " + Release.Current + ".", "Actualizare Valraren!");
        }
        catch (Exception error)
        {
            // Failures are reported only for manual checks, and only while the owner window is
            // still visible.
            if (!automatic && owner.IsVisible) MessageBox.Show(owner, "Verificarea actualizării nu a reușit.\n" + error.Message, "Actualizare Valraren!");
        }
        finally { checkingUpdate = false; }
    }
    async void UpdateFromFile(Window owner)
    {
        // The flag is tested before the file picker but set only after a file is chosen.
        if (checkingUpdate) return;
        var picker = new OpenFileDialog { Title = "Alege instalatorul Valraren!", Filter = "Instalator Windows|*.exe" };
        if (picker.ShowDialog(owner) != true) return;
        checkingUpdate = true;
        try
        {
            // The installer stays open with read sharing from verification to launch, so other
            // processes cannot write to it in between.
            using var stream = File.Open(picker.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Verification runs on the thread pool; the owner is checked again afterwards because
            // it may have closed during the wait.
            var version = await Task.Run(() => Release.Verify(stream));
            if (!owner.IsVisible) return;
            if (version <= Version.Parse(Release.Current)) { MessageBox.Show(owner, $"Semnătură validă. Versiunea {version} nu este mai nouă decât {Release.Current}."); return; }
            if (ActiveCall != null) { MessageBox.Show(owner, "Încheie apelul înainte de actualizare."); return; }
            // No is the default answer, so pressing Enter cancels the update.
            if (MessageBox.Show(owner, $"Pachet verificat • {Release.Current} → {version}\n\nÎnchide celelalte ferestre Valraren! și salvează ciornele. Această sesiune se va închide. Continui?", "Actualizare Valraren!", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The installer is started from its own folder, then the dialog and the main window
            // are closed. The using statement releases only the Process handle, not the installer.
            using (Process.Start(new ProcessStartInfo(stream.Name) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(stream.Name) }))
            {
                owner.Close(); Close();
            }
        }
        catch (Exception error)
        {
            if (owner.IsVisible) MessageBox.Show(owner, error.Message, "Actualizare Valraren!");
        }
        finally { checkingUpdate = false; }
    }
    /// <summary>
    /// Null when no session data is loaded or no room has that id; ChatName then falls back to the
    /// raw id.
    /// </summary>
    public Room? Conference(string id) => Data?.Rooms.FirstOrDefault(r => r.Id == id);
    public string ChatName(string id) => Conference(id)?.Title ?? id;
    /// <summary>
    /// Counts messages from others with Id above the room's Seen mark. With Seen = 40, others'
    /// messages 39, 41 and 42 and my 43, the count is 2.
    /// </summary>
    int RoomUnread(Room r) => Thread(r.Id).Count(m => m.From != Api.Me && m.Id > r.Seen);
    /// <summary>
    /// Hides the social panel, shows the list page, and resets mode and search so the new list
    /// starts unfiltered and at the top.
    /// </summary>
    void SwitchList(bool rooms, bool recentFirst)
    {
        socialPanel?.Hide();
        if (listPage != null) listPage.Visibility = Visibility.Visible;
        showingRooms = rooms;
        byTime = recentFirst;
        mode = 0; search.Clear(); ListContacts(); host.ScrollToTop();
    }

    /// <summary>
    /// Returns a new 43×43 accent card each time, with a white glyph drawn in the Segoe MDL2 Assets
    /// font.
    /// </summary>
    public static Border RoomIcon()
    {
        var icon = UI.T("\uE716", 22, false, "#FFFFFF");
        icon.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var border = UI.Card(icon, 15, UI.Accent);
        border.Width = border.Height = 43;
        return border;
    }
}
