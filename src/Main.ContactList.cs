/*
 * Builds the main window's contact list and the actions launched from it: opening chats, searching
 * history, game and drawing sessions, the account menu, logout, status and avatar changes. Data,
 * History, Api and the lazily created ChatWindow are shared by all of them. Conferences, whose ids
 * start with '@', get a synthesized Contact from Find, so Open and search handle them like private
 * contacts. Most server actions go through Guard with an Api.Call followed by Refresh, so the list
 * is rebuilt from fresh data afterwards. The drawing and game dialog polls the peer's thread on a
 * DispatcherTimer that runs only while the dialog is open.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace LorviVex;

public partial class Main : Shell
{
  /// <summary>
  /// Checks conferences first and turns a room into a Contact: state "invite" while room.Since is
  /// negative, otherwise "ok", with the room title as display name. Otherwise it searches
  /// Data.Contacts and returns null when Data is null or the id is unknown.
  /// </summary>
  public Contact? Find(string id)
  {
    if (Conference(id) is { } room)
      return new(id, room.Since < 0 ? "invite" : "ok", "", false, 0,
        room.Seen, 0, false, null, room.Scene, false, 0, room.Title, false, "");
    return Data?.Contacts.FirstOrDefault(c => c.Id == id);
  }

  public bool Belongs(Message m, string id) => m.To.StartsWith('@')
    ? m.To == id : m.From == id || m.To == id;

  /// <summary>
  /// Filtered lazily and in History's order, so the result reflects History as it is when
  /// enumerated.
  /// </summary>
  public IEnumerable<Message> Thread(string id) => History.Where(m => Belongs(m, id));

  /// <summary>
  /// Rebuilds the rows panel from scratch each call, so every row, badge and context menu reflects
  /// the current Data and History.
  /// </summary>
  void ListContacts()
  {
    if (Data == null) return;
    // The tab is highlighted only while the social panel is not showing.
    if (socialPanel?.Visible != true)
      HighlightTab(showingRooms ? conferences : byTime ? recent : contacts);
    rows.Children.Clear();
    // The Conferences tab gets a bullet when the user has joined at least one room.
    int joined = Data.Rooms.Count(r => r.Joined);
    conferences.Content = joined > 0 ? "Conferințe •" : "Conferințe";
    filter.Visibility = showingRooms ? Visibility.Collapsed : Visibility.Visible;
    create.Content = showingRooms ? "+ Conferință" : "+ Grup";
    add.ToolTip = showingRooms ? "Creează conferință" : "Adaugă prieten";
    // The conference view is drawn by ListRooms, so nothing below applies to it.
    if (showingRooms) { ListRooms(); return; }
    // Each private contact's newest message, newest contact first
    var last = History.Where(m => !m.To.StartsWith('@')).GroupBy(
      m => m.From == Id ? m.To : m.From).ToDictionary(g => g.Key, g => g.Last());
    // The key is the other party: for a message from Id to "bob" the key is "bob". g.Last() keeps
    // whichever message of the group comes last in History.
    filter.Content = filters[mode] + " ▾";
    // Lookup by sender; a contact with no unread messages gets an empty group, so unreadCount returns 0
    // rather than throwing.
    var unreadById = History.Where(Unread).ToLookup(m => m.From);
    int unreadCount(Contact c) => unreadById[c.Id].Count();
    // Contacts with no private message sort as time 0, after all who have one. Ties put online
    // contacts first, then sort by display name ignoring case in the current culture.
    var shown = Data.Contacts.Where(Keep).OrderByDescending(
      c => last.GetValueOrDefault(c.Id)?.Time ?? 0).ThenByDescending(c => c.Online)
      .ThenBy(c => c.Display, StringComparer.CurrentCultureIgnoreCase).ToList();
    count.Text = (byTime ? "RECENTE" : "CONTACTE") + "   " + shown.Count;
    // The empty-state card is shown only when no contact passed and either a filter is active or
    // there are no groups to list instead.
    if (shown.Count == 0 && (Filtered || Data.Groups.Length == 0))
    {
      var empty = UI.Stack(UI.Pic("e2", 57),
        UI.Margin(UI.T(Data.Contacts.Length == 0 ? "Adaugă primul prieten" : "Niciun rezultat",
          16, true), 0, 12, 0, 4));
      empty.HorizontalAlignment = HorizontalAlignment.Center;
      rows.Children.Add(UI.Margin(empty, 0, 35, 0, 0));
      var action = UI.Btn(Data.Contacts.Length == 0 ? "Adaugă după ID" : "Arată toate contactele", Data.Contacts.Length == 0 ? Add : () => SwitchList(false, byTime), true);
      action.HorizontalAlignment = HorizontalAlignment.Center;
      rows.Children.Add(UI.Margin(action, 0, 10, 0, 20));
      return;
    }
    // GroupRows receives the sorted list and the unreadCount function and decides which contacts are
    // emitted as rows.
    foreach (var c in GroupRows(shown, unreadCount))
    {
      int unread = unreadCount(c);
      // Precedence: incoming invite, outgoing invite, typing, then status (or "Offline") in
      // contacts mode, or the last message text in recent mode.
      string Subtitle() => c.State switch
      {
        "in" => "Te invită în lista de prieteni", "out" => "Invitație trimisă",
        _ when c.Writing => "scrie…",
        _ when !byTime => c.Online ? c.Status : "Offline",
        _ => last.GetValueOrDefault(c.Id)?.DisplayText ?? ""
      };
      // Multi-line messages are flattened so the subtitle stays on one line.
      var sub = UI.T(Subtitle().ReplaceLineEndings(" "), 13, color: "#746F83");
      var avatar = UI.Avatar(Api, c.Id, c.Face, 43, UI.Dot(c.Online, c.Status));
      var name = UI.T(c.Display, 15, true);
      // The star is a separate Run, so only it gets the amber colour and the name keeps its own.
      if (c.Favorite) name.Inlines.InsertBefore(name.Inlines.FirstInline,
        new Run("★ ") { Foreground = UI.Paint("#C68209") });
      var row = UI.Btn(UI.Docked(UI.Margin(UI.Stack(name, sub), 12, 0, 0, 0), (Dock.Left, avatar)), () => Open(c.Id));
      row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
      row.ToolTip = c.Id;
      row.ContextMenu = ContactMenu(c);
      // Shown only while the user's own status is invisible and this contact is still allowed to
      // see them online.
      if (Data.Status == "Invizibil" && c.CanSeeMe) sub.Text = "Te vede online  •  " + sub.Text;
      var rightStack = UI.Row();
      rightStack.VerticalAlignment = VerticalAlignment.Center;
      // The badge reads "Acceptă" for an incoming invite. Otherwise it shows the unread count
      // capped at "99+", so 150 unread shows "99+". Clicking it goes through Open, which accepts
      // the invite.
      if (c.State == "in" || unread > 0)
      {
        var badge = UI.Btn(c.State == "in" ? "Acceptă"
          : unread > 99 ? "99+" : unread.ToString(),
          () => Open(c.Id), true);
        badge.FontSize = 12;
        badge.Padding = new(8, 4, 8, 4);
        rightStack.Children.Add(badge);
      }
      // The button's own action does nothing. The Click handler below reuses the row's context
      // menu and opens it just under this button.
      var options = UI.Btn("•••", () => { }, false);
      options.ToolTip = "Opțiuni pentru " + c.Id;
      options.Click += (_, _) =>
      {
        row.ContextMenu.PlacementTarget = options;
        row.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        row.ContextMenu.IsOpen = true;
      };
      options.Padding = new(8, 5, 8, 5);
      rightStack.Children.Add(options);
      // Rows with unread messages get the tint background; all others are transparent.
      rows.Children.Add(UI.Margin(UI.Card(UI.Docked(row,
        (Dock.Right, rightStack)), 13, unread > 0 ? UI.Tint : Brushes.Transparent), 7, 3, 7, 3));
    }
  }
  /// <summary>
  /// Nothing is sent unless the user confirms with Yes.
  /// </summary>
  void Remove(string id)
  {
    if (MessageBox.Show(this, $"Elimini contactul {id}?", "Contacte", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
      return;
    Guard(async () => { await Api.Call("remove", id); await Refresh(); });
  }

  /// <summary>
  /// Blank or whitespace input is ignored. After a successful add, ResetList runs before Refresh so
  /// the new contact appears in the rebuilt list.
  /// </summary>
  void Add()
  {
    string id = Ask("Adaugă prieten", "ID-ul prietenului");
    if (string.IsNullOrWhiteSpace(id)) return;
    Guard(async () =>
    {
      await Api.Call("add", id);
      ResetList();
      await Refresh();
    });
  }

  /// <summary>
  /// Unknown ids do nothing. An incoming invite is accepted by sending "add", not by opening a
  /// chat. Any other state but "ok", including a conference still at "invite", only shows the
  /// pending message.
  /// </summary>
  public void Open(string id)
  {
    var c = Find(id);
    if (c == null) return;
    if (c.State == "in") { Guard(async () => { await Api.Call("add", id); await Refresh(); }); return; }
    if (c.State != "ok") { MessageBox.Show(this, "Invitația este în așteptare."); return; }
    // The chat window is created once and reused. Clearing the field on Closed makes the next Open
    // create a new one.
    if (ChatWindow == null)
    {
      ChatWindow = new(this, Pref);
      ChatWindow.Closed += (_, _) => ChatWindow = null;
      ChatWindow.Show();
      // Centering happens only without a saved chat position. Example: work area width 1920, Width
      // 400 and chat width 800 give 1222 < 1920, so Left = 354 and the chat window sits at 766.
      var space = SystemParameters.WorkArea;
      if (Pref.ChatPosition == null && Width + ChatWindow.Width + 22 < space.Width)
      { // center the pair when both windows fit
        Left = space.Left + (space.Width - Width - ChatWindow.Width - 12) / 2;
        ChatWindow.Left = Left + Width + 12;
      }
    }
    // A minimized chat window is restored before being activated, so the selected peer is visible.
    ChatWindow.SelectPeer(id);
    if (ChatWindow.WindowState == WindowState.Minimized) ChatWindow.WindowState = WindowState.Normal;
    ChatWindow.Activate();
  }
  /// <summary>
  /// A modal search over History: for one peer's thread when peer is given, otherwise over private
  /// messages only. Results are paged 60 at a time.
  /// </summary>
  public void SearchMessages(string? peer = null)
  {
    var dialog = Dialog("Caută în mesaje", 565, 612);
    var term = new TextBox { MaxLength = 150 };
    term.ToolTip = "Caută după text, autor sau fișier";
    var results = UI.Stack();
    var scroll = UI.Scroll(results);
    var tabs = new UniformGrid { Columns = 3 };
    int mode = 0, limit = 60;
    var countLabel = Note("");
    foreach (string name in new[] { "Toate", "Fixate", "Favorite" })
    {
      // The index is taken before the tab is added, so the tabs map to modes 0, 1 and 2. Clicking
      // one resets the page limit to 60.
      int index = tabs.Children.Count;
      var tab = UI.Btn(name, () =>
      {
        mode = index; limit = 60;
        Show(false);
      });
      tab.Padding = new(4, 8, 4, 8);
      tabs.Children.Add(tab);
    }

    // Show(false) clears the results before rendering; the load-more button removes itself and
    // calls it with true, which keeps existing rows and adds the next 60.
    void Show(bool more)
    {
      if (Data == null) return;
      if (!more) results.Children.Clear();
      var wanted = term.Text.Trim();
      // In the All tab an empty term lists nothing. The pinned and favourite tabs list their
      // messages even without a term.
      IEnumerable<Message> source = wanted.Length == 0 && mode == 0 ? Array.Empty<Message>() :
        peer == null ? History.Where(x => !x.To.StartsWith('@'))
        : History.Where(x => Belongs(x, peer));
      // Modes 1 and 2 ignore the term and test only the message id. Any other mode matches the
      // term against text, sender id and display name, reply and edit text, file name, file type
      // and time text. The result is reversed, so later History entries come first.
      var found = source.Where(x => mode switch
      {
        1 => Data.Pinned.Contains(x.Id),
        2 => Data.Favorites.Contains(x.Id),
        _ => string.IsNullOrEmpty(wanted)
             || x.DisplayText.Contains(wanted, StringComparison.CurrentCultureIgnoreCase)
             || x.From.Contains(wanted, StringComparison.CurrentCultureIgnoreCase)
             || (Find(x.From)?.Display.Contains(wanted, StringComparison.CurrentCultureIgnoreCase) ?? false)
             || (Id == x.From && Data.Display.Contains(wanted, StringComparison.CurrentCultureIgnoreCase))
             || (x.ReplyText?.Contains(wanted, StringComparison.CurrentCultureIgnoreCase) ?? false)
             || (x.EditText?.Contains(wanted, StringComparison.CurrentCultureIgnoreCase) ?? false)
             || (x.FileName?.Contains(wanted, StringComparison.CurrentCultureIgnoreCase) ?? false)
             || (mode == 0 && (x.FileType?.Contains(wanted, StringComparison.CurrentCultureIgnoreCase) ?? false)
             || x.TimeText.Contains(wanted, StringComparison.CurrentCultureIgnoreCase))
      }).Reverse().ToArray();
      // Example: 150 matches with limit 60 gives "Se arată 60 din 150."
      countLabel.Text = found.Length == 0 ? "Nu există rezultate."
        : $"Se arată {Math.Min(found.Length, limit)} din {found.Length}.";
      // Cancelled invitations are dropped after the Take, so they are never rendered.
      foreach (var x in found.Take(limit).Skip(more ? limit - 60 : 0).Where(m => m.Invite is not InviteState.Cancelled))
      {
        // The author label is "Tu" for own messages and "#" plus the title for conference
        // messages; otherwise it falls back from display name to raw id.
        string who = x.From == Id ? "Tu"
          : x.To.StartsWith('@') ? "#" + (Conference(x.To)?.Title ?? "")
          : (Find(x.From)?.Display ?? x.From);
        // The dialog closes first, then the conversation opens: the conference for conference
        // messages, otherwise the party that is not Id.
        var open = UI.Btn(UI.Stack(UI.T(who + (x.To.StartsWith('@') ? "  →  " + x.From : ""), 14, true),
          UI.T(x.DisplayText, color: "#555168"), UI.T(x.TimeText, 12, color: "#756F88")),
          () => { dialog.Close(); Open(x.To.StartsWith('@') ? x.To : (x.From == Id ? x.To : x.From)); });
        open.HorizontalContentAlignment = HorizontalAlignment.Left;
        open.ToolTip = who + ": " + x.DisplayText;
        results.Children.Add(UI.Margin(UI.Card(open, 13), 0, 4, 0, 4));
      }
      // The label shows how many will be added. With 150 found and limit 60 it reads 60; after one
      // load (limit 120) it reads 30.
      if (found.Length > limit)
      {
        var loadMore = UI.Btn($"Încarcă și următoarele {Math.Min(60, found.Length - limit)}", () => { results.Children.RemoveAt(results.Children.Count - 1); limit += 60; Show(true); });
        results.Children.Add(UI.Margin(loadMore, 0, 8, 0, 0));
      }
    }
    // Each edit goes back to the first page of results.
    term.TextChanged += (_, _) => { limit = 60; Show(false); };
    var layout = UI.Stack(UI.T("Caută în mesaje", 20, true), UI.Margin(term, 0, 12, 0, 9),
      tabs, UI.Margin(countLabel, 0, 12, 0, 12));
    dialog.SetPage(UI.Margin(UI.Docked(scroll, (Dock.Top, layout)), 17, 17, 17, 17));
    Show(false);
    dialog.Loaded += (_, _) => term.Focus();
    dialog.ShowDialog();
  }

  /// <summary>Description of an invitation to play.</summary>
  public static string InviteText(string kind)
    => "🎲 Hai să jucăm • " + Activities[kind];

  /// <summary>
  /// Only accepted private contacts can be invited; '@' ids and unknown ids return at once. Sudoku
  /// goes to its own window. Every other kind uses a single modal dialog that shows either a
  /// drawing canvas ("draw") or a game board.
  /// </summary>
  public void PlayWith(string peer, string kind)
  {
    if (Find(peer)?.State != "ok" || peer.StartsWith('@')) return;
    if (kind == "sudoku") { OpenSudoku(peer); return; }
    var dialog = new Shell(Pref, $"{Activities[kind]} • {peer}", 620, 600, 430, 440)
    { Owner = ChatWindow ?? (Window)this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    // Drawing polls every 550 ms, games every 850 ms. The board is 3 columns for "xo" and 7 for
    // other games.
    bool draw = kind == "draw";
    bool running = false, closedTable = false;
    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(draw ? 550 : 850) };
    var note = UI.T("Conectare…", 15, true);
    var board = new UniformGrid { Columns = kind == "xo" ? 3 : 7 };
    var paper = new Canvas { Width = 800, Height = 560, Background = Brushes.White,
      ClipToBounds = true };
    var ink = UI.Row();
    ink.HorizontalAlignment = HorizontalAlignment.Center;
    // Index 7, white, is treated as the eraser: its swatch has black text and Put draws it with a
    // 44-pixel stroke.
    string[] colors = { "#222437", "#CC2350", "#FA7816", "#E9AD1C",
      "#049365", "#176ECC", "#903ACB", "#FFFFFF" };
    // received holds how many thread messages were counted on the last load; while it is 0 each
    // tick does a full load.
    int selected = 0, received = 0;
    var swatches = new List<Button>();
    // Each swatch captures its own index. Clicking one moves the checkmark to it and makes it the
    // colour for new strokes.
    for (int i = 0; i < colors.Length; i++)
    {
      int index = i;
      bool eraser = i == 7;
      string tip = eraser ? "Radieră" : colors[i];
      var swatch = UI.Btn(i == 0 ? "✓" : "", () =>
      {
        selected = index;
        foreach (var other in swatches) other.Content = "";
        swatches[selected].Content = "✓";
      });
      swatch.ToolTip = tip;
      swatch.Padding = new(2);
      swatch.Width = swatch.Height = 30;
      swatch.Foreground = eraser ? Brushes.Black : Brushes.White;
      swatch.Background = UI.Paint(colors[i]);
      swatches.Add(swatch);
      ink.Children.Add(UI.Margin(swatch, 3, 5, 3, 7));
    }
    // current is the stroke being drawn, pending holds segments waiting to be drawn by Put, and
    // preview collects mouse-move segments.
    List<int[]>? current = null;
    var pending = new Queue<int[]>();
    Queue<int[]>? preview = null;

    // Each segment is read as [x1, y1, colour, x2, y2, flag]. A line is stacked one Z-level above
    // the newest line of the same colour, or above the canvas when there is none. Flag 1 gives a
    // 26 px stroke, otherwise eraser 44 px, otherwise 8 px.
    void Put(IEnumerable<int[]> segments)
    {
      foreach (var item in segments)
      {
        int index = Canvas.GetZIndex(paper.Children.Cast<UIElement>()
          .LastOrDefault(x => ((x as System.Windows.Shapes.Line)?.Tag as int?) == item[2]) ?? paper);
        var line = new System.Windows.Shapes.Line
        {
          X1 = item[0], Y1 = item[1], X2 = item[3], Y2 = item[4], Tag = item[2],
          Stroke = UI.Paint(colors[item[2]]), StrokeThickness = item[5] == 1 ? 26 : item[2] == 7 ? 44 : 8,
          StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };
        paper.Children.Add(line);
        Canvas.SetZIndex(line, index + 1);
      }
    }
    // Returns everything queued and empties the queue, so each segment is drawn once.
    int[][] Drain()
    {
      var all = pending.ToArray();
      pending.Clear();
      return all;
    }
    paper.MouseLeftButtonDown += (_, e) =>
    {
      // Clicks are ignored for games and once the canvas holds 1600 or more children.
      if (!draw || paper.Children.Count >= 1600) return;
      current = new() { new[] { (int)e.GetPosition(paper).X, (int)e.GetPosition(paper).Y,
        selected, (int)e.GetPosition(paper).X, (int)e.GetPosition(paper).Y, selected == 6 ? 1 : 0 } };
      Put(current);
      // Capturing the mouse keeps move events arriving while the pointer leaves the canvas.
      paper.CaptureMouse();
    };
    paper.MouseMove += (_, e) =>
    {
      // Mouse-move entries are not drawn here; they go into current and the preview queue only.
      if (!draw || current == null) return;
      var point = e.GetPosition(paper);
      int[] stroke = current[^1];
      var item = new[] { stroke[3], stroke[4], stroke[2], (int)point.X, (int)point.Y, stroke[5] };
      current.Add(item);
      (preview ??= new()).Enqueue(item);
    };
    paper.MouseLeftButtonUp += (_, _) => paper.ReleaseMouseCapture();
    // On losing capture, which releasing the button causes, the stroke is moved into pending and
    // current is cleared.
    paper.LostMouseCapture += (_, _) =>
    {
      if (current == null) return;
      foreach (var item in current) pending.Enqueue(item);
      current = null;
    };
    // While a game is running, nothing is sent. The invite goes out with a "draw:" or "game:"
    // content type prefixed to the peer id.
    var begin = UI.Btn("Invită", () => Guard(async () =>
    {
      if (running) { MessageBox.Show(dialog, "Partida este deja în curs."); return; }
      await Api.Call("mail", contenttype: (draw ? "draw:" : "game:") + peer, body: InviteText(kind));
      await Refresh();
    }), true);
    var clear = UI.Btn(draw ? "Curăță" : "Partidă nouă", () =>
    {
      // Clearing the drawing needs confirmation and sends "[]". The local canvas is cleared only
      // after that call succeeds.
      if (draw)
      {
        if (MessageBox.Show(dialog, "Ștergi piesa pentru toți?", "Piesa la pian",
          MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Guard(async () => { await Api.Call("mail", contenttype: "draw:" + peer, body: "[]"); paper.Children.Clear(); });
      }
      else Guard(async () =>
      {
        // A new game sends an empty body and marks the game as not running before refreshing.
        await Api.Call("mail", contenttype: "game:" + peer, body: "");
        running = false;
        await Refresh();
      });
    });
    var layout = UI.Stack(UI.T(Activities[kind] + "  ·  " + peer, 19, true),
      UI.Margin(note, 0, 6, 0, 10));
    var buttons = UI.Row(begin, UI.Margin(clear, 6, 0, 0, 0));
    buttons.HorizontalAlignment = HorizontalAlignment.Center;
    if (draw) { layout.Children.Add(ink); buttons.Children.Add(UI.Btn("Salvează",
      () => { var bitmap = new RenderTargetBitmap((int)paper.Width, (int)paper.Height, 96, 96,
        PixelFormats.Pbgra32); bitmap.Render(paper);
        var picker = new SaveFileDialog { FileName = "Piesa valraren", Filter = "PNG|*.png" };
        if (picker.ShowDialog(dialog) == true) { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var file = File.Create(picker.FileName); encoder.Save(file); } })); }
    UIElement canvas = draw ? new Viewbox { Child = paper } : board;
    dialog.SetPage(UI.Margin(UI.Docked(canvas, (Dock.Top, layout), (Dock.Bottom, UI.Margin(buttons, 0, 12, 0, 0))), 18, 16, 18, 16));

    // Each tick runs under Guard. While received is 0 it loads the thread with block 40 and
    // rebuilds state. Later ticks do work only for drawing.
    timer.Tick += (_, _) => Guard(async () =>
    {
      if (received == 0)
      {
        var rows = await Api.Call("thread", with: peer, block: 40);
        received = rows.Count;
        int index = 0;
        // The canvas is pushed to Z-index 0 whenever the load returns rows; the check below lifts
        // it back to 1 once.
        if (rows.Count > 0) Canvas.SetZIndex(paper, 0);
        // With an empty thread, strokes already on the canvas cause the queued segments to be
        // drawn.
        if (rows.Count == 0 && paper.Children.Count > 0) Put(Drain());
        foreach (var message in rows)
        {
          // This runs once per tick at most, because raising the canvas Z-index to 1 makes the
          // condition false.
          if (paper.Children.Count > 0 && Canvas.GetZIndex(paper) == 0 &&
              paper.Children.Cast<UIElement>().All(x => x is System.Windows.Shapes.Line))
          {
            Canvas.SetZIndex(paper, 1);
            Put(Drain());
          }
          // Only the last 120 messages, and only while the canvas is empty, are parsed. Each line
          // must be six integers, e.g. "10,20,1,30,40,0"; any other line is skipped.
          if (rows.Count - index <= 120 && paper.Children.Count == 0)
            foreach (var item in message.Text
              .Split('\n', StringSplitOptions.RemoveEmptyEntries)
              .Select(x => x.Split(','))
              .Where(x => x.Length == 6 && x.All(y => int.TryParse(y, out _)))
              .Select(x => x.Select(int.Parse).ToArray()))
              pending.Enqueue(item);
          if (draw)
          {
            // A "[]" message locks the colour swatches. Other non-empty messages unlock them
            // unless a "[]" was already seen in this load.
            if (message.Text == "[]" && received > 0)
            {
              closedTable = true;
              foreach (Button swatch in swatches) swatch.IsEnabled = false;
            }
            else if (!closedTable && message.Text.Length > 0)
            {
              closedTable = false;
              foreach (Button swatch in swatches) swatch.IsEnabled = true;
            }
            continue;
          }
          // index counts every integer value across messages. The board is built only from the
          // value that brings index to rows.Count, when it is non-negative and the board is empty.
          foreach (string value in message.Text.Split(','))
            if (int.TryParse(value, out int mark) && ++index == rows.Count &&
                mark >= 0 && board.Children.Count == 0)
            {
              running = true;
              // Player parity comes from the move count; move is the column encoded as mark / 7.
              int player = index % 2, move = mark / 7;
              // Cells are filled row by row: 9 for "xo", 49 otherwise, with x as row and y as
              // column.
              for (int cell = 0; cell < (kind == "xo" ? 9 : 49); cell++)
              {
                int x, y;
                if (kind == "xo") { x = cell / 3; y = cell % 3; }
              else { x = cell / 7; y = cell % 7; }
                var pick = UI.Btn(mark % 7 == 0 && cell % 7 == move ? "?" :
                  kind != "xo" ? "" :
                  cell == x + 3 * y ? (player == 0 ? "✕" : "O") : "", () => { },
                  kind != "xo" || cell == x + 3 * y);
                board.Children.Add(pick);
                if (kind == "xo") continue;
                // TicTacToe gets the button above (cell - 7) and to the left (cell - 1), or null
                // on the first row or column. When it reports a winner, every board button is
                // disabled and a toast names the winner.
                if (TicTacToe(x == 0 ? null : board.Children[cell - 7] as Button,
                  y == 0 ? null : board.Children[cell - 1] as Button,
                  mark % 7 == 0 && cell % 7 == move ? "?" : mark % 7 == 0 ? "" :
                    cell == x + 7 * y ? (player == 0 ? "✕" : "O") : "",
                  out string winner))
                {
                  running = false;
                  board.Children.Cast<UIElement>().Select(b =>
                    b as Button).Where(b => b != null).ToList().ForEach(b => b!.IsEnabled = false);
                  Toast(winner == "✕" ? (Data?.Display ?? Id) + " a câștigat runda!"
                    : peer + " a câștigat runda!");
                }
                else if (kind == "xo" && !running && index == 9)
                  Toast("Remiză! O partidă nouă.");
              }
            }
        }
        // The turn owner depends on which id has the smaller first character. Example: Id "ana",
        // peer "bob" gives 0, so an even index reads "E rândul tău!".
        if (!draw && index > received && index > 0)
          Toast(index % 2 == (Id[0] < peer[0] ? 0 : 1) ? "E rândul tău!"
            : "Rândul lui " + peer + "…");
        if (index > received) return;
      }
      // For games every tick ends here, so only the first-load branch above does any work.
      if (!draw)
        return;
      // Drawing polls with block 1. A count above received means a new message, whose segments (up
      // to 1600) are drawn.
      var updates = await Api.Call("thread", with: peer, block: 1);
      if (updates.Count > received)
      {
        received = updates.Count;
        if (updates[^1].Text.Length > 0)
          Put(updates[^1].Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
              .Select(x => x.Split(','))
              .Where(x => x.Length == 6 && x.All(y => int.TryParse(y, out _)))
              .Select(x => x.Select(int.Parse).ToArray()).Take(1600));
        note.Text = "Ascultă, " + (Data?.Display ?? Id) + " — despre ce piesă e vorba?";
      }
    });
    // The timer runs only between Loaded and Closed, so no polling outlives the dialog.
    dialog.Loaded += (_, _) => timer.Start();
    dialog.Closed += (_, _) => timer.Stop();
    dialog.ShowDialog();
  }

  /// <summary>
  /// The administration entry is added only for admins, and logout is always last.
  /// </summary>
  void AccountMenu()
  {
    var menu = new List<(string, Action)>
    {
      ("Profilul meu", EditProfile), ("Status", StatusMenu),
      ("Imagine de profil", ProfileMenu), ("Adaugă prieten", Add),
      ("Caută în mesaje", () => SearchMessages()), ("Conturi blocate", BlockList),
      ("Securitatea contului", SecurityDialog), ("Cod de recuperare", SecurityDialog)
    };
    if (Data?.Admin ?? false) menu.Add(("Administrare", Administration));
    menu.Add(("Deconectare", Logout));
    UI.Menu(more, menu.ToArray());
  }

  /// <summary>
  /// Closes the panels and windows and stops the timer and background work before the server call.
  /// The saved ticket is cleared and saved first, so it is gone even if the logout call fails,
  /// whose errors are ignored.
  /// </summary>
  public void Logout()
  {
    Guard(async () =>
    {
      socialPanel?.Close();
      socialPanel = null;
      SetLogo(false, true);
      generation++;
      timer.Stop();
      ActiveCall?.Close();
      StopBackground();
      ChatWindow?.Close();
      Pref.Ticket = "";
      Save();
      try { await Api.Call("logout"); } catch { }
      // The old client is disposed and replaced before the session data and list are cleared and
      // the login view is shown.
      Api.Dispose();
      Api = new();
      Data = null;
      expired = false;
      History.Clear();
      loadingHistory = true;
      rows.Children.Clear();
      ResetList();
      collapsed.Clear();
      LoginView();
    });
  }

  /// <summary>
  /// Blank or whitespace text is ignored; otherwise it is sent as the status and Refresh runs.
  /// </summary>
  void SetStatus(string text)
  {
    if (string.IsNullOrWhiteSpace(text)) return;
    Guard(async () => { await Api.Call("status", body: text); await Refresh(); });
  }

  /// <summary>
  /// Passes the current status, or an empty string when Data is null, and SetStatus as the
  /// callback.
  /// </summary>
  void StatusMenu()
    => PresenceMenu(status, Data?.Status ?? "", SetStatus, false);

  // Choose from the fixed set of generated avatars
  public void ProfileMenu()
  {
    var dialog = new Shell(Pref, "Imagine de profil", 405, 535, 345, 320)
      { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    var table = new UniformGrid { Columns = 5 };
    // 168 generated faces, five per row. The clicked index is sent with the "face" call after the
    // dialog closes.
    for (int i = 0; i < 168; i++)
    {
      int face = i;
      table.Children.Add(UI.Btn(new Expression(i, 37, Pref.Motion), () =>
      {
        dialog.Close();
        Guard(async () => { await Api.Call("face", "", "", face); await Refresh(); });
      }));
    }
    // The dialog closes before the file picker opens, and the upload runs under Guard.
    var choose = UI.Btn("Alege o fotografie…", () =>
    {
      dialog.Close();
      Guard(UploadPhoto);
    }, true);
    dialog.SetPage(UI.Margin(UI.Docked(UI.Scroll(table),
      (Dock.Top, UI.Margin(UI.T("Alege un avatar", 18, true), 0, 0, 0, 12)),
      (Dock.Bottom, UI.Margin(UI.Stack(UI.Btn("Compune un avatar", () =>
      { dialog.Close(); EditAvatar(); }), UI.Margin(choose, 0, 6, 0, 0)), 0, 8, 0, 0))), 17, 18, 17, 12));
    dialog.ShowDialog();
  }

  /// <summary>
  /// Cancelling the picker returns silently. Files over 20 MB throw before they are read.
  /// </summary>
  async Task UploadPhoto()
  {
    var picker = new OpenFileDialog { Filter = "Imagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
    if (picker.ShowDialog(this) != true) return;
    if (new FileInfo(picker.FileName).Length > 20 * 1024 * 1024)
      throw new IOException("Imaginea depășește 20 MB.");
    var source = Client.ImageData(await File.ReadAllBytesAsync(picker.FileName), 512);
    // Crops the centered square. Example: 600×400 gives side 400 at offset (100, 0), then scales
    // it to 128×128.
    int side = Math.Min(source.PixelWidth, source.PixelHeight);
    var cropped = new CroppedBitmap(source, new((source.PixelWidth - side) / 2,
      (source.PixelHeight - side) / 2, side, side));
    var preview = new TransformedBitmap(cropped, new ScaleTransform(128.0 / side, 128.0 / side));
    // The JPEG is encoded before the preview is shown, so the bytes uploaded match what the user
    // sees.
    var encoder = new JpegBitmapEncoder { QualityLevel = 83 };
    encoder.Frames.Add(BitmapFrame.Create(preview));
    using var buffer = new MemoryStream();
    encoder.Save(buffer);
    var dialog = new Shell(Pref, "Fotografia mea", 340, 315, 320, 290)
      { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    dialog.SetPage(UI.Margin(UI.Stack(new System.Windows.Controls.Image
    {
      Source = preview, Width = 128, Height = 128
    }, UI.Margin(UI.T("Vizibilitate din Profilul meu", 13), 16, 12, 0, 10), UI.Btn("Folosește fotografia",
      () => dialog.DialogResult = true, true)), 28, 18, 28, 12));
    // Nothing is uploaded unless "Folosește fotografia" set DialogResult to true.
    if (dialog.ShowDialog() != true) return;
    await Api.Call("photo", body: Convert.ToBase64String(buffer.ToArray()));
    await Refresh();
  }
}
