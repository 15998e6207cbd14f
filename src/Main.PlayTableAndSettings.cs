/*
 * Runs a live table with one contact for shared drawing or a turn-based board game, and holds the
 * helper objects behind the settings dialog and the status menu. Play is the hub: it sends one
 * operation through main.Api.Play and redraws the paper or the board from the returned PlayState. A
 * timer tick, opening the window, finishing a stroke and clicking a cell all call it, while the
 * running flag keeps one request in flight at a time. Drawing flows PaperDown → AddPoint →
 * FinishLine, which queues the stroke for Play. Settings keeps the dialog's controls and working
 * colours, PaletteColor and ThemePreset write into it, and Save copies everything to main.Pref.
 * OpenTable builds the table's window and wires its handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
namespace LorviVex;
public partial class Main : Shell
{
    /// <summary>
    /// Opens the live table of one kind with an accepted private contact: the 800×560 paper with its
    /// swatches for "draw", a board of 3 columns for "xo" and 7 for "four". Sudoku keeps its own window.
    /// </summary>
    public void OpenTable(string peer, string kind)
    {
        if (Find(peer)?.State != "ok" || peer.StartsWith('@')) return;
        if (kind == "sudoku") { OpenSudoku(peer); return; }
        bool draw = kind == "draw";
        var d = new Shell(Pref, $"{Activities[kind]} • {peer}", 620, 600, 430, 440) { Owner = ChatWindow ?? (Window)this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var ink = UI.Row(); ink.HorizontalAlignment = HorizontalAlignment.Center;
        var table = new PlayTable
        {
            main = this, d = d, peer = peer, kind = kind, draw = draw, note = UI.T("Conectare…", 15, true), swatches = ink.Children,
            paper = new Canvas { Width = 800, Height = 560, Background = Brushes.White, ClipToBounds = true }, board = new UniformGrid { Columns = kind == "xo" ? 3 : 7 },
            timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(draw ? 550 : 850) }
        };
        // Swatch 7, white, is the eraser.
        string[] colors = { "#222437", "#CC2350", "#FA7816", "#E9AD1C", "#049365", "#176ECC", "#903ACB", "#FFFFFF" };
        for (int i = 0; i < colors.Length; i++)
        {
            var swatch = UI.Btn(i == 0 ? "✓" : "", new ColorChoice { index = i, table = table }.Select);
            swatch.Width = swatch.Height = 30; swatch.Padding = new(2); swatch.ToolTip = i == 7 ? "Radieră" : colors[i];
            swatch.Background = UI.Paint(colors[i]); swatch.Foreground = i == 7 ? Brushes.Black : Brushes.White;
            ink.Children.Add(UI.Margin(swatch, 3, 5, 3, 7));
        }
        table.paper.MouseLeftButtonDown += table.PaperDown; table.paper.MouseMove += table.PaperMove; table.paper.MouseLeftButtonUp += table.PaperUp; table.paper.LostMouseCapture += table.PaperLost;
        table.timer.Tick += table.Tick; d.Loaded += table.Opened; d.Closed += table.Closed;
        var buttons = UI.Row(UI.Btn("Invită", table.Invite, true), UI.Margin(UI.Btn("Resetează", table.Reset), 6, 0, 0, 0));
        if (draw) buttons.Children.Add(UI.Margin(UI.Btn("Salvează", table.Export), 6, 0, 0, 0));
        buttons.HorizontalAlignment = HorizontalAlignment.Center;
        var layout = UI.Stack(UI.T(Activities[kind] + "  ·  " + peer, 19, true), UI.Margin(table.note, 0, 6, 0, 10));
        if (draw) layout.Children.Add(ink);
        UIElement surface = draw ? new Viewbox { Child = table.paper } : table.board;
        d.SetPage(UI.Margin(UI.Docked(surface, (Dock.Top, layout), (Dock.Bottom, UI.Margin(buttons, 0, 12, 0, 0))), 18, 16, 18, 16));
        d.ShowDialog();
    }
    sealed class PlayTable
    {
        public Main main;
        public Shell d;
        public string peer, kind;
        public bool draw, running, closedTable;
        public PlayState? current;
        public int received, selected;
        public Queue<int[]> pending = new();
        public System.Windows.Shapes.Polyline? preview;
        public Canvas paper;
        public UniformGrid board;
        public TextBlock note;
        public UIElementCollection swatches;
        public System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// Starts a line on the paper in the colour of the given swatch; swatch 7, the eraser, draws wider.
        /// </summary>
        internal System.Windows.Shapes.Polyline StartLine(int swatch)
        {
            var line = new System.Windows.Shapes.Polyline { Stroke = ((Control)swatches[swatch]).Background, StrokeThickness = swatch == 7 ? 44 : 8, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            paper.Children.Add(line);
            return line;
        }
        /// <summary>
        /// In drawing mode the index argument is ignored and the count of lines already drawn is
        /// sent instead.
        /// </summary>
        internal async Task Play(string op = "play-view", int index = 0)
        {
            if (closedTable || running) return;
            // The finally block clears running and calls Play again while strokes remain queued,
            // so strokes finished during a request are sent one per call. The catch block shows
            // the error, drops a failed line so it is not retried forever, and closes the window
            // on "indisponibilă" or SessionExpired.
            running = true;
            try
            {
                // If the contact's state is not "ok", the window closes without calling the
                // server.
                if (main.Find(peer)?.State != "ok") { d.Close(); return; }
                int[]? next = null;
                // The oldest queued stroke is only peeked here. It leaves the queue after the call
                // returns, on success or on error.
                if (draw && op == "play-view" && pending.TryPeek(out next)) op = "play-line";
                PlayState result = await main.Api.Play(peer, kind, op, current?.Epoch ?? 0, draw ? received : index, next);
                if (closedTable) return;
                if (next is not null) pending.Dequeue();
                // A changed epoch wipes all local drawing state, including an in-progress stroke.
                // On the first call current is null, so null != Epoch is true and the paper is
                // always reset once.
                if (current?.Epoch != result.Epoch) { received = 0; paper.Children.Clear(); pending.Clear(); preview = null; }
                current = result;
                // Maps player n to a label, with the table owner as player 1. If the owner is me,
                // n=1 gives (true)!=(true) = false, which yields "Tu", and n=2 yields the peer.
                string playerName(int n) => (result.Owner == main.Api.Me) != (n == 1) ? peer : "Tu";
                if (draw)
                {
                    // Each entry is [colour, x1, y1, x2, y2, …]. Lines are appended without
                    // clearing, scaled from the stored 1000×1000 space to the 800×560 paper, so
                    // (500,500) is drawn at (400,280).
                    foreach (int[] stroke in result.Lines) { var line = StartLine(stroke[0]); for (int i = 1; i < stroke.Length; i += 2) line.Points.Add(new(stroke[i] * .8, stroke[i + 1] * .56)); received++; }
                    note.Text = received == 0 ? "Desenează cu " + peer : received + " linii sincronizate";
                }
                else
                {
                    bool mine = playerName(result.Turn) == "Tu";
                    note.Text = result.Winner switch { "draw" => "Remiză", "1" or "2" => "A câștigat • " + playerName(int.Parse(result.Winner)), _ => mine ? "E rândul tău" : "Mută " + peer };
                    for (int i = 0; i < result.Cells.Length; i++)
                    {
                        // Buttons are created once per cell and reused on later calls. The cell
                        // copy gives each click handler its own index instead of the shared loop
                        // variable.
                        if (board.Children.Count <= i)
                        {
                            int cell = i;
                            var b = UI.Btn("", () => Play("play-move", cell), false);
                            b.FontSize = kind == "xo" ? 46 : 23; b.Padding = new(1);
                            board.Children.Add(UI.Margin(b, 3, 3, 3, 3));
                        }
                        var button = (Button)board.Children[i]; int value = result.Cells[i];
                        // In "xo" player 1 shows × and player 2 shows ○. Other kinds show ● and
                        // rely on the colour set below.
                        button.Content = value == 0 ? "" : kind == "xo" ? value == 1 ? "×" : "○" : "●";
                        button.Foreground = UI.TextColor(value == 1 ? "#C72252" : "#1263BF"); button.Background = UI.Tint;
                        // Cells accept clicks only on my turn while there is no winner. In "four"
                        // any cell is clickable; in other kinds only empty ones are.
                        button.IsHitTestVisible = button.Focusable = mine && result.Winner == "" && (kind == "four" || value == 0);
                    }
                }
            }
            catch (Exception x) { note.Text = x.Message; if (op == "play-line" && pending.Count > 0) pending.Dequeue(); if (x.Message.Contains("indisponibilă") || x is SessionExpired) d.Close(); }
            finally { running = false; if (!closedTable && pending.Count > 0) _ = Play(); }
        }
        /// <summary>
        /// Points are clamped to the 800×560 paper, a stroke is capped at 400 points, and a point
        /// under 2 px from the previous one is skipped. From (10,10), a move to (11,11) is about
        /// 1.41 px away and is ignored.
        /// </summary>
        internal void AddPoint(Point point)
        {
            if (preview == null || preview.Points.Count >= 400) return;
            var p = new Point(Math.Clamp(point.X, 0, 800), Math.Clamp(point.Y, 0, 560));
            if (preview.Points.Count == 0 || (preview.Points[preview.Points.Count - 1] - p).Length >= 2) preview.Points.Add(p);
        }
        /// <summary>
        /// The preview is removed rather than kept. What the paper shows comes only from the lines
        /// Play draws.
        /// </summary>
        internal void FinishLine()
        {
            if (preview == null) return;
            var line = preview;
            preview = null;
            paper.Children.Remove(line);
            paper.ReleaseMouseCapture();
            if (line.Points.Count == 0) return;
            // A single click becomes a two-point line so it still renders as a dot.
            if (line.Points.Count == 1) line.Points.Add(line.Points[0]);
            // Dividing by .8 and .56 reverses the drawing scale and truncates to int, so (400,280)
            // is stored as (500,500).
            var values = new List<int> { selected };
            foreach (Point p in line.Points) { values.Add((int)(p.X / .8)); values.Add((int)(p.Y / .56)); }
            pending.Enqueue(values.ToArray());
            // Not awaited. If a request is already running, Play returns at once and its finally
            // block sends the queued stroke.
            Play();
        }
        /// <summary>
        /// Ignored until the first state has arrived. Capturing the mouse keeps moves outside the
        /// paper coming, and losing capture finishes the stroke.
        /// </summary>
        internal void PaperDown(object sender, MouseButtonEventArgs e)
        {
            if (current == null) return;
            paper.CaptureMouse();
            preview = StartLine(selected);
            AddPoint(e.GetPosition(paper));
        }
        internal void PaperMove(object sender, MouseEventArgs e) => AddPoint(e.GetPosition(paper));
        internal void PaperUp(object sender, MouseButtonEventArgs e) => FinishLine();
        internal void PaperLost(object sender, MouseEventArgs e) => FinishLine();
        internal void Invite() => main.Guard(SendInvite);
        internal async Task SendInvite()
        {
            await main.Api.Call("send", peer, InviteText(kind), 0);
            note.Text = "Invitație trimisă";
        }
        internal void Reset()
        {
            if (MessageBox.Show(d, "Resetezi tabla pentru amândoi?", Activities[kind], MessageBoxButton.YesNo) == MessageBoxResult.Yes) Play("play-reset");
        }
        internal void Export() => main.Guard(SaveImage);
        internal Task SaveImage()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PNG|*.png", FileName = "Desen.png" };
            if (dialog.ShowDialog(d) == true)
            {
                // Renders at a fixed 800×560 at 96 dpi, the same range AddPoint clamps to.
                var bitmap = new RenderTargetBitmap(800, 560, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(paper);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(dialog.FileName)) encoder.Save(stream);
            }
            return Task.CompletedTask;
        }
        internal void Tick(object sender, EventArgs e) => Play();
        /// <summary>
        /// One refresh happens right away; afterwards the timer keeps polling.
        /// </summary>
        internal void Opened(object sender, RoutedEventArgs e) { Play(); timer.Start(); }
        /// <summary>
        /// Setting closedTable stops new calls and makes an in-flight Play discard its result.
        /// </summary>
        internal void Closed(object sender, EventArgs e) { closedTable = true; timer.Stop(); paper.ReleaseMouseCapture(); }
    }
    sealed class ColorChoice 
    {
        public int index;
        public PlayTable table;
        /// <summary>
        /// Clears the mark on the old swatch before marking the new one. Index 7 shows × instead of
        /// ✓.
        /// </summary>
        internal void Select() { ((ContentControl)table.swatches[table.selected]).Content = ""; table.selected = index; ((ContentControl)table.swatches[table.selected]).Content = index == 7 ? "×" : "✓"; }
    }
    /// <summary>
    /// chosen and gradient are the working theme, written to preferences only by Save. An empty
    /// gradient means a single colour.
    /// </summary>
    sealed class Settings 
    {
        public string chosen;
        public string gradient;
        public UniformGrid palette;
        public List<(Button Button, string Left, string Right)> themes;
        public Main main;
        public Shell d;
        public StackPanel content;
        public CheckBox effects;
        public int minutes;
        public Button idle;
        public TextBox server;
        public CheckBox updates;
        public CheckBox sound;
        public CheckBox motion;
        public CheckBox read;
        public CheckBox writing;
        public CheckBox images;
        public CheckBox trayOption;
        public CheckBox notify;
        public CheckBox preview;
        public Func<string> messageSound;
        public Func<string> buzzSound;
        public CheckBox dark;
        public CheckBox frost;
        public CheckBox classic;
        /// <summary>
        /// Assumes palette buttons follow the same order as ColorsList.
        /// </summary>
        internal void ApplyColor() { UI.Theme(chosen, gradient); for (int i = 0; i < palette.Children.Count; i++) ((Button)palette.Children[i]).Content = ColorsList[i] == chosen ? "✓" : ""; }
        /// <summary>
        /// Bolds only the preset whose two colours both match the current ones.
        /// </summary>
        internal void MarkTheme() { foreach (var t in themes) { t.Button.Opacity = 1; t.Button.FontWeight = t.Left == chosen && t.Right == gradient ? FontWeights.Bold : FontWeights.SemiBold; } }
        internal void EditColors(object sender, RoutedEventArgs e)
    {
        // Valid edits preview the theme live. On cancel, chosen and gradient stay unchanged, and
        // the ApplyColor call at the end re-applies them, undoing the preview.
        var editor = new Shell(main.Pref, "Culorile mele", 370, 332, 340, 315) { Owner = d, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        TextBox first = new() { Text = chosen, MaxLength = 7 }, second = new() { Text = gradient == "" ? chosen : gradient, MaxLength = 7 };
        TextBlock hint = UI.T("Culorile luminoase se închid automat pentru ca textul alb să fie lizibil.", 12, false, "#706A80"); hint.TextWrapping = TextWrapping.Wrap;
        var apply = UI.Btn("Aplică", () => editor.DialogResult = true, true);
        void checkColors()
        {
            // Both fields must be "#" plus six hex digits. "#12AB" fails on length and "#12AB5G"
            // fails on the hex check, which keeps Apply disabled.
            apply.IsEnabled = new[] { first.Text, second.Text }.All(s => s.Length == 7 && s[0] == '#' && s.Skip(1).All(Uri.IsHexDigit));
            if (apply.IsEnabled) UI.Theme(first.Text, second.Text);
        }
        first.TextChanged += (_, _) => checkColors(); second.TextChanged += (_, _) => checkColors();
        var grid = new UniformGrid { Columns = 2 };
        grid.Children.Add(UI.Margin(UI.Stack(UI.T("Accent • #RRGGBB", 12, true), UI.Margin(first, 0, 6, 0, 0)), 0, 0, 6, 0));
        grid.Children.Add(UI.Margin(UI.Stack(UI.T("Final • #RRGGBB", 12, true), UI.Margin(second, 0, 6, 0, 0)), 6, 0, 0, 0));
        var sample = UI.Card(UI.Margin(UI.T("Valraren! Messenger", 16, true, "#FFFFFF"), 15, 13, 15, 13), 12, null); UI.Style(sample, Border.BackgroundProperty, "Band");
        editor.SetPage(UI.Margin(UI.Stack(sample, UI.Margin(grid, 0, 16, 0, 12), hint, UI.Margin(apply, 0, 15, 0, 0)), 20, 18, 20, 14));
        if (editor.ShowDialog() == true) { chosen = first.Text; gradient = second.Text; }
        ApplyColor(); MarkTheme();
    }
        internal CheckBox Option(string text, bool value) { var box = new CheckBox { Content = text, IsChecked = value, Margin = new(0, 7, 0, 7) }; content.Children.Add(box); return box; }
        internal void EnableEffects(object sender, RoutedEventArgs e) => effects.IsEnabled = true;
        internal void DisableEffects(object sender, RoutedEventArgs e) => effects.IsEnabled = false;
        /// <summary>
        /// path is captured by the closures. The returned function reads its current value when
        /// Save calls it, and an empty path means the default sound.
        /// </summary>
        internal Func<string> SoundPicker(string title, string path, bool buzz)
    {
        var file = UI.T("", 12, false, "#706A80"); void refresh() { file.Text = path == "" ? "Implicit" : Path.GetFileName(path); file.ToolTip = file.Text; }
        refresh();
        var choose = UI.Btn("WAV…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Sunete WAV|*.wav" };
            if (dialog.ShowDialog(d) != true) return;
            // LoadSound only validates the file and is disposed at once. path changes only if
            // loading succeeds.
            try { using var reader = LoadSound(dialog.FileName); path = dialog.FileName; refresh(); }
            catch (Exception) { MessageBox.Show(d, "Alege un WAV PCM local de cel mult 5 MB."); }
        }, false);
        var listen = UI.Symbol("\uE768", "Ascultă", () => main.PlaySound(path, buzz, true)); var revert = UI.Symbol("\uE777", "Revino la sunetul implicit", () => { path = ""; refresh(); });
        content.Children.Add(UI.Margin(UI.Docked(UI.Stack(UI.T(title, 13, true), file), (System.Windows.Controls.Dock.Right, UI.Row(choose, listen, revert))), 0, 6, 0, 4));
        return () => path;
    }
        internal string IdleText() => minutes == 0 ? "Dezactivat  ▾" : minutes + " min  ▾";
        /// <summary>
        /// Choosing 0 disables the idle timeout.
        /// </summary>
        internal void ChooseIdle(object sender, RoutedEventArgs e) => UI.Menu(idle, new[] { 0, 1, 5, 10, 15, 30, 60 }.Select(n => (n == 0 ? "Dezactivat" : n + " min", (Action)(() => { minutes = n; idle.Content = IdleText(); }))).ToArray());
        internal void UpdateFromFile() => main.UpdateFromFile(d);
        internal void CheckOnline() => main.CheckOnline(d, false);
        /// <summary>
        /// Any exception, from address parsing or from main.Save, shows its message and leaves the
        /// dialog open with nothing confirmed.
        /// </summary>
        internal void Save()
    {
        try
        {
            string address = Client.Address(server.Text);
            main.Pref.AutoUpdates = updates.IsChecked == true;
            // The stored Ticket is cleared only when the server address actually changes.
            if (main.Pref.Address != address) { main.Pref.Address = address; main.Pref.Ticket = ""; }
            main.Pref.Sound = sound.IsChecked == true; main.Pref.Motion = motion.IsChecked == true; main.Pref.ReadReceipts = read.IsChecked == true;
            main.Pref.Typing = writing.IsChecked == true; main.Pref.Downloads = images.IsChecked == true; main.Pref.Color = chosen; main.Pref.MinimizeToTray = trayOption.IsChecked == true; main.Pref.Notifications = notify.IsChecked == true;
            main.Pref.PreviewMessages = preview.IsChecked == true; main.Pref.MessageSound = messageSound(); main.Pref.BuzzSound = buzzSound(); main.Pref.Dark = dark.IsChecked == true; main.Pref.Frost = frost.IsChecked == true; main.Pref.Classic = classic.IsChecked == true;
            main.Pref.Gradient = gradient; main.Pref.BuzzEffects = effects.IsChecked == true; main.Pref.IdleMinutes = minutes;
            // Setting DialogResult closes the dialog, and only after saving succeeded.
            main.Save(); d.DialogResult = true;
        }
        catch (Exception x) { MessageBox.Show(d, x.Message); }
    }
    }
    sealed class PaletteColor 
    {
        public string value;
        public Settings settings;
        /// <summary>
        /// A plain palette colour drops any gradient.
        /// </summary>
        internal void Pick(object sender, RoutedEventArgs e) { settings.chosen = value; settings.gradient = ""; settings.ApplyColor(); settings.MarkTheme(); }
    }
    sealed class ThemePreset 
    {
        public string left;
        public string right;
        public Settings settings;
        internal void Pick() { settings.chosen = left; settings.gradient = right; settings.ApplyColor(); settings.MarkTheme(); }
    }
    sealed class StatusMenuItems 
    {
        public ContextMenu menu;
        public Action<string> choose;
        public Main main;
        /// <summary>
        /// An empty hint adds no second text line.
        /// </summary>
        internal void Add(string title, string hint, string color, Action action, bool selected = false)
    {
        var dot = UI.Card(null, 7, UI.Paint(color)); dot.Width = dot.Height = 12;
        var text = UI.Stack(UI.T(title, 14, true)); if (hint != "") text.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = UI.Paint("#605B70") });
        var item = new MenuItem { Header = UI.Row(UI.Margin(dot, 0, 0, 12, 0), text), IsChecked = selected, Padding = new(6, 5, 12, 5) };
        item.Click += (_, _) => action(); menu.Items.Add(item);
    }
        internal void Clear() => choose("");
        internal void AskStatus()
    {
        // Ask may return null, which passes through Trim and reaches SetStatus as null.
        string value = main.Ask("Status", "Ce faci acum?", "", 80)?.Trim();
        // Visibility words are refused as a free-text status and sent to the availability menu
        // instead.
        if (value is "Offline" or "Deconectat" or "Inactiv" or "Invizibil") { MessageBox.Show(main, "Folosește meniul de disponibilitate pentru a schimba vizibilitatea."); return; }
        main.SetStatus(value);
    }
    }
    sealed class StatusOption 
    {
        public string value;
        public StatusMenuItems owner;
        /// <summary>
        /// Forwards the stored value through the menu's shared choose callback.
        /// </summary>
        internal void Pick() => owner.choose(value);
    }
}
