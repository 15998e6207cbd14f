/*
 * Account dialog handlers for the main window: turning two-step verification on or off, confirming
 * an email address, building menu entries and choosing group-call members. ToggleTwoStep and
 * RequestMailCode await Api.Factor and then check that the dialog is still visible before touching
 * it, since the user may close it during the wait. Each step replaces the previous screen by
 * clearing the body panel and adding a new stack. Group calls use the dialing flag so another call
 * cannot start while one is being placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LorviVex;

public partial class Main : Shell
{
    /// <summary>
    /// With otpOn true, the code and password go straight to the disable request. Otherwise
    /// enrolment runs in two steps: "begin" returns a secret to show, then "confirm" checks the app
    /// code and returns the backup code.
    /// </summary>
    async Task ToggleTwoStep(bool otpOn, TextBox otp, PasswordBox password, Shell d, Panel body, Func<Func<Task>, Task> run)
    {
        if (otpOn)
        {
            await Api.Factor("disable", otp.Text.Trim(), password.Password);
            if (d.IsVisible)
            {
                MessageBox.Show(d, "Verificarea în doi pași a fost dezactivată.");
                d.Close();
            }
            return;
        }
        var start = await Api.Factor("begin", "", password.Password);
        var secret = start.GetProperty("secret").GetString()!;
        if (!d.IsVisible) return;
        // The password is only needed for "begin"; the confirm request sends an empty one.
        password.Clear();
        using var generator = new QRCoder.QRCodeGenerator();
        // Standard TOTP URI that authenticator apps read: SHA1, 6 digits, 30-second period, with
        // the account name escaped.
        using var data = generator.CreateQrCode("otpauth://totp/Valraren:" + Uri.EscapeDataString(Api.Me!) + "?secret=" + secret + "&issuer=Valraren&algorithm=SHA1&digits=6&period=30", QRCoder.QRCodeGenerator.ECCLevel.M);
        using var qr = new QRCoder.PngByteQRCode(data);
        var image = new Image { Source = Client.ImageData(qr.GetGraphic(6, true), 330), Width = 205, Height = 205 };
        var key = new TextBox { IsReadOnly = true, Text = secret, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 13 };
        // Starts with an empty action because its real handler is attached after the layout is
        // built.
        var activate = UI.Btn("Activează și generează codul de rezervă", () => { }, true);
        body.Children.Clear();
        body.Children.Add(UI.Stack(
            UI.T("Adaugă contul în aplicație", 18, true),
            UI.Margin(Note("Scanează codul QR sau introdu cheia manual. Nu distribui această cheie."), 0, 7, 0, 5),
            image,
            key,
            UI.Margin(UI.T("Codul din aplicație", 13, true), 0, 10, 0, 6),
            otp,
            UI.Margin(activate, 0, 12, 0, 0)));
        activate.Click += async (_, _) => await run(async () => {
            // Disabled while the request runs to block a double submit; finally turns it back on
            // even if confirm throws.
            activate.IsEnabled = false;
            try {
                var confirmed = await Api.Factor("confirm", otp.Text.Trim(), "");
                var rescue = confirmed.GetProperty("rescue").GetString()!;
                if (!d.IsVisible) return;
                var box = new TextBox { IsReadOnly = true, Text = rescue, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 13 };
                body.Children.Clear();
                body.Children.Add(UI.Stack(
                    UI.T("Verificare activată", 20, true),
                    UI.Margin(Note("Celelalte sesiuni s-au închis. Salvează codul de rezervă într-un loc sigur. Îl poți folosi o dată pentru resetarea parolei și dezactivarea verificării. Acesta înlocuiește orice cod de rezervă anterior."), 0, 12, 0, 16),
                    box,
                    UI.Margin(UI.Btn("Am salvat codul", d.Close, true), 0, 15, 0, 0)));
            } finally {
                activate.IsEnabled = true;
            }
        });
    }

    /// <summary>
    /// Sends the new address with the current password, then shows the code-entry screen using the
    /// verify box and confirm button supplied by the caller.
    /// </summary>
    async Task RequestMailCode(TextBox email, PasswordBox password, Shell d, Panel body, TextBox verify, Button mailConfirm)
    {
        await Api.Factor("email", email.Text.Trim(), password.Password);
        if (!d.IsVisible) return;
        password.Clear();
        body.Children.Clear();
        body.Children.Add(UI.Stack(
            UI.T("Confirmă adresa", 19, true),
            UI.Margin(Note("Introdu codul de opt cifre primit prin e-mail. Expiră după 10 minute."), 0, 10, 0, 10),
            verify,
            UI.Margin(mailConfirm, 0, 12, 0, 0)));
    }

    static void AddMenuItem(ContextMenu menu, string text, Action action)
    {
        var item = new MenuItem { Header = text, Padding = new Thickness(9, 6, 12, 6) };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Each menu action first restores the windows, then opens its feature.
    /// </summary>
    void MenuReconnect() { RestoreWindows(); Reconnect(); }

    void MenuStatus() { RestoreWindows(); StatusMenu(); }

    void MenuPreferences() { RestoreWindows(); Preferences(); }

    static void AcceptDialog(Shell d) => d.DialogResult = true;

    static void FocusPassword(PasswordBox pass) => pass.Focus();

    /// <summary>
    /// Up to three contacts may be picked, so the user makes four. Example: 3 checked gives "4 /
    /// 4", start enabled and unchecked boxes disabled. 0 checked gives "1 / 4" with start disabled.
    /// </summary>
    static void GroupCallUpdate(Dictionary<string, CheckBox> choices, Button start)
    {
        var count = choices.Values.Count(x => x.IsChecked == true);
        start.IsEnabled = count > 0 && count <= 3;
        start.Content = "Pornește apelul  •  " + (count + 1) + " / 4";
        foreach (var choice in choices.Values)
            choice.IsEnabled = count < 3 || choice.IsChecked == true;
    }

    bool IsOther(string id) => id != Api.Me;

    void GroupCallStart(Dictionary<string, CheckBox> choices, Shell d, Room room, bool video)
    {
        // Refuses quietly, leaving the dialog open, if a call exists, one is being dialed or the
        // window is closing.
        if (ActiveCall is not null || dialing || closed) return;
        var ids = choices.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToArray();
        d.Close();
        Guard(async () =>
        {
            dialing = true;
            try
            {
                await Api.DialGroup(room.Id, video, ids);
                await Refresh();
            }
            finally
            {
                dialing = false;
            }
        });
    }

    /// <summary>
    /// async void so it can be called without awaiting. Errors are caught here and shown only while
    /// the dialog is open.
    /// </summary>
    static async void RunInDialog(Shell d, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            if (d.IsVisible) MessageBox.Show(d, ex.Message);
        }
    }
}
