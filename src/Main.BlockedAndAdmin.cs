/*
 * Shows the accounts the user has blocked, builds the per-contact context menu, and runs the
 * administrator window for accounts and reports. Each list is rebuilt from a fresh server call,
 * and every action that changes server state reloads its list afterwards so the screen matches the
 * server. The administrator window shares one mode flag and one request counter between its tabs.
 * Because of that counter, only the latest load may redraw the window.
 */
using System.Net.Sockets;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Brushes = System.Windows.Media.Brushes;

namespace LorviVex;

public partial class Main : Shell
{
    /// <summary>
    /// Rebuilds the list from the server each time it runs; on an empty result a single note
    /// replaces the rows.
    /// </summary>
    async Task Blocked(Shell window, StackPanel list)
    {
        var identities = await Api.Blocked();
        list.Children.Clear();
        if (identities.Length == 0) list.Children.Add(Note("Nu ai blocat niciun cont."));
        foreach (var id in identities)
        {
            // The button is made with a no-op action and given an async Click handler instead, so
            // the unblock call can be awaited and its errors caught.
            var button = UI.Btn("Deblochează", () => { }, false);
            button.Click += async (_, _) =>
            {
                try
                {
                    await Api.Call("unblock", id);
                    // Calls this method again, so the row disappears only once the server reflects
                    // the unblock.
                    await Blocked(window, list);
                }
                catch (Exception ex)
                {
                    // The error is shown only while the owning window is still open, because a
                    // closed window cannot own the message box.
                    if (window.IsVisible) MessageBox.Show(window, ex.Message);
                }
            };
            list.Children.Add(UI.Margin(UI.Docked(UI.T(id, 15, true), (Dock.Right, button), (Dock.Right, UI.Btn("Raportează", () => Report(id), false))), 0, 6, 0, 6));
        }
    }
    /// <summary>
    /// Both ask for a reason; a blank or cancelled answer sends nothing.
    /// </summary>
    void Report(string id) { string? reason = Ask("Raportează " + id, "Motivul raportării"); if (!string.IsNullOrWhiteSpace(reason)) Change("report", id, reason); }
    void Block(string id) { string? reason = Ask("Blochează " + id, "Cauza blocării"); if (!string.IsNullOrWhiteSpace(reason)) Change("block", id, reason); }
    /// <summary>
    /// The last menu built by Context.
    /// </summary>
    ContextMenu? contextMenu;
    /// <summary>
    /// Only builds the menu and stores it in contextMenu; opening it is left to other code.
    /// </summary>
    void Context(Contact c)
    {
        var menu = new ContextMenu { Tag = "context" };
        // Adds an entry to the menu and wires a click only when an action is given; an entry
        // without an action acts as a label.
        MenuItem Item(string title, Action? action = null)
        {
            var item = new MenuItem { Header = UI.T(title, 13), Padding = new Thickness(7, 5, 10, 5) };
            if (action is not null) item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        Item("Deschide chat", () => Open(c.Id));
        Item("Vezi profil", () => ViewProfile(c.Id, this));
        Item("Sunet personalizat", () => ChooseSound(c.Id));
        Item("Apel audio", () => StartCall(c.Id, false));
        Item("Apel video", () => StartCall(c.Id, true));
        // Passes the target state: 0 removes an existing favorite and 1 adds it.
        Item(c.Favorite ? "Scoate din favorite" : "Marchează ca favorit", () => Change("favorite", c.Id, "", c.Favorite ? 0 : 1));
        foreach (var (title, kind) in new[] { ("Trimite sunet custom", "sunets/custom"), ("Trimite imagine prin sunet", "image/sunet") })
        {
            var item = new MenuItem { Header = UI.T(title, 13), Padding = new Thickness(7, 5, 10, 5) };
            item.Click += (_, _) => PlayWith(c.Id, kind);
            menu.Items.Add(item);
        }
        if (c.Flags.HasFlag(PeerFlags.Verified)) Item("Verificat Valraren");
        Item("Poreclă", () =>
        {
            var nick = Ask($"Poreclă pentru {c.Id}", "Lasă gol pentru a afișa ID-ul.", c.Nickname, 32);
            // A null answer skips the change, while an empty answer is sent so the ID is shown
            // again.
            if (nick is not null) Change("nickname", c.Id, nick, 0);
        });
        // Only user-made groups are offered as move targets; if none exist the submenu is left
        // out.
        var groups = Groups().Where(g => g.Id > 0).ToArray();
        if (groups.Length > 0)
        {
            var moveTo = new MenuItem { Header = UI.T("Grupează în…", 13, false), Padding = new Thickness(7, 5, 10, 5) };
            foreach (var g in groups)
            {
                var item = new MenuItem { Header = UI.T(g.Title, 13, false), Padding = new Thickness(7, 5, 10, 5) };
                item.Click += (_, _) => Change("move", c.Id, "", g.Id);
                moveTo.Items.Add(item);
            }
            menu.Items.Add(moveTo);
        }
        menu.Items.Add(new Separator());
        Item(c.Hidden ? "Afișează în listă" : "Ascunde din listă", () => ToggleVisibility(c));
        Item("Raportează contul", () => Report(c.Id));
        Item("Blochează contul", () => Block(c.Id));
        Item("Șterge chatul", () => Remove(c.Id));
        contextMenu = menu;
    }

sealed class AccountsWindow : Shell
{
    readonly Main main;
    readonly TextBox query = UI.Input(placeholder: "Caută...", height: 40);
    readonly Button users = UI.Btn("Conturi", () => { }, false);
    readonly Button issues = UI.Btn("Raportări", () => { }, false);
    readonly Button refresh = UI.Btn("Reîncarcă", () => { }, false);
    readonly Button backup = UI.Btn("Backup", () => { }, false);
    readonly DockPanel field;
    readonly StackPanel list = UI.Stack();
    readonly TextBlock note = Note("");
    /// <summary>
    /// Incremented by each load so that a slower, older response can tell it is stale.
    /// </summary>
    int request;
    /// <summary>
    /// True when the reports tab is shown; false shows the account search.
    /// </summary>
    bool reports;

    public AccountsWindow(Main owner) : base(owner.Pref, "Valraren — Administrare", 600, 800, 510, 480)
    {
        main = owner;
        Owner = owner;
        field = UI.Docked(query, (Dock.Left, UI.Margin(UI.Icon(Glyph.Search), 0, 0, 10, 0)));
        Title = "Valraren — Administrare";
        Width = 600; Height = 800; MinWidth = 510; MinHeight = 480;
        SetPage(UI.Page(UI.Stack(
            UI.T("Administrare", 36, true),
            UI.Margin(UI.Row(users, issues, refresh, backup), 0, 14, 0, 12),
            UI.Margin(field, 0, 0, 0, 12),
            UI.Margin(note, 0, 0, 0, 12),
            UI.Field(UI.Scroll(list)))));
        // Each tab sets the mode before loading; the calls are fire-and-forget and rely on Safe
        // for their errors.
        users.Click += (_, _) => { reports = false; _ = Safe(Load); };
        issues.Click += (_, _) => { reports = true; _ = Safe(Load); };
        refresh.Click += (_, _) => _ = Safe(Load);
        backup.Click += (_, _) => _ = Safe(Backup);
        Loaded += (_, _) => _ = Safe(Load);
    }

    /// <summary>
    /// Runs an action and reports its failure in a message box, but only while this window is
    /// visible.
    /// </summary>
    async Task Safe(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { if (IsVisible) MessageBox.Show(this, ex.Message); }
    }

    async Task Backup()
    {
        // The server returns the name of the backup it made, which is shown to the user.
        var name = await main.Api.Backup();
        if (IsVisible) MessageBox.Show(this, "Copie verificată pe server în Backups\\" + name);
    }

    async Task Load()
    {
        // For example, a search starts load 1 and a tab click then starts load 2; when load 1
        // returns, seq is 1 but request is 2, so its result is dropped.
        var seq = ++request;
        // Reports mode sends an empty query, so the search text has no effect on the report list.
        var result = await main.Api.AdminList(reports ? "" : query.Text.Trim());
        if (seq != request || !IsVisible) return;
        users.Background = reports ? Brushes.Transparent : UI.Tint;
        issues.Background = reports ? UI.Tint : Brushes.Transparent;
        field.Visibility = reports ? Visibility.Collapsed : Visibility.Visible;
        // The report count comes from every response, so the tab label stays current in both
        // modes.
        issues.Content = "Raportări • " + result.Issues.Length;
        list.Children.Clear();
        note.Text = reports ? "Raportări deschise, cele mai recente primele (max. 200)."
            : "Conturi afișate • " + result.Users.Length + " (max. 200)";
        if (reports)
        {
            if (result.Issues.Length == 0) list.Children.Add(Note("Nu există raportări deschise."));
            foreach (var report in result.Issues)
            {
                var open = UI.Btn("Vezi contul", () =>
                {
                    // Switches to accounts mode and searches for the reported account.
                    reports = false;
                    query.Text = report.Peer;
                    _ = Safe(Load);
                });
                var resolve = UI.Btn("Marchează rezolvat", () => _ = Safe(async () =>
                {
                    // Sends the report ID and then reloads, so the resolved report leaves the
                    // list.
                    await main.Api.Call("admin-resolve", "", "", report.Id);
                    await Load();
                }));
                // The stamp is read as Unix seconds and shown in local time.
                var date = DateTimeOffset.FromUnixTimeSeconds(report.Stamp).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                var content = UI.Stack(
                    UI.T("Cont raportat • " + report.Peer, 16, true),
                    Note(report.Reporter + "   ·   " + date),
                    UI.Margin(Note(report.Reason), 0, 12, 0, 10),
                    UI.Row(open, resolve));
                list.Children.Add(UI.Margin(UI.Card(UI.Margin(content, 15, 14, 15, 12)), 0, 0, 0, 9));
            }
        }
        else
            foreach (var user in result.Users)
            {
                var toggle = UI.Btn(user.Suspended ? "Reactivează" : "Suspendă", () => { });
                // Administrators get no suspend button.
                toggle.Visibility = user.Admin ? Visibility.Collapsed : Visibility.Visible;
                toggle.Foreground = UI.Paint(user.Suspended ? "#086657" : "#B12143");
                toggle.Click += (_, _) =>
                {
                    // The button asks for confirmation; only a Yes answer sends the request.
                    if (MessageBox.Show(this, (user.Suspended ? "Reactivezi " : "Suspendarea închide sesiunile active. Suspendăm ") + user.Id + "?", "Administrare", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    _ = Safe(async () =>
                    {
                        // The action is chosen from the state captured when the row was drawn; the
                        // reload that follows redraws the row with its new state.
                        await main.Api.Call(user.Suspended ? "admin-activate" : "admin-suspend", user.Id);
                        await Load();
                    });
                };
                var content = UI.Docked(UI.Stack(UI.T(user.Id, 15, true),
                    Note(user.Admin ? "Administrator" : user.Suspended ? "Suspendat" : "Activ")), (Dock.Right, toggle));
                list.Children.Add(UI.Margin(UI.Card(UI.Margin(content, 15, 10, 10, 10)), 0, 0, 0, 7));
            }
    }
}
}
/// <summary>
/// Segoe MDL2 Assets glyphs for UI.Icon.
/// </summary>
public static class Glyph { public const string Search = "\uE721"; }
