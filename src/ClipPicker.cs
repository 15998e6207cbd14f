/*
 * Runs a modal clip picker that searches YouTube or TikTok in a private, locked-down embedded
 * browser and returns the chosen link through SelectedUrl with DialogResult true. Browser
 * navigation events feed SetSelection, which keeps SelectedUrl, the choose button and the hint in
 * step with the page shown. The field onTikTok holds the active provider. Search switches it and drives
 * navigation, but navigation only takes effect once Window_Loaded has finished creating the browser
 * core. OpenAccount opens a child window for the same provider that can import clip lists into
 * api.Libraries or accept a pasted link, and a pick there also closes the picker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace LorviVex;
internal sealed class ClipPicker : Shell
{
    private readonly Client api;
    internal readonly Button account;
    internal const string TikTokLogin = "https://www.tiktok.com/login";

    private readonly TextBox query;
    private readonly Button youtube, tiktok, search;
    private readonly TextBlock hint;
    private readonly Button back;
    internal readonly Microsoft.Web.WebView2.Wpf.WebView2 browser;
    internal readonly Button choose;
    /// <summary>
    /// onTikTok is true while TikTok is the active provider. closed is set once the window has closed, so
    /// late browser callbacks and pending awaits stop touching the UI.
    /// </summary>
    private bool onTikTok, closed;

    /// <summary>
    /// Search, back and choose start disabled; the first Search only sets the provider and hint,
    /// and Window_Loaded repeats it once the browser exists.
    /// </summary>
    internal ClipPicker(Options prefs, Client client, bool useTikTok) : base(prefs, "Watch Party   •   Alege clipul", 980, 720, 560, 480)
    {
        api = client;
        youtube = UI.Btn("YouTube", delegate { }); youtube.Click += YouTubeClick;
        tiktok = UI.Btn("TikTok", delegate { }); tiktok.Click += TikTokClick;
        query = new() { Height = 36, MaxLength = 300, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Caută sau lipește linkul unui clip" };
        query.KeyDown += SearchKey;
        search = UI.Btn("Caută", delegate { }, true); search.Click += SearchClick; search.IsEnabled = false;
        account = UI.Btn("", delegate { }); account.Click += AccountClick;
        back = UI.Btn("Înapoi", delegate { }); back.Click += BackClick; back.IsEnabled = false;
        choose = UI.Btn("Alege clipul", delegate { }, true); choose.Click += ChooseClick; choose.IsEnabled = false;
        hint = UI.T("", 13, false);
        hint.TextWrapping = TextWrapping.Wrap; hint.VerticalAlignment = VerticalAlignment.Center;
        browser = new();
        var top = UI.Docked(UI.Margin(query, 8, 0, 8, 0), (Dock.Left, UI.Row(youtube, UI.Margin(tiktok, 4, 0, 0, 0))), (Dock.Right, UI.Row(search, UI.Margin(account, 6, 0, 0, 0))));
        var bottom = UI.Docked(UI.Margin(hint, 10, 0, 10, 0), (Dock.Left, back), (Dock.Right, UI.Row(choose, UI.Margin(UI.Btn("Anulează", CancelClick), 6, 0, 0, 0))));
        SetPage(UI.Margin(UI.Docked(UI.Card(browser, 10), (Dock.Top, UI.Margin(top, 0, 0, 0, 10)), (Dock.Bottom, UI.Margin(bottom, 0, 10, 0, 0))), 14, 12, 14, 12));
        Loaded += Window_Loaded;
        Closed += Window_Closed;
        Search(useTikTok, "");
    }

    /// <summary>
    /// Clears the search text and the selection, then sends the embedded browser to the TikTok
    /// login page. Before the browser core exists, the navigation does nothing.
    /// </summary>
    internal void LoginTikTok()
    {
        query.Clear();
        SetSelection("");
        browser.CoreWebView2?.Navigate(TikTokLogin);
    }

    private void OpenAccount()
    {
        // The provider is captured once, so the child window stays on the provider that was active
        // when it opened, even if the picker switches later.
        bool isTikTok = onTikTok;
        string name = isTikTok ? "TikTok" : "YouTube";
        Shell details = new(Pref, "Watch Party   •   Cont " + name, 490, 535, 375, 390) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        using CancellationTokenSource lifetime = new();
        // Closing the child cancels lifetime, which aborts the provider lookup and, through the
        // linked timeouts, any running import or Google sign-in. The dialog is modal, so this
        // happens before lifetime is disposed when the method returns.
        details.Closed += delegate { lifetime.Cancel(); };
        TextBlock info = SocialPanel.Wrap("Verific opțiunile serverului…", 13, false);
        // Stays hidden until the server reports an import id for this provider. Its click handler
        // is attached in the Loaded handler.
        Button connect = UI.Btn("Importă din " + name, delegate { }, true);
        connect.Visibility = Visibility.Collapsed;
        StackPanel clips = UI.Stack();
        // Rebuilds the imported list from api.Libraries[name], and with no entry the panel stays
        // empty. Clearing removes the entry and redraws. Each button shows the clip title, or the
        // URL when the title is blank.
        void ShowLibrary()
        {
            clips.Children.Clear();
            if (!api.Libraries.TryGetValue(name, out VideoChoice[] library)) return;
            clips.Children.Add(UI.Docked(UI.Margin(UI.T("Clipurile mele (" + library.Length + ")", 16, true), 0, 7, 0, 0), (Dock.Right, UI.Btn("Șterge lista", delegate { api.Libraries.Remove(name); ShowLibrary(); }))));
            foreach (VideoChoice v in library) clips.Children.Add(UI.Margin(UI.Btn(SocialPanel.Wrap(string.IsNullOrWhiteSpace(v.Title) ? v.Url : v.Title, 15), delegate { TryUseClip(v.Url); }), 0, 5, 0, 0));
        }
        TextBox link = new() { Height = 36, MaxLength = 2048, ToolTip = "Lipește linkul unui clip public" };
        TextBlock error = SocialPanel.Wrap("", 13, false, "#C64966");
        // Accepts a link only when ClipLink.Parse yields this window's provider prefix, so a
        // TikTok link is rejected in the YouTube window. On success it sets the picker's
        // SelectedUrl and closes the child with true, which then makes the picker close with true
        // as well.
        void TryUseClip(string url)
        {
            if (!ClipLink.Parse(url).StartsWith(isTikTok ? "tt:" : "yt:")) { error.Text = "Introdu adresa completă a unui clip " + name + "."; return; }
            SelectedUrl = url.Trim();
            details.DialogResult = true;
        }
        ShowLibrary();
        StackPanel likedSection = UI.Stack();
        // The liked-clips section appears only for YouTube, and only when a Google desktop OAuth
        // config file already exists as the window opens.
        if (!isTikTok && File.Exists(GoogleDesktop.ConfigPath))
        {
            TextBlock status = SocialPanel.Wrap("");
            // Liked clips are stored under their own key, apart from the server import stored
            // under the provider name.
            const string key = "YouTubeLiked";
            StackPanel likedList = UI.Stack();
            Button login = UI.Btn("Conectează YouTube", delegate { }, true);
            Button config = UI.Btn("Alege fișierul OAuth Desktop", delegate { });
            // Redraws the liked section from api.Libraries. Login is enabled only while the config
            // file exists, and with no stored list only the setup or consent hint is shown.
            void RefreshLiked()
            {
                likedList.Children.Clear();
                login.IsEnabled = File.Exists(GoogleDesktop.ConfigPath);
                if (!api.Libraries.TryGetValue(key, out VideoChoice[] liked))
                {
                    status.Text = login.IsEnabled ? "Google va cere acces de citire. Vei vedea aici până la 50 de clipuri apreciate, publice și compatibile." : "Configurare necesară o singură dată pe acest PC. Selectează fișierul JSON pentru aplicația desktop din Google Cloud.";
                    return;
                }
                status.Text = "YouTube conectat   •   " + liked.Length + " clipuri apreciate compatibile. Lista se păstrează în această sesiune.";
                login.Content = "Actualizează sau schimbă contul";
                likedList.Children.Add(UI.Btn("Șterge lista locală", delegate { api.Libraries.Remove(key); login.Content = "Conectează YouTube"; RefreshLiked(); }));
                foreach (VideoChoice clip in liked) likedList.Children.Add(UI.Margin(UI.Btn(SocialPanel.Wrap(clip.Title, 15), delegate { TryUseClip(clip.Url); }), 0, 4, 0, 0));
            }
            // GoogleDesktop.Read runs first, so an unreadable file throws into the catch before
            // anything is copied. Picking the config file itself skips the copy, and declining to
            // replace an existing config leaves everything unchanged.
            config.Click += delegate
            {
                OpenFileDialog dialog = new() { Filter = "Google OAuth Desktop (*.json)|*.json" };
                if (dialog.ShowDialog(details) != true) return;
                try
                {
                    GoogleDesktop.Read(dialog.FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(GoogleDesktop.ConfigPath)!);
                    if (!dialog.FileName.Equals(GoogleDesktop.ConfigPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(GoogleDesktop.ConfigPath) && MessageBox.Show(details, "Înlocuiești configurarea Google pe acest PC?", "Valraren!", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                        File.Copy(dialog.FileName, GoogleDesktop.ConfigPath, true);
                    }
                    RefreshLiked();
                }
                catch { status.Text = "Fișier invalid. Alege fișierul JSON descărcat pentru un client OAuth de tip Desktop app."; }
            };
            // Both buttons stay disabled during sign-in, which is limited to four minutes and also
            // ends when the child window closes.
            login.Click += async delegate
            {
                login.IsEnabled = config.IsEnabled = false;
                status.Text = "Alege contul în browser și aprobă accesul. Revino aici când ai terminat.";
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromMinutes(4));
                try
                {
                    VideoChoice[] liked = await GoogleDesktop.Read(GoogleDesktop.ConfigPath).Connect(timeout.Token);
                    // Results that arrive after the window has closed are dropped. Activate brings
                    // the window forward again after the user worked in the external browser.
                    if (!details.IsVisible) return;
                    api.Libraries[key] = liked;
                    RefreshLiked();
                    details.Activate();
                }
                catch (Exception ex) { status.Text = ex is OperationCanceledException ? "Autorizarea a expirat. Încearcă din nou." : ex.Message; }
                finally { login.IsEnabled = config.IsEnabled = true; }
            };
            RefreshLiked();
            likedSection.Children.Add(UI.Margin(UI.Card(UI.Margin(UI.Stack(UI.T("Clipuri apreciate", 17, true), UI.Margin(status, 0, 6, 0, 8), login, config, likedList), 12, 12, 12, 12)), 0, 10, 0, 12));
        }
        // For TikTok this sends the picker's own private browser to the login page and closes only
        // the child, so the picker stays open. For YouTube it opens the subscriptions feed in the
        // system browser, disposes the returned process object and focuses the link box for
        // pasting.
        Button providerPage = UI.Btn(isTikTok ? "Conectare TikTok prin QR" : "Abonamente în browser", delegate
        {
            try
            {
                if (isTikTok)
                {
                    LoginTikTok();
                    details.Close();
                }
                else
                    using (Process.Start(new ProcessStartInfo("https://www.youtube.com/feed/subscriptions") { UseShellExecute = true }))
                        link.Focus();
            }
            catch (Exception) { error.Text = "Nu am putut deschide pagina de conectare."; }
        }, isTikTok);
        // The TikTok login needs the embedded browser core, so the button is disabled while it
        // does not exist.
        providerPage.IsEnabled = !isTikTok || browser.CoreWebView2 != null;
        StackPanel page = UI.Stack(
            UI.T("Cont " + name, 22, true),
            likedSection,
            UI.Margin(SocialPanel.Wrap(isTikTok ? "Alege „Use QR code” pe TikTok și scanează codul cu telefonul. Sesiunea privată se încheie când închizi selectorul." : "Poți și să alegi manual un link din browser. Această opțiune nu conectează contul la Valraren!", 14), 0, 6, 0, 13),
            providerPage,
            UI.Margin(UI.T("Link " + name, 13, true), 0, 15, 0, 5),
            UI.Docked(link, (Dock.Right, UI.Margin(UI.Btn("Alege clipul", delegate { TryUseClip(link.Text); }), 6, 0, 0, 0))),
            error,
            UI.Margin(UI.Card(UI.Margin(UI.Stack(UI.T("Clipurile publicate de mine", 16, true), UI.Margin(info, 0, 6, 0, 8), connect), 14, 12, 14, 12)), 0, 14, 0, 10),
            clips
        );
        details.SetPage(
            UI.Margin(UI.Docked(UI.Scroll(page), (Dock.Bottom, UI.Margin(UI.Btn("Înapoi la căutare", delegate { details.Close(); }), 0, 8, 0, 0))), 18, 16, 18, 14));
        // Asks the server for this provider's import id once the window loads. A failed lookup
        // after closing just returns; any other failure leaves id null, which shows the
        // not-configured text.
        details.Loaded += async delegate
        {
            string id = null;
            try
            {
                Client.Providers providers = await api.VideoProviders(lifetime.Token);
                id = isTikTok ? providers.Tiktok : providers.Youtube;
            }
            catch (Exception) { if (lifetime.IsCancellationRequested) return; }
            if (string.IsNullOrWhiteSpace(id)) { info.Text = "Importul clipurilor publicate nu este configurat pe server."; return; }
            info.Text = "Autorizează citirea în browser. Lista rămâne în această sesiune Valraren! Doar clipul ales ajunge la prieteni.";
            connect.Visibility = Visibility.Visible;
            // Import needs explicit consent naming the server, then runs under a three-minute
            // timeout linked to the window lifetime.
            connect.Click += async delegate
            {
                if (MessageBox.Show(details, "Serverul " + api.VideoServer + " va primi autorizarea de citire pentru " + name + ". Continuă doar dacă ai încredere în acest server.", "Autorizezi importul?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                connect.IsEnabled = false;
                info.Text = "Finalizează conectarea în browser…";
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromMinutes(3));
                try
                {
                    // Keeps at most 50 clips, dropping nulls, blank URLs and links that do not
                    // parse to this provider.
                    VideoChoice[] clips = (await api.ImportVideos(name, id, timeout.Token))
                        .Where(v => v != null && !string.IsNullOrWhiteSpace(v.Url) && ClipLink.Parse(v.Url).StartsWith(isTikTok ? "tt:" : "yt:")).Take(50).ToArray();
                    // The timeout is linked to lifetime, so this also discards results when the
                    // window closed during the import.
                    if (timeout.IsCancellationRequested) return;
                    api.Libraries[name] = clips;
                    ShowLibrary();
                    info.Text = clips.Length == 0 ? "Conectare reușită. Nu am găsit clipuri publice." : "Am importat " + clips.Length + " clipuri publice.";
                }
                catch (Exception ex) { info.Text = ex is OperationCanceledException ? "Autorizarea a expirat." : ex.Message; }
                finally { connect.IsEnabled = true; }
            };
        };
        // Only TryUseClip sets the child's result to true, so the picker closes with SelectedUrl
        // already set.
        if (details.ShowDialog() == true) DialogResult = true;
    }

    /// <summary>
    /// Holds the chosen link, and SetSelection keeps it empty unless ClipLink.Parse accepts the
    /// URL.
    /// </summary>
    internal string SelectedUrl { get; private set; }

    internal static string ResultsUrl(bool onTikTok, string text)
    {
        string q = Uri.EscapeDataString(text.Trim());
        return onTikTok ? "https://www.tiktok.com/" + (q == "" ? "explore" : "search?q=" + q) : "https://www.youtube.com/" + (q == "" ? "" : "results?search_query=" + q);
    }

    private static bool Allowed(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || u.Scheme != "https" || 
            !u.IsDefaultPort || u.UserInfo != "") return false;
        return u.Host is "www.youtube.com" or "m.youtube.com" or "youtube.com" or "youtu.be" or "consent.youtube.com" or "consent.google.com" or "www.tiktok.com" or "tiktok.com" or "m.tiktok.com";
    }

    /// <summary>
    /// Switches the provider, highlights only the active provider button and navigates. Text that
    /// already parses as a clip link opens directly, and anything else goes through ResultsUrl.
    /// Window_Loaded calls this again once the browser exists, because earlier navigations are
    /// no-ops.
    /// </summary>
    internal void Search(bool useTikTok, string text)
    {
        onTikTok = useTikTok;
        account.Content = onTikTok ? "Cont TikTok" : "Cont YouTube";
        query.Text = text;
        SetSelection("");
        foreach (Button b in new[] { youtube, tiktok })
        {
            bool on = b == (onTikTok ? tiktok : youtube);
            b.Background = on ? UI.Accent : Brushes.Transparent;
            b.Foreground = on ? Brushes.White : Foreground;
        }
        if (ClipLink.Parse(text) != "") browser.CoreWebView2?.Navigate(text.Trim()); else browser.CoreWebView2?.Navigate(ResultsUrl(onTikTok, text));
    }

    private void SetSelection(string url)
    {
        // Browser events can still arrive after the window has closed, and they are ignored here.
        if (closed) return;
        string parsed = ClipLink.Parse(url);
        SelectedUrl = parsed == "" ? "" : url;
        choose.IsEnabled = parsed != "";
        hint.Text = parsed == "" ? "Deschide un rezultat, apoi apasă „Alege clipul”." : "Clip " + (parsed.StartsWith("yt:") ? "YouTube" : "TikTok") + " selectat. Confirmă pentru a-l folosi.";
    }

    private async void Window_Loaded(object s, RoutedEventArgs e)
    {
        Microsoft.Web.WebView2.Core.CoreWebView2Environment environment;
        Microsoft.Web.WebView2.Core.CoreWebView2ControllerOptions options;
        try
        {
            // The user data folder sits under Options.Folder. Each await is followed by a closed
            // check because the window may close while WebView2 starts.
            environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, System.IO.Path.Combine(Options.Folder, "VideoSearch"));
            if (closed) return;
            options = environment.CreateCoreWebView2ControllerOptions();
            // A random profile name and InPrivate mode give each picker a fresh browsing state, so
            // cookies and logins are not kept between openings.
            options.ProfileName = "watch" + Guid.NewGuid().ToString("N");
            options.IsInPrivateModeEnabled = true;
            await browser.EnsureCoreWebView2Async(environment, options);
            if (closed) return;
            var core = browser.CoreWebView2;
            // Autofill, password saving, dev tools, host objects and web messages are turned off,
            // audio is muted, every permission request is denied and every download is cancelled.
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.IsMuted = true;
            core.PermissionRequested += (_, e) => e.State = Microsoft.Web.WebView2.Core
                .CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            // Google account pages are blocked with a hint to use the account window, and any
            // other URL failing Allowed is blocked too. Allowed navigations clear the selection
            // until the new page reports its address.
            core.NavigationStarting += (_, e) =>
            {
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri u) && u.Host == "accounts.google.com")
                {
                    e.Cancel = true;
                    hint.Text = "Pentru Google, apasă „Cont YouTube” și conectează-te în browser.";
                    return;
                }
                if (!Allowed(e.Uri))
                {
                    e.Cancel = true;
                    hint.Text = "Alege un clip public de pe YouTube sau TikTok.";
                    return;
                }
                SetSelection("");
            };
            // Every popup is marked handled, so no new window opens. Only user-initiated, allowed
            // popups count: a clip link becomes the selection without navigating, and other links
            // load in place.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (!e.IsUserInitiated || !Allowed(e.Uri)) return;
                if (ClipLink.Parse(e.Uri) != "") SetSelection(e.Uri);
                else core.Navigate(e.Uri);
            };
            // Updates the selection whenever the browser's address changes, not only when a
            // navigation completes.
            core.SourceChanged += (_, _) => SetSelection(core.Source);
            core.HistoryChanged += (_, _) => back.IsEnabled = core.CanGoBack;
            // A canceled status is expected when NavigationStarting cancels a navigation, so only
            // other failures show the reload hint.
            core.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess) SetSelection(core.Source);
                else if (e.WebErrorStatus != Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled)
                    hint.Text = "Pagina nu s-a încărcat. Reîncearcă.";
            };
            // Search stays disabled until this point. The first search uses the provider and text
            // set before the browser was ready.
            search.IsEnabled = true;
            Search(onTikTok, query.Text);
            query.Focus();
        }
        catch (Exception ex)
        {
            // Any setup failure leaves search disabled and shows the error message, unless the
            // window is already closed.
            if (!closed)
                hint.Text = "Căutare indisponibilă. " + ex.Message;
        }
    }

    private void AccountClick(object s, RoutedEventArgs e) => OpenAccount();
    private void CancelClick() => Close();
    private void BackClick(object s, RoutedEventArgs e) { if (browser.CanGoBack) browser.GoBack(); }
    private void YouTubeClick(object s, RoutedEventArgs e) => Search(false, query.Text);
    private void TikTokClick(object s, RoutedEventArgs e) => Search(true, query.Text);
    private void SearchClick(object s, RoutedEventArgs e) => Search(onTikTok, query.Text);
    /// <summary>
    /// Enter runs the search and is marked handled so the key is not processed further.
    /// </summary>
    private void SearchKey(object s, KeyEventArgs e)
    { if (e.Key == Key.Enter) { e.Handled = true; Search(onTikTok, query.Text); } }
    /// <summary>
    /// Closes with true only when the current selection still parses as a clip.
    /// </summary>
    private void ChooseClick(object s, RoutedEventArgs e)
    { if (ClipLink.Parse(SelectedUrl) != "") DialogResult = true; }

    /// <summary>
    /// closed is set before the browser is disposed, so pending callbacks and awaits see it and
    /// stop.
    /// </summary>
    private void Window_Closed(object s, EventArgs e)
    {
        closed = true;
        browser.Dispose();
    }
}
