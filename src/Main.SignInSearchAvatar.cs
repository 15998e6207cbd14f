/*
 * Builds three screens on the main shell: the sign-in page, a message search dialog and an avatar
 * editor dialog. Sign-in gathers the ID, password, starting presence and keep-signed-in choice,
 * replaces the shared Api client, and awaits its Login before moving on to Home. A stored ticket
 * in Pref starts a resume as soon as the page loads. Search filters the in-memory History and
 * rebuilds its result cards on every change. The avatar editor keeps three indices, redraws a
 * preview from them and uploads the drawn bytes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LorviVex; //Main.SignInSearchAvatar.cs contains the login screen, the message search and the avatar editor.

public partial class Main : Shell
{
  /// <summary>Shown while a page loads; the sign-in page hides it.</summary>
  readonly TextBlock loading = UI.T("Se încarcă…", 12, false, "#706A80");
  /// <summary>A bare control of type T holding content, with small padding.</summary>
  static T Compact<T>(object content) where T : ContentControl, new() => new() { Content = content, Padding = new Thickness(8, 4, 8, 4) };
  /// <summary>A text box of the given width with hint as its placeholder.</summary>
  static TextBox Field(string hint, double width) { var box = UI.Input(hint, 40); box.Width = width; return box; }
  /// <summary>A password box of the given width; hint is its tooltip.</summary>
  static PasswordBox Secret(string hint, double width) => new() { Width = width, Height = 40, MaxLength = 128, ToolTip = hint };
  static T Center<T>(T element) where T : FrameworkElement { element.HorizontalAlignment = HorizontalAlignment.Center; return element; }
  /// <summary>
  /// Sets the password typed in pass as the new one for the ID in id, confirmed by a code sent by
  /// e-mail on request or by a recovery code.
  /// </summary>
  void ResetPassword(TextBox id, PasswordBox pass) => Guard(async () =>
  {
    string user = id.Text.Trim();
    if(user.Length < 3 || pass.Password.Length < 8) { MessageBox.Show(this, "Completează ID-ul și noua parolă de minimum 8 caractere, apoi apasă din nou.", "Parolă uitată"); return; }
    if(MessageBox.Show(this, "Trimitem un cod pe adresa de e-mail confirmată? Alege Nu dacă ai un cod de recuperare.", "Parolă uitată", MessageBoxButton.YesNo) == MessageBoxResult.Yes) await Api.RequestEmail(Pref, user);
    string? code = Ask("Parolă uitată", "Codul primit pe e-mail sau codul de recuperare", "", 64);
    if(string.IsNullOrWhiteSpace(code)) return;
    await Api.Recover(Pref, user, code, pass.Password);
    MessageBox.Show(this, "Parola a fost schimbată. Te poți conecta.", "Parolă uitată");
  });
  //Login screen: a server choice, ID, password and a Connect button; a toggle switches between signing in and creating an account.
  void Login()
  {
    more.Visibility = Visibility.Collapsed;
    loading.Visibility = Visibility.Collapsed;
    // Holds the chosen starting presence and is passed to Login; an empty value means keep the
    // last status.
    string initial = "";
    var presence = Compact<Button>("Păstrează ultimul status  ▾");
    presence.Click += (s, e) =>
    {
      PresenceMenu(presence, initial, value =>
      {
        // The menu callback stores the choice; an empty value shows the keep-last-status label
        // instead of a blank.
        initial = value;
        presence.Content = (value == "" ? "Păstrează ultimul status" : value) + "  ▾";
      }, true);
    };
    var title = UI.T("Bine ai revenit", 24, true);
    var help = UI.T("Parolă", 12);
    var error = UI.T("", 13);
    error.TextWrapping = TextWrapping.Wrap;
    var toggle = Compact<Button>("Creează un cont");
    var submit = Compact<Button>(Options.Alpha ? "Intră" : "Conectare");
    submit.FontSize = 15;
    submit.Padding = new Thickness(20, 10, 20, 10);
    var id = Field("ID", 270);
    var pass = Secret("Parolă", 270);
    // Read by Connect and by the retry check, and flipped only outside Alpha mode.
    bool register = false;
    toggle.Click += (s, e) =>
    {
      // In Alpha mode accounts are not created in the app: the sign-up page opens in the shell,
      // and if launching fails its address is shown in the error text.
      if(Options.Alpha)
      {
        try { Process.Start(new ProcessStartInfo("https://signup.example/") { UseShellExecute = true })?.Dispose(); }
        catch { error.Text = "Creează contul pe https://signup.example/"; }
        return;
      }
      register = !register;
      // Clears any message from the previous mode before all labels switch together.
      error.Text = "";
      toggle.Content = register ? "Am deja un cont" : "Creează un cont";
      submit.Content = register ? "Creează contul" : "Conectare";
      title.Text = register ? "Cont nou" : "Bine ai revenit";
      help.Text = register ? "Parolă • minimum 8 caractere" : "Parolă";
      id.Focus();
    };
    var forgot = UI.Btn("Parolă uitată?", () => ResetPassword(id, pass));
    var serverChoice = Compact<Button>("");
    void ShowServer()
    {
      string serverName = Uri.TryCreate(Pref.Address, UriKind.Absolute, out Uri? serverAddress) ? serverAddress.Authority : "Verifică adresa";
      //The personal server is the ordinary local address; a third-party one is named.
      string serverText = Pref.Address == Options.Local ? "Server local • " + serverName : "Server • " + serverName;
      serverChoice.Content = new TextBlock { Text = serverText, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 268 };
      if(Options.Alpha)
      {
        // In Alpha mode the server line is display only, and returning here also skips the
        // tooltip.
        serverChoice.IsHitTestVisible = false;
        serverChoice.Focusable = false;
        return;
      }
      serverChoice.ToolTip = Pref.Address + "  •  Schimbă serverul";
    }
    ShowServer();
    serverChoice.Click += (s, e) =>
    {
      if(Options.Alpha) return;
      var input = new TextBox { Text = Pref.Address, Height = 40, MaxLength = 512 };
      var dialog = new Shell(Pref, "Server de conectare", 440, 280, 340, 245) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
      var save = UI.Btn("Salvează", () =>
      {
        try
        {
          // Client.Address normalises the input or throws, and the exception message is shown
          // while the dialog stays open.
          string address = Client.Address(input.Text);
          // Only a changed address clears the ticket and the password, so Loaded will not resume a
          // ticket against the new server; an unchanged one just closes the dialog.
          if(address != Pref.Address)
          {
            Pref.Address = address;
            Pref.Ticket = "";
            pass.Clear();
            error.Text = "";
            Save();
            ShowServer();
          }
          // Setting DialogResult closes the modal dialog.
          dialog.DialogResult = true;
        }
        catch(Exception exception) { MessageBox.Show(dialog, exception.Message); }
      }, true);
      dialog.SetPage(UI.Margin(UI.Stack(UI.T("Adresă HTTPS sau server local", 14, true), UI.Margin(input, 0, 10, 0, 10), UI.Btn("Folosește serverul personal", () => input.Text = Options.Local), UI.Margin(save, 0, 8, 0, 0)), 18, 16, 18, 8));
      dialog.ShowDialog();
    };
    //The server line follows address changes made from the settings.
    void ShowServerOnSettings(object sender, RoutedEventArgs args) => ShowServer();
    settings.Click += ShowServerOnSettings;
    // Detaching on Unloaded stops the shared settings button from calling into a page that is no
    // longer shown.
    Unloaded += (s, e) => settings.Click -= ShowServerOnSettings;
    var logo = new Image { Source = UI.Mark(), Width = 72, Height = 72 };
    var panel = new StackPanel { Width = 300, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    // Checked by default; in Alpha mode it is hidden, but its checked value still reaches Login as
    // true.
    var auto = new CheckBox { Content = "Păstrează-mă conectat", Foreground = UI.Text, FontSize = 13, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, IsChecked = true, Visibility = Options.Alpha ? Visibility.Collapsed : Visibility.Visible };
    panel.Children.Add(Center(logo));
    panel.Children.Add(Center(title));
    panel.Children.Add(Center(presence));
    panel.Children.Add(UI.Margin(id, 0, 18, 0, 0));
    panel.Children.Add(UI.Margin(help, 0, 16, 0, 4));
    panel.Children.Add(pass);
    panel.Children.Add(UI.Margin(error, 0, 8, 0, 0));
    panel.Children.Add(UI.Margin(submit, 0, 20, 0, 0));
    panel.Children.Add(UI.Margin(toggle, 0, 12, 0, 0));
    panel.Children.Add(UI.Margin(forgot, 0, 6, 0, 0));
    panel.Children.Add(UI.Margin(auto, 0, 28, 0, 0));
    panel.Children.Add(UI.Margin(serverChoice, 0, 14, 0, 0));
    var page = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel, Focusable = true };
    submit.Click += (s, e) => Connect(false);
    SetPage(page);
    // Focus goes to the password when the ID box already has text, and a stored ticket triggers an
    // automatic resume.
    Loaded += (s, e) =>
    {
      if(Pref.Motion)
      {
        var fade = new System.Windows.Media.Animation.DoubleAnimation(.25, 1, System.TimeSpan.FromSeconds(.42));
        logo.BeginAnimation(OpacityProperty, fade);
      }
      if(id.Text == "") id.Focus();
      else pass.Focus();
      if(Pref.Ticket != "") Connect(true);
    };

    //Resume signs in with the stored ticket; otherwise the entered password is used.
    async void Connect(bool resume)
    {
      // Re-entry guard: the panel stays disabled while a call runs, so a second click or a late
      // retry returns here.
      if(!panel.IsEnabled || !page.IsEnabled) return;
      // Resume skips the password rule, but the trimmed ID still needs three characters; "ab "
      // trims to 2 and is rejected.
      if(id.Text.Trim().Length < 3 || !resume && pass.Password.Length < 8)
      {
        error.Text = "Completează ID-ul și o parolă de minimum 8 caractere.";
        return;
      }
      // Settings are disabled too, so the server cannot change mid sign-in; finally re-enables
      // both on every exit, including the early return for a closed window.
      panel.IsEnabled = settings.IsEnabled = false;
      error.Text = "Se conectează…";
      try
      {
        Pref.Id = id.Text.Trim();
        // Each attempt disposes the old client and builds a new one, which lets Retry tell whether
        // a newer attempt has started.
        Api.Dispose();
        Api = new Client();
        await Api.Login(Pref, pass.Password, register, auto.IsChecked == true, resume, initial, null, AskOtp);
        // The window closed during the await, so nothing is saved and no page is opened.
        if(closed) return;
        pass.Clear();
        Save();
        await Home();
      }
      catch(Exception exception)
      {
        // Only in Alpha mode are network errors and timeouts treated as temporary: the ticket is
        // kept. Elsewhere they fall through and a resume drops the ticket.
        if(Options.Alpha && exception is HttpRequestException or TaskCanceledException)
        {
          error.Text = "Serverul nu răspunde. Verifică internetul și reîncearcă.";
          //A resumed session that failed on the network is tried again after ten seconds while the form is untouched.
          if(resume)
          {
            var pending = Api;
            Retry();
            async void Retry()
            {
              await Task.Delay(10000);
              // Retries only if no other attempt replaced Api, the page is still loaded, the
              // ticket remains, and the user has typed no password, changed no ID and not switched
              // to account creation.
              if(!closed && pending == Api && panel.IsLoaded &&
                Pref.Ticket != "" && pass.Password == "" && id.Text.Trim() == Pref.Id && !register)
                Connect(true);
            }
          }
          return;
        }
        if(resume)
        {
          // Any other resume failure drops the ticket, so the next load does not try it again.
          Pref.Ticket = "";
          Save();
        }
        error.Text = resume ? "Sesiunea nu mai este disponibilă. Introdu parola." :
          exception is HttpRequestException ? "Nu pot contacta serverul. Verifică Preferințe." : exception.Message;
      }
      finally { panel.IsEnabled = settings.IsEnabled = true; }
    }
  }

  //Searches the loaded history, optionally within one conversation: all messages, pinned ones or starred ones, sixty results at a time.
  void SearchConversations(string? peer = null)
  {
    // limit is how many matches are drawn; mode is the tab index: 0 all, 1 pinned, 2 starred.
    int limit = 60, mode = 0;
    var term = new TextBox { Height = 40 };
    var tabs = new UniformGrid { Rows = 1, Margin = new Thickness(0, 10, 0, 0) };
    var countLabel = UI.T("", 12);
    var results = new StackPanel();
    var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = results };
    var dialog = new Shell(Pref, "Caută în mesaje", 560, 640, 400, 420) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    //A group message belongs to its group; a direct one to the other person.
    string Peer(Message m)
    {
      // A recipient starting with '@' is a group, and every message in it maps to that group.
      if(m.To.StartsWith('@')) return m.To;
      return m.From == Api.Me ? m.To : m.From;
    }
    void Render(bool more = false)
    {
      if(!more)
      {
        // A new term or tab resets to sixty results and scrolls to the top; "more" keeps the
        // position and the larger limit.
        limit = 60;
        scroll.ScrollToTop();
      }
      results.Children.Clear();
      for(int i = 0; i < tabs.Children.Count; i++)
        ((Button)tabs.Children[i]).Background = mode == i ? UI.Tint : Brushes.Transparent;
      string text = term.Text.Trim();
      // History is walked from its end. An empty term matches everything, because Contains("") is
      // true.
      var found = History.AsEnumerable().Reverse().Where(m =>
        !m.Deleted &&
        (peer == null || Peer(m) == peer) &&
        (mode == 0 || mode == 1 && m.Pinned || mode == 2 && m.Star) &&
        (m.Body.Contains(text, StringComparison.OrdinalIgnoreCase) ||
         m.From.Contains(text, StringComparison.OrdinalIgnoreCase) ||
         ChatName(Peer(m)).Contains(text, StringComparison.OrdinalIgnoreCase))).ToList();
      // The count is every match, not just the ones drawn.
      countLabel.Text = found.Count + " rezultate   ·   " + (peer == null ? "Toate conversațiile" : ChatName(peer));
      foreach(var m in found.Take(limit))
      {
        string id = Peer(m);
        var heading = UI.T(ChatName(id) + "    ·    " + DateTimeOffset.FromUnixTimeMilliseconds(m.Time).LocalDateTime.ToString("dd.MM.yyyy HH:mm"), 12, true);
        heading.Foreground = UI.Link;
        var open = UI.Btn(UI.Stack(heading, UI.Margin(UI.T(m.From + "   " + m.DisplayText.ReplaceLineEndings(" "), 14), 0, 4, 0, 0)), () =>
        {
          // A conversation that is missing or not in state "ok" is not opened, and the dialog
          // stays up.
          if(Find(id)?.State != "ok")
          {
            MessageBox.Show(dialog, "Conversația nu mai este activă.");
            return;
          }
          dialog.Close();
          Open(id);
          ChatWindow?.Jump(m.Id);
        });
        open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        results.Children.Add(UI.Margin(UI.Card(open, 12), 0, 0, 0, 6));
      }
      // With 150 matches, 60 are drawn, then 120, then all 150, and the button disappears.
      if(found.Count > limit)
        results.Children.Add(UI.Btn("Mai multe rezultate", () =>
        {
          limit += 60;
          Render(true);
        }));
    }
    string[] names = ["Toate", "Fixate", "Cu stea"];
    for(int i = 0; i < names.Length; i++)
    {
      // Copying the index gives each handler its own value; capturing i would leave every tab at
      // 3.
      int index = i;
      tabs.Children.Add(UI.Btn(names[i], () =>
      {
        mode = index;
        Render();
      }));
    }
    // Each keystroke rebuilds the list from scratch and resets the limit.
    term.TextChanged += (s, e) => Render();
    dialog.Loaded += (s, e) => term.Focus();
    dialog.SetPage(UI.Docked(scroll, (Dock.Top, UI.Margin(UI.Stack(term, tabs, UI.Margin(countLabel, 0, 8, 0, 8)), 18, 16, 18, 0))));
    Render();
    dialog.ShowDialog();
  }

  /// <summary>
  /// The composed avatar: the character face for animal and mood (Expression index 48 + animal*12 +
  /// mood) on a round backdrop in accent colour number tone.
  /// </summary>
  public static FrameworkElement AvatarArt(int animal, int mood, int tone)
  {
    var card = UI.Card(UI.Margin(new Expression(48 + animal * 12 + mood, 120, false), 20), 80, UI.Paint(ColorsList[tone]));
    card.Width = card.Height = 160;
    return card;
  }

  //The avatar is drawn from an animal, a mood and a tone and is uploaded as the profile photo.
  void EditAvatar()
  {
    // animal and mood index Expression.Cast and Expression.Moods; tone runs 0 to 4 from the
    // buttons.
    int animal = 0, mood = 0, tone = 0;
    var animalLabel = UI.T("", 14, true);
    var moodLabel = UI.T("", 14, true);
    var art = new Grid { Height = 160, HorizontalAlignment = HorizontalAlignment.Center };
    var d = new Shell(Pref, "Avatar", 360, 520, 320, 460) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    void Redraw()
    {
      // Labels and preview are recomputed from the three indices, so every change must end in
      // Redraw.
      animalLabel.Text = Expression.Cast[animal];
      moodLabel.Text = Expression.Moods[mood];
      art.Children.Clear();
      art.Children.Add(AvatarArt(animal, mood, tone));
    }
    UIElement Picker(TextBlock label, Action<int> change)
    {
      label.TextAlignment = TextAlignment.Center;
      return UI.Docked(label,
        (Dock.Left, UI.Btn("◀", () => { change(-1); Redraw(); })),
        (Dock.Right, UI.Btn("▶", () => { change(1); Redraw(); })));
    }
    var tones = new UniformGrid { Rows = 1, Margin = new Thickness(0, 8, 0, 0) };
    for(int i = 0; i < 5; i++)
    {
      int index = i;
      tones.Children.Add(UI.Btn((i + 1).ToString(), () =>
      {
        tone = index;
        Redraw();
      }));
    }
    var save = UI.Btn("Salvează", () => Guard(async () =>
    {
      // The drawn bytes go up base64-encoded as the photo. The dialog closes only if still
      // visible, and then the main view refreshes.
      await Api.Call("photo", "", Convert.ToBase64String(AvatarBytes(animal, mood, tone)));
      if(d.IsVisible) d.Close();
      await Refresh();
    }), true);
    d.SetPage(UI.Margin(UI.Stack(
      art,
      Picker(animalLabel, x => animal = (animal + x + Expression.Cast.Length) % Expression.Cast.Length),
      Picker(moodLabel, x => mood = (mood + x + Expression.Moods.Length) % Expression.Moods.Length),
      tones,
      UI.Margin(save, 0, 16, 0, 0)), 18, 16, 18, 8));
    Redraw();
    d.ShowDialog();
  }
}
