/*
 * Builds a borderless window whose own title bar holds a logo, the caption and a row of minimize,
 * maximize and close buttons, docked above a body area. The constructor keeps the requested size
 * inside the screen work area and sets up the chrome, theme styles and bar. Subclasses show pages
 * through View, which fades and slides them in only when Pref.Motion is set. Restore moves the
 * window to a saved point, and Guard and Save send exceptions to Error. Ask opens a small child
 * Shell as a modal dialog and returns the text the user typed.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;

namespace LorviVex;

public class Shell : Window
{
    /// <summary>
    /// CaptionHeight 40 lets the user drag the window by its top 40 pixels. Aero caption buttons
    /// are off because the bar supplies its own buttons.
    /// </summary>
    protected readonly WindowChrome chrome = new()
    {
        CaptionHeight = 40,
        ResizeBorderThickness = new Thickness(6),
        GlassFrameThickness = new Thickness(0),
        CornerRadius = new CornerRadius(14),
        UseAeroCaptionButtons = false
    };

    protected readonly Options Pref;
    protected readonly Border Body = UI.Card(null, 0, UI.Paint("#F6F5FA"));
    protected readonly StackPanel Tools = UI.Row();
    protected readonly TextBlock Caption;
    internal readonly Image TitleLogo = UI.Logo(22);

    public Shell(Options prefs, string name, double w, double h,
                 double minw = 340, double minh = 460)
    {
        Pref = prefs;
        Title = name;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        Foreground = UI.Paint("#28243B");
        MinWidth = minw;
        MinHeight = minh;
        // Math.Clamp throws when min exceeds max, so Math.Max keeps the upper bound at least minw.
        // With minw 340, a request of 1200 and a work area 1000 wide, the width is 1000.
        Width = Math.Clamp(w, minw, Math.Max(minw, SystemParameters.WorkArea.Width));
        Height = Math.Clamp(h, minh, Math.Max(minh, SystemParameters.WorkArea.Height));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        Icon = UI.Mark();
        UI.Style(this, ForegroundProperty, "Ink");
        UI.Style(this, BackgroundProperty, "Paper");
        UI.Style(Body, BackgroundProperty, "Paper");
        WindowChrome.SetWindowChrome(this, chrome);

        Caption = UI.T(name, 13, true, "#FFFFFF");
        var min = UI.Symbol("\uE921", "Minimizează", () => WindowState = WindowState.Minimized);
        var max = UI.Symbol("\uE922", "Maximizează / restaurează", () => WindowState =
            WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        var close = UI.Symbol("\uE8BB", "Închide", Close);
        foreach (var b in new[] { min, max, close })
        {
            b.Foreground = Brushes.White;
            b.Width = 36;
            Tools.Children.Add(b);
        }
        // Without this, clicks on the buttons inside the caption area would start a window drag.
        WindowChrome.SetIsHitTestVisibleInChrome(Tools, true);
        var bar = UI.Docked(Caption, (Dock.Left, TitleLogo.Margin(12, 0, 8, 0)), (Dock.Right, Tools.Margin(0, 2, 5, 2)));
        bar.Height = 41;
        UI.Style(bar, BackgroundProperty, "Band");
        Content = UI.Docked(Body, (Dock.Top, bar));

        // A window owned by another Shell binds its logo and icon to the owner's, so later changes
        // to the owner's logo or icon also show in this window.
        Loaded += (_, _) => { if (Owner is Shell s) FollowLogo(s); };
        // Swaps the maximize glyph and insets the content by 7 pixels while the window is
        // maximized.
        StateChanged += (_, _) =>
        {
            ((TextBlock)max.Content).Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            ((DockPanel)Content).Margin = new Thickness(WindowState == WindowState.Maximized ? 7 : 0);
        };
    }

    protected void FollowLogo(Shell parent)
    {
        TitleLogo.SetBinding(Image.SourceProperty, new Binding("Source") { Source = parent.TitleLogo });
        SetBinding(IconProperty, new Binding("Icon") { Source = parent });
    }

    public void SetPage(UIElement page) => View(page);

    protected void View(UIElement page)
    {
        Body.Child = page;
        // With motion off, the page appears at once.
        if (!Pref.Motion) return;
        UI.Fade(page);
        page.RenderTransform = new TranslateTransform();
        // Slides the page up from 7 pixels below its place over 210 ms, slowing toward the end.
        page.RenderTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(7, 0, TimeSpan.FromMilliseconds(210)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }

    protected void Restore(Point? position)
    {
        // A missing point, or one outside the work area, leaves the centred start position.
        if (position is not { } p || !SystemParameters.WorkArea.Contains(p)) return;
        var area = SystemParameters.WorkArea;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Pulls the window left so its right edge stays on screen, but never past the work area's
        // left edge. With a work area from 0 to 1920, Width 800 and X 1500, Left is 1120.
        Left = Math.Min(p.X, Math.Max(area.Left, area.Right - Width));
        Top = Math.Min(p.Y, Math.Max(area.Top, area.Bottom - Height));
    }

    protected void Error(Exception e)
    {
        // Network failures get a fixed message about the server. While the window is hidden,
        // errors are dropped.
        if (IsVisible) MessageBox.Show(this, e is HttpRequestException
            ? "Serverul nu răspunde. Verifică adresa și conexiunea."
            : e.Message, "Valraren!");
    }

    /// <summary>
    /// Because this is async void, callers don't wait for it. Any exception from the action ends up
    /// in Error.
    /// </summary>
    protected async void Guard(Func<Task> action)
    {
        try { await action(); }
        catch (Exception e) { Error(e); }
    }

    protected void Save()
    {
        try { Pref.Save(); }
        catch (Exception e) { Error(e); }
    }

    protected void Tool(Button b)
    {
        b.Foreground = Brushes.White;
        // Inserting at index 0 puts extra tools to the left of the window buttons.
        Tools.Children.Insert(0, b);
    }

    protected string? Ask(string title, string hint, string value = "", int limit = 80)
    {
        var dialog = new Shell(Pref, title, 360, 219, 330, 200) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var input = new TextBox { MaxLength = limit, Text = value };
        input.SelectAll();
        // Setting DialogResult closes the modal dialog. IsDefault lets Enter confirm it.
        var ok = UI.Btn("Confirmă", () => dialog.DialogResult = true, true);
        ok.IsDefault = true;
        dialog.Body.Child = UI.Stack(UI.T(hint), input.Margin(0, 7, 0, 12), ok).Margin(20, 16, 20, 10);
        dialog.Loaded += (_, _) => input.Focus();
        // Closing without confirming gives null. Confirmed text is trimmed, so input of only
        // spaces gives an empty string.
        return dialog.ShowDialog() != true ? null : input.Text.Trim();
    }
}
