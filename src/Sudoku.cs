/*
 * Runs a two-player Sudoku round in a window that polls a server and keeps the player's board
 * locally. SudokuWindow calls Client.Sudoku on a timer with a view action, or with a create,
 * accept, cancel, ready or submit action, and passes each returned SudokuState to Display. Display
 * then switches the overlay, controls and poll speed according to the phase. While the phase is
 * playing, clicks and keys go through Input and Undo into the SudokuDraft, and PaintBoard redraws
 * every cell from it. Once the grid has no blanks and no repeated digits, Submit sends a copy of
 * the values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorviVex;

/// <summary>Local board of one Sudoku round: entered digits, notes and undo history.</summary>
sealed class SudokuDraft
{
    /// <summary>
    /// Round the draft belongs to. Display compares it with the server's round Id to decide whether
    /// to keep or restart the board.
    /// </summary>
    internal long Id;
    /// <summary>
    /// Row-major grid where index = row * 9 + column and 0 means blank. Begin seeds it from the
    /// puzzle, so the givens sit here too.
    /// </summary>
    internal int[] Values = new int[81];
    /// <summary>
    /// Per-cell pencil marks as a bitmask where bit d marks digit d (bits 1 to 9). For example,
    /// notes 2 and 5 give 4 + 32 = 36.
    /// </summary>
    internal int[] Notes = new int[81];
    /// <summary>
    /// Each entry holds a cell and its value and notes from before an edit, so one pop restores
    /// both.
    /// </summary>
    internal readonly Stack<(int Square, int Before, int Notes)> Undo = [];
    /// <summary>
    /// Resets the board for a new round: it copies the puzzle so edits never touch the server's
    /// array, and it drops all notes and undo history.
    /// </summary>
    internal void Begin(SudokuState round)
    {
        Id = round.Id;
        Values = [.. round.Puzzle];
        Array.Clear(Notes);
        Undo.Clear();
    }
}

/// <summary>
/// Duel window whose visible state is driven entirely by the last SudokuState it received. The
/// draft is passed in by the caller, so progress in a round outlives this window if the caller
/// reuses the object.
/// </summary>
sealed class SudokuWindow : Shell
{
    readonly Client api;
    readonly string peer;
    readonly SudokuDraft draft;
    /// <summary>
    /// Poll timer. Display retunes its interval per phase, and each tick fires Sync without
    /// awaiting it.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    readonly TextBlock time = UI.T("00:00", 22, true, "#FFFFFF");
    readonly TextBlock heading = UI.T("", 16), help = UI.T("", 13, false, "#706A80");
    readonly Button[] cells = new Button[81];
    readonly Button[] numbers = new Button[9];
    readonly UniformGrid levels = new() { Columns = 3 };
    /// <summary>
    /// primary and cancel change their captions and visibility with the phase. pencil, undo and
    /// erase act on the selected cell.
    /// </summary>
    readonly Button pencil, undo, erase, primary, cancel;
    readonly Grid stage = new();
    /// <summary>
    /// Overlay card shown over the board in every phase except playing. It holds the prompt, level
    /// picker and action buttons.
    /// </summary>
    readonly Border cover = UI.Card(null, 20);
    readonly StackPanel footer = UI.Stack();
    readonly TextBlock prompt = UI.T("", 22, true), explain = UI.T("", 14, false, "#706A80");
    /// <summary>
    /// Difficulty captions. The index chosen here is sent as the level, and the server's Level
    /// indexes back into this array.
    /// </summary>
    readonly string[] labels = ["Ușor", "Mediu", "Greu"];
    /// <summary>
    /// Null until the first reply arrives, so handlers check it with ?. before acting.
    /// </summary>
    SudokuState? state;
    /// <summary>
    /// selected is -1 when no cell is chosen. level starts at 1, the middle caption.
    /// </summary>
    int selected = -1, level = 1;
    /// <summary>
    /// busy guards one poll at a time, sending marks a submit in flight, and closed stops any late
    /// reply from touching the window after it shuts.
    /// </summary>
    bool notes, busy, closed, sending;

    internal SudokuWindow(Options preferences, Client client, string opponent, SudokuDraft data) : base(preferences, "Sudoku Battle", 560, 794, 390, 585)
    {
        api = client; peer = opponent; draft = data;
        var title = UI.Stack(UI.T("Sudoku Battle", 24, true, "#FFFFFF"), UI.T(api.Me + "   vs   " + peer, 14, true, "#FFFFFF"));
        time.FontFamily = new("Consolas");
        time.Margin = new(12, 0, 0, 0);
        UIElement banner = UI.Banner(UI.Margin(UI.Docked(title, (Dock.Right, time)), 20, 6, 20, 17));
        var grid = new UniformGrid { Columns = 9, Rows = 9, Width = 486, Height = 486 };
        for (var index = 0; index < 81; index++)
        {
            var square = index;
            // The margins below thicken the left and top edges at box starts (columns and rows 0,
            // 3 and 6) and close the last column and row.
            int r = index / 9, c = index % 9;
            // A click only selects a cell while playing, which keeps clicks on the covered board
            // from doing anything.
            Button cell = cells[index] = UI.Btn("", () => { if (state?.Phase == "playing") { selected = square; PaintBoard(); } });
            cell.Tag = "sudoku"; cell.Name = "Cell" + square; cell.Padding = new(0); cell.Focusable = false;
            cell.Margin = new(c % 3 == 0 ? 2 : 0, r % 3 == 0 ? 2 : 0, c == 8 ? 2 : 1, r == 8 ? 2 : 1);
            grid.Children.Add(cell);
        }
        var board = new Grid { Width = 486, Height = 486 };
        board.Children.Add(UI.Style(UI.Card(grid, 0), Border.BackgroundProperty, "Edge"));
        // 162 and 324 are one and two thirds of the 486-pixel board, so these lines draw the 3 × 3
        // box boundaries over the cells without catching clicks.
        foreach (var offset in new[] { 162, 324 })
        {
            board.Children.Add(new Border { IsHitTestVisible = false, Background = UI.Muted, Width = 2, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(offset, 0, 0, 0) });
            board.Children.Add(new Border { IsHitTestVisible = false, Background = UI.Muted, Height = 2, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, offset, 0, 0) });
        }
        stage.Children.Add(new Viewbox { Child = board, Stretch = Stretch.Uniform });

        for (var index = 0; index < labels.Length; index++)
        {
            var choice = index;
            var b = UI.Btn(labels[index], () => { level = choice; LevelButtons(); }); b.Padding = new(8, 9, 8, 9);
            levels.Children.Add(UI.Margin(b, 3, 0, 3, 0));
        }
        LevelButtons();
        prompt.Text = "Se încarcă…";
        primary = UI.Btn("Provoacă", () => { }, true);
        primary.Height = 43; primary.Visibility = Visibility.Collapsed;
        // The button reads the phase at click time: an invitee accepts an invitation, and after no
        // round or a finished round it creates a new challenge with the chosen level.
        primary.Click += async (_, _) =>
        {
            if (state is null) return;
            if (state.Phase == "invited" && state.Creator != api.Me) await Sync("sudoku-accept");
            else if (state.Phase is "none" or "finished") await Sync("sudoku-create");
        };
        cancel = UI.Btn("Anulează", () => Sync("sudoku-cancel"));
        cancel.Height = 34; cancel.Visibility = Visibility.Collapsed;
        prompt.TextAlignment = explain.TextAlignment = TextAlignment.Center;
        prompt.TextWrapping = explain.TextWrapping = TextWrapping.Wrap;
        var icon = UI.T("\uE80A", 33, true, "#FFFFFF"); icon.FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"); icon.HorizontalAlignment = HorizontalAlignment.Center;
        var badge = UI.Card(icon, 32, UI.Accent); badge.Width = badge.Height = 62;
        var overlay = UI.Stack(badge, UI.Margin(prompt, 0, 12, 0, 6), explain,
            UI.Margin(levels, 0, 14, 0, 0), UI.Margin(primary, 0, 14, 0, 0), UI.Margin(cancel, 0, 5, 0, 0));
        overlay.MaxWidth = 365; overlay.VerticalAlignment = VerticalAlignment.Center;
        cover.Child = UI.Scroll(UI.Margin(overlay, 18, 16, 18, 16));
        stage.Children.Add(cover);

        var pad = new UniformGrid { Columns = 9 };
        for (var number = 1; number <= 9; number++)
        {
            var n = number;
            Button button = numbers[number - 1] = UI.Btn(n.ToString(), () => Input(n)); button.FontSize = 20; button.Padding = new(0, 7, 0, 7);
            button.Background = UI.Tint; button.Foreground = UI.Link; pad.Children.Add(UI.Margin(button, 2, 2, 2, 2));
        }
        pencil = UI.Btn("Notițe", () => { notes = !notes; PaintBoard(); });
        undo = UI.Btn("Înapoi", Undo);
        erase = UI.Btn("Șterge", () => Input(0));
        var tools = new UniformGrid { Columns = 3 }; tools.Children.Add(pencil); tools.Children.Add(erase); tools.Children.Add(undo);
        footer.Children.Add(pad);
        footer.Children.Add(UI.Margin(tools, 0, 6, 0, 0));
        footer.Visibility = Visibility.Collapsed;

        help.TextWrapping = TextWrapping.Wrap;
        help.TextAlignment = heading.TextAlignment = TextAlignment.Center;
        var status = UI.Margin(UI.Stack(heading, UI.Margin(help, 0, 3, 0, 0)), 14, 9, 14, 10);
        View(UI.Docked(stage, (Dock.Top, banner), (Dock.Top, status), (Dock.Bottom, UI.Margin(footer, 14, 9, 14, 12))));
        stage.Margin = new(16, 0, 16, 12);
        PreviewKeyDown += OnKey;
        // The first poll is awaited before the timer starts, so the window shows real state before
        // ticking begins.
        Loaded += async (_, _) => { await Sync(); if (!closed) timer.Start(); };
        timer.Tick += (_, _) => Sync();
        Closed += (_, _) => { closed = true; timer.Stop(); };
    }

    /// <summary>
    /// Highlights the button whose index equals level and clears the others.
    /// </summary>
    void LevelButtons()
    {
        for (var index = 0; index < labels.Length; index++)
        {
            var button = (Button)levels.Children[index];
            button.Background = index == level ? UI.Tint : Brushes.Transparent;
            button.Foreground = index == level ? UI.Link : Foreground;
        }
    }

    /// <summary>
    /// Sends one action and shows the result. Polls from the timer are dropped while another poll
    /// or a submit is running, which keeps two replies from racing into Display.
    /// </summary>
    async Task Sync(string action = "sudoku-view")
    {
        if (closed || (action == "sudoku-view" && (busy || sending))) return;
        busy = true;
        try
        {
            var fresh = await api.Sudoku(peer, action, state?.Id ?? 0, level);
            if (closed) return;
            // When the round reaches ready and this player created it, the window confirms at once
            // with a second request, so no click is needed to start the countdown.
            if (fresh.Phase == "ready" && fresh.Creator == api.Me)
                fresh = await api.Sudoku(peer, "sudoku-ready", fresh.Id, 1, null);
            if (!closed) Display(fresh);
        }
        catch (Exception error)
        {
            if (closed) return;
            help.Text = error.Message;
            // A session error or this specific server message ends the duel by stopping polls and
            // closing. Other errors only show their message and polling continues.
            if (error is SessionExpired || error.Message.Contains("Adversar indisponibil"))
            {
                timer.Stop();
                Close();
            }
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Applies a server state. It is the only place state is assigned, and it rebuilds the overlay
    /// only when the round or phase changes.
    /// </summary>
    void Display(SudokuState next)
    {
        // Once a round is finished, a later non-finished reply for the same Id is ignored, so a
        // slow poll cannot reopen the result screen.
        if (state?.Phase == "finished" && next.Id == state.Id && next.Phase != "finished")
            return;
        // While a submit is in flight, only a finished result is accepted, so a poll cannot wipe
        // the board or the flag mid-request.
        if (sending && next.Phase != "finished") return;
        // This comparison runs before state is overwritten, so it compares the old state with the
        // new one.
        var changed = state?.Id != next.Id || state.Phase != next.Phase;
        state = next;
        // The countdown polls every 160 ms so its seconds tick smoothly, and a finished round
        // polls every 1300 ms.
        timer.Interval = TimeSpan.FromMilliseconds(next.Phase == "countdown" ? 160 : next.Phase == "finished" ? 1300 : 700);
        // A negative Elapsed means the start is still ahead. Values under an hour show as minutes
        // and seconds, so 754000 ms shows 12:34.
        time.Text = next.Elapsed < 0 ? "00:00" : TimeSpan.FromMilliseconds(next.Elapsed).ToString(next.Elapsed < 3600000 ? @"mm\:ss" : @"h\:mm\:ss");
        // Unchanged states skip the rebuild, except during the countdown, whose number must redraw
        // on every reply.
        if (!changed && next.Phase != "countdown") return;
        time.Visibility = next.Phase is "finished" or "playing" ? Visibility.Visible : Visibility.Collapsed;
        var creator = next.Creator == api.Me;
        var setup = next.Phase is "none" or "finished";
        primary.Visibility = setup || next.Phase == "invited" && !creator ? Visibility.Visible : Visibility.Collapsed;
        cancel.Visibility = next.Phase is "invited" or "ready" ? Visibility.Visible : Visibility.Collapsed;
        levels.Visibility = setup ? Visibility.Visible : Visibility.Collapsed;
        cover.Visibility = next.Phase == "playing" ? Visibility.Collapsed : Visibility.Visible;
        footer.Visibility = next.Phase == "playing" ? Visibility.Visible : Visibility.Collapsed;
        heading.Text = setup ? "Aceeași grilă, două table private" : labels[next.Level] + "   ·   " + peer;
        help.Text = "Câștigă prima grilă completă și corectă primită de server.";
        if (next.Phase == "none")
        {
            prompt.Text = "Duel cu " + peer;
            explain.Text = "Alege nivelul. După acceptare, amândoi porniți la același semnal. Adversarul nu vede cifrele sau notițele tale.";
            primary.Content = "Trimite provocarea";
        }
        else if (next.Phase is "invited" or "ready")
        {
            prompt.Text = next.Phase == "ready" ? "Așteptăm inițiatorul" : creator ? "Provocare trimisă" : peer + " te provoacă!";
            explain.Text = creator ? "Lasă fereastra deschisă. Pornim după ce " + peer + " acceptă." : "Grila rămâne ascunsă până la start. Ai nevoie de cifrele 1–9 pe fiecare rând, coloană și pătrat de 3 × 3.";
            primary.Content = "Acceptă provocarea";
            cancel.Content = creator ? "Retrage provocarea" : "Refuză";
        }
        else if (next.Phase == "countdown")
        {
            // Elapsed counts up toward zero here, so the remaining seconds are rounded up. For
            // example, -2300 ms shows 3.
            prompt.Text = "Start în " + Math.Ceiling(-next.Elapsed / 1000.0);
            explain.Text = "Pregătește-te! Grila se va deschide automat.";
        }
        else if (next.Phase == "finished")
        {
            heading.Text = labels[next.Level] + "   ·   Runda s-a încheiat";
            prompt.Text = next.Winner == api.Me ? "Ai câștigat!" : "A câștigat " + next.Winner;
            // time.Text was already updated above, so this shows the final recorded time.
            explain.Text = "Prima soluție corectă a fost înregistrată în " + time.Text + ". Alege un nivel pentru revanșă.";
            primary.Content = "Cere revanșa";
        }
        else if (next.Phase == "playing")
        {
            if (next.Puzzle.Length != 81) throw new InvalidDataException("Grilă invalidă.");
            // A draft already holding this round's Id keeps its digits, notes and undo history.
            if (draft.Id != next.Id) draft.Begin(next);
            // Starts on the first blank of the puzzle. If the puzzle has no blank, selected stays
            // -1 and PaintBoard does nothing.
            selected = Array.FindIndex(next.Puzzle, x => x == 0);
            notes = false;
            PaintBoard();
        }
    }

    /// <summary>
    /// Cells are peers if they share a row, a column, or a box. i / 27 picks the band of three rows
    /// and i % 9 / 3 picks the stack of three columns. For example, 40 (row 4, col 4) and 30 (row
    /// 3, col 3) both give band 1 and stack 1.
    /// </summary>
    static bool Related(int i, int j) => i / 9 == j / 9
        || i % 9 == j % 9 || i / 27 == j / 27 && i % 9 / 3 == j % 9 / 3;

    /// <summary>
    /// A filled cell conflicts when any peer holds the same digit. Blanks never conflict.
    /// </summary>
    bool Conflict(int i) => draft.Values[i] != 0 && Enumerable.Range(0, 81)
        .Any(j => j != i && draft.Values[i] == draft.Values[j] && Related(i, j));

    /// <summary>
    /// Repaints all 81 cells from the draft. It also counts conflicts and blanks for the status
    /// text and updates the tool buttons.
    /// </summary>
    void PaintBoard()
    {
        if (state?.Phase != "playing" || selected < 0) return;
        var puzzle = state.Puzzle;
        var fieldBrush = (Brush)Application.Current.Resources["Field"];
        var surfaceBrush = (Brush)Application.Current.Resources["Surface"];
        var dangerBrush = (Brush)Application.Current.Resources["Danger"];
        var dangerFieldBrush = UI.Paint(UI.Dark ? "#652A40" : "#FFE3EA");
        int conflicts = 0;
        for (var index = 0; index < 81; index++)
        {
            var value = draft.Values[index];
            var button = cells[index];
            var conflict = Conflict(index);
            var given = puzzle[index] != 0;
            if (conflict) conflicts++;
            // Colour priority: the selected cell first (red if it conflicts), then conflicts, then
            // cells with the same digit as the selected one, then peers of the selection, then the
            // plain surface.
            button.Background = index == selected ? (conflict ? UI.Paint("#AE2348") : UI.Accent)
                : conflict ? dangerFieldBrush : value != 0 && value == draft.Values[selected] ? UI.Tint
                : Related(index, selected) ? fieldBrush : surfaceBrush;
            button.Foreground = index == selected ? Brushes.White : conflict ? dangerBrush : given ? Foreground : UI.Link;
            button.FontWeight = given ? FontWeights.Bold : FontWeights.Medium;
            button.FontSize = 25;
            // A blank cell with notes shows a 3 × 3 grid of small digits, one slot per bit from 1
            // to 9.
            if (value == 0 && draft.Notes[index] != 0)
            {
                var mini = new UniformGrid { Columns = 3, Rows = 3, Width = 44, Height = 46 };
                for (var digit = 1; digit <= 9; digit++)
                {
                    var t = UI.T((draft.Notes[index] & (1 << digit)) == 0 ? "" : digit.ToString(), 11);
                    t.TextAlignment = TextAlignment.Center; mini.Children.Add(t);
                }
                button.Content = mini;
            }
            else button.Content = value == 0 ? "" : value.ToString();
            AutomationProperties.SetName(button, $"Rând {index / 9 + 1}, coloană {index % 9 + 1}, {(value == 0 ? "gol" : value.ToString())}");
        }
        var blanks = draft.Values.Count(x => x == 0);
        heading.Text = labels[state.Level] + "   ·   " + blanks + " căsuțe goale";
        help.Text = conflicts > 0 ? "Cifrele marcate se repetă. Corectează-le pentru a termina." : blanks == 0 ? "Verific soluția…" : "Completează grila. Ultima cifră trimite automat soluția.";
        pencil.Background = notes ? UI.Accent : Brushes.Transparent;
        pencil.Foreground = notes ? Brushes.White : Foreground;
        pencil.Content = notes ? "✓ Notițe" : "Notițe";
        undo.IsEnabled = draft.Undo.Count > 0;
        // Givens cannot be erased, so the erase button is disabled on them.
        erase.IsEnabled = puzzle[selected] == 0;
        for (var digit = 0; digit < 9; digit++)
            numbers[digit].Opacity = draft.Values.Count(x => x == digit + 1) == 9 ? .55 : 1;
    }

    void Undo()
    {
        // Restores the popped cell's previous value and notes together and moves the selection
        // back to that cell.
        if (state?.Phase != "playing" || sending || !draft.Undo.TryPop(out var old)) return;
        selected = old.Square; draft.Values[selected] = old.Before; draft.Notes[selected] = old.Notes;
        PaintBoard();
    }

    /// <summary>
    /// Writes digit n into the selected cell, or clears it when n is 0. Givens are rejected. Every
    /// accepted call pushes an undo entry first, even if nothing changes.
    /// </summary>
    void Input(int n)
    {
        if (sending || state?.Phase != "playing" || selected < 0 || state.Puzzle[selected] != 0) return;
        draft.Undo.Push((selected, draft.Values[selected], draft.Notes[selected]));
        // In notes mode a digit toggles its bit and clears any value in the cell. Erasing always
        // falls to the else branch, which clears both the value and the notes.
        if (notes && n != 0) { draft.Values[selected] = 0; draft.Notes[selected] ^= 1 << n; }
        else { draft.Values[selected] = n; draft.Notes[selected] = 0; }
        PaintBoard();
        // A full grid with no repeats submits automatically. The task is not awaited, and its own
        // flags guard against repeats.
        if (!draft.Values.Contains(0) && !Enumerable.Range(0, 81).Any(Conflict)) Submit();
    }

    async Task Submit()
    {
        // sending blocks a second submit and holds off polls until the server replies.
        if (sending || closed || state?.Phase != "playing") return;
        sending = true;
        try
        {
            // A copy of the values is sent so later edits cannot change the array in flight.
            var result = await api.Sudoku(peer, "sudoku-submit", state.Id, 1, [.. draft.Values]);
            if (!closed) Display(result);
        }
        catch (Exception error) { if (!closed) help.Text = error.Message + " Apasă Enter pentru a reîncerca."; }
        finally { sending = false; }
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        if (state?.Phase != "playing" || sending) return;
        // Keys are marked handled by default, and the final branch releases any key not used here.
        e.Handled = true;
        Key k = e.Key;
        // The digit keys follow D0 and NumPad0 in WPF's Key enum, so the offset from those is the digit.
        if (k is >= Key.D1 and <= Key.D9) Input(k - Key.D0);
        else if (k is >= Key.NumPad1 and <= Key.NumPad9) Input(k - Key.NumPad0);
        else if (k is Key.Delete or Key.Back or Key.D0 or Key.NumPad0) Input(0);
        else if (k == Key.N) { notes = !notes; PaintBoard(); }
        else if (k == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) Undo();
        else if (k == Key.Enter && !draft.Values.Contains(0)) Submit();
        else if (k is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            // Moves through the row-major index, so Left from column 0 goes to the end of the
            // previous row, and the clamp stops the selection at cells 0 and 80.
            int step = k == Key.Left ? -1 : k == Key.Right ? 1 : k == Key.Up ? -9 : 9;
            selected = Math.Clamp(selected + step, 0, 80); PaintBoard();
        }
        else e.Handled = false;
    }
}
