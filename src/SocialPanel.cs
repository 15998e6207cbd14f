/*
 * The social page of the main window: a strip of friends' moments above the list switcher, and a
 * page that shares the contact list's grid cell with the Feed (posts, likes, publishing) and
 * Watch Party (open parties, starting one with a picked clip and invited friends) tabs.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace LorviVex;

public sealed class SocialPanel
{
    readonly Main main;
    readonly Options prefs;
    readonly StackPanel body = new();
    string tab = "Feed";
    public readonly StackPanel Strip = UI.Row();
    public readonly FrameworkElement Page;
    /// <summary>The party window opened from the Watch Party tab, closed with the panel.</summary>
    public WatchWindow? partyWindow;

    public SocialPanel(Main owner, Options options, Grid home)
    {
        main = owner; prefs = options;
        Page = UI.Margin(UI.Card(UI.Scroll(UI.Margin(body, 14, 12, 14, 12)), 16), 10, 10, 10, 3);
        Page.Visibility = Visibility.Collapsed;
    }

    public bool Visible => Page.Visibility == Visibility.Visible;

    /// <summary>A wrapping text block, in the given colour when one is passed.</summary>
    public static TextBlock Wrap(string text, double size = 14, bool bold = false, string? color = null) => UI.T(text, size, bold, color, true);

    public void Hide() => Page.Visibility = Visibility.Collapsed;

    public void Close() { partyWindow?.Close(); partyWindow = null; Hide(); }

    public void SelectTab(string name) { tab = name; Page.Visibility = Visibility.Visible; Run(Fill); }

    /// <summary>Shows the friends' moments, newest first, in the strip.</summary>
    public void RefreshStories() => Run(async () => ShowStories((await main.Api.Social("social-feed")).Posts ?? []));

    void ShowStories(SocialPost[] posts)
    {
        Strip.Children.Clear();
        foreach (SocialPost p in posts.Where(p => p.Moment).Take(8))
            Strip.Children.Add(UI.Margin(UI.Btn(UI.T(p.Author, 12), () => main.OpenSocial("Feed")), 0, 0, 6, 8));
    }

    async Task Fill()
    {
        body.Children.Clear();
        if (tab == "Feed")
        {
            TextBox text = UI.Input("Ce faci azi?");
            CheckBox moment = new() { Content = "Moment" };
            // A picture chosen here goes with the next post, which then may have no text.
            byte[]? image = null;
            Button photo = UI.Btn("Poză", () => { });
            photo.Click += (_, _) => Run(async () =>
            {
                var picker = new OpenFileDialog { Filter = "Imagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
                if (picker.ShowDialog(main) == true) { image = await File.ReadAllBytesAsync(picker.FileName); photo.Content = "Poză ✓"; }
            });
            body.Children.Add(UI.Docked(text, (Dock.Right, UI.Margin(UI.Btn("Publică", () => Run(async () =>
            {
                string words = text.Text.ActiveText();
                if (words == "" && image == null) return;
                await main.Api.Publish(words, moment.IsChecked == true, image);
                await Fill();
            }), true), 8, 0, 0, 0)), (Dock.Right, UI.Margin(moment, 8, 0, 0, 0)), (Dock.Right, UI.Margin(photo, 8, 0, 0, 0))));
            // The one feed read fills both the page and the moments strip.
            SocialPost[] posts = (await main.Api.Social("social-feed")).Posts ?? [];
            ShowStories(posts);
            foreach (SocialPost p in posts)
            {
                Button like = UI.Btn((p.Liked ? "♥ " : "♡ ") + p.Likes, () => Run(async () => { await main.Api.Social("social-like", p.Id); await Fill(); }));
                StackPanel post = UI.Stack(UI.T(p.Author, 14, true), Wrap(p.Text), UI.Margin(like, 0, 6, 0, 0));
                if (p.Photo) post.Children.Insert(2, UI.Margin(new Image { Source = Client.ImageData(await main.Api.SocialPhoto(p.Id), 480), MaxHeight = 320 }, 0, 6, 0, 0));
                body.Children.Add(UI.Margin(post, 0, 14, 0, 0));
            }
            return;
        }
        body.Children.Add(UI.Btn("Pornește un Watch Party", () => Run(() =>
        {
            var picker = new ClipPicker(prefs, main.Api, false) { Owner = main };
            // The host invites any of the confirmed friends, or none, as the party starts.
            string[] friends = main.Data?.Contacts.Where(c => c.State == "ok").Select(c => c.Id).ToArray() ?? [];
            if (picker.ShowDialog() == true) main.PickPeople("Watch Party", "Invită prieteni", "Prietenii aleși primesc o invitație la vizionare.", "Pornește", friends, 0, friends.Length,
                async guests => Open((await main.Api.Social("watch-start", guests: guests, clip: ClipLink.Parse(picker.SelectedUrl))).Party));
            return Task.CompletedTask;
        }), true));
        foreach (PartyInfo p in (await main.Api.Social("watch-list")).Parties ?? [])
            body.Children.Add(UI.Margin(UI.Docked(UI.T($"{p.Host} • {p.Watching} privesc", 14), (Dock.Right, UI.Btn("Intră", () => Open(p)))), 0, 12, 0, 0));
    }

    void Open(PartyInfo? party)
    {
        if (party == null) return;
        partyWindow?.Close();
        partyWindow = new WatchWindow(prefs, main.Api, party) { Owner = main };
        partyWindow.Closed += (_, _) => partyWindow = null;
        partyWindow.Show();
    }

    async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception e) { MessageBox.Show(main, e.Message, "Social"); }
    }
}
