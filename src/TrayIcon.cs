/*
 * Keeps one notification-area icon for a WPF window through Shell_NotifyIcon and routes its clicks
 * to three caller-supplied actions. The constructor picks an icon, fills a single IconData record
 * and adds the icon. Every later call edits that same record, flagging only the fields it changes.
 * A window hook receives the icon's callback messages and re-adds the icon when the shell
 * announces it was recreated. Ready records whether the last add succeeded, and Update, Notify and
 * Dispose consult it.
 */
namespace LorviVex;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

sealed class TrayIcon : IDisposable
{
    // ── Shell_NotifyIconW — the tray icon and its balloon notification. ──
    const int Callback = 0x8001;                // WM_APP + 1, our callback message
    /// <summary>
    /// Flag bits telling the shell which IconData fields are valid; Message also serves as action
    /// value 1, which modifies an existing icon, while 0 adds and 2 deletes.
    /// </summary>
    const uint Message = 0x1, Icon = 0x2, Tip = 0x4, Info = 0x10;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct IconData
    {
        public int size;
        public nint hwnd;
        public uint id, flags, message;
        public nint icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string tip;
        public uint state, mask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string text;
        public uint timeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string title;
        public uint infoFlags;
        public Guid guid;
        public nint balloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern bool Shell_NotifyIcon(uint action, ref IconData data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint PrivateExtractIcons(
        string file, int index, int width, int height,
        out nint icon, out uint id, uint count, uint flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint LoadIcon(nint module, nint resource);

    readonly HwndSource source;
    /// <summary>
    /// Zero if registration failed, and then Hook never treats any message as a restart.
    /// </summary>
    readonly uint restart = RegisterWindowMessage("TaskbarCreated");
    readonly Action show, menu, open;
    readonly bool ownIcon;             // true when the icon is extracted (destroy on exit)
    IconData data;

    public bool Ready { get; private set; }

    public TrayIcon(Window window, Action show, Action menu, Action open)
    {
        this.show = show;
        this.menu = menu;
        this.open = open;
        nint hwnd = new WindowInteropHelper(window).EnsureHandle();
        source = HwndSource.FromHwnd(hwnd);
        // Asks for one 32×32 icon from the running executable; a count of 1 and a nonzero handle
        // mean the handle is ours, otherwise the shared stock icon is used.
        ownIcon = PrivateExtractIcons(
            Environment.ProcessPath!, 0, 32, 32, out var extracted, out var id, 1, 0) == 1
            && extracted != 0;
        data = new()
        {
            size = Marshal.SizeOf<IconData>(), hwnd = hwnd,
            id = 1, message = Callback,
            icon = ownIcon ? extracted : LoadIcon(0, 32512),   // 32512 — the generic app icon
            tip = "Valraren! Messenger", text = "", title = "",
        };
        // Both click callbacks and restart notices arrive through this hook, so it must stay
        // attached while the icon exists.
        source.AddHook(Hook);
        Add();
    }

    private void Add()
    {
        data.flags = Message | Icon | Tip;
        // Action 0 adds the icon; Ready stays false if the shell cannot take it, for example while
        // it is not running.
        Ready = Shell_NotifyIcon(0, ref data);
    }

    // Explorer restarts take every icon down with it; TaskbarCreated is its promise
    // to put ours back.
    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (restart != 0 && (uint)message == restart)
        {
            Add();
            // Without an icon there is no tray entry to click, so the window is shown instead.
            if (!Ready)
                source.Dispatcher.InvokeAsync(show);
        }
        // wParam carries the icon id 1 set in the constructor, and lParam the mouse or balloon
        // event.
        if (message == Callback && wParam == 1)
        {
            handled = true;
            Action? action = (int)lParam switch
            {
                0x0202 => show,     // left click
                0x0205 => menu,     // right click
                0x0405 => open,     // balloon click
                _ => null,
            };
            if (action != null)
            {
                SetForegroundWindow(hwnd);   // or the menu never sees its Escape
                source.Dispatcher.InvokeAsync(action);
            }
        }
        return 0;
    }

    /// <summary>
    /// Cuts to at most limit characters including the ellipsis without splitting a surrogate pair:
    /// with limit 63 and a 70-character title, 62 characters plus … remain, or 61 if character 61
    /// starts a pair.
    /// </summary>
    private static string Limit(string text, int limit) =>
        text.Length <= limit ? text
        : text[..(char.IsHighSurrogate(text[limit - 2]) ? limit - 2 : limit - 1)] + "…";

    public void Update(string tip)
    {
        if (!Ready)
        {
            Add();        // explorer may have come back since the restart message raced us
            if (!Ready)
                return;
        }
        // An unchanged tip costs no shell call.
        if (data.tip == tip)
            return;
        // Only the tip is flagged, so the modify leaves the icon and callback message untouched.
        data.flags = Tip;
        data.tip = Limit(tip, 127);
        if (!Shell_NotifyIcon(Message, ref data))
            Add();        // the shell forgot us without a restart ever coming through
    }

    public void Notify(string title, string text)
    {
        if (!Ready)
            return;
        // Only Info is flagged, so the tip and icon stay as they are while the balloon shows.
        data.flags = Info;
        data.infoFlags = 0x91;           // NIIF_INFO, no sound, respecting quiet time
        data.title = Limit(title, 63);
        // Balloon text is shown as one line, so line breaks become spaces before the 255-character
        // cut.
        data.text = Limit(text.ReplaceLineEndings(" "), 255);
        Shell_NotifyIcon(Message, ref data);
    }

    public void Dispose()
    {
        // Unhooking first means a late TaskbarCreated cannot add the icon back after it is
        // deleted.
        source.RemoveHook(Hook);
        if (Ready)
            Shell_NotifyIcon(2, ref data);    // NIM_DELETE
        // Only an extracted icon is destroyed; the stock one from LoadIcon is shared by the
        // system.
        if (ownIcon)
            DestroyIcon(data.icon);
        Ready = false;
    }
}
