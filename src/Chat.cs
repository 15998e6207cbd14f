/*
 * Runs one conversation window that holds several chats as tabs and switches among them by peer
 * id. Message data lives in the owning main window. The window renders the current thread, sends
 * text, buzzes, files and voice notes through the client, and rebuilds itself when new data or
 * settings arrive. Per-chat state (draft text, text style, reply target, page size, last read
 * marker) is kept in dictionaries keyed by peer id and swapped in by SelectPeer. Header and Tabs
 * cache a key string so their controls are rebuilt only when the shown values change, and Rebuild
 * clears those keys to force a full redraw.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using UiImage = System.Windows.Controls.Image;

namespace LorviVex;

public sealed class Chat : Shell
{
	/// <summary>
	/// Owning window that supplies the history, contacts, conferences, the client and refresh;
	/// every send ends with a refresh through it.
	/// </summary>
	readonly Main main;
	readonly Button manage;
	readonly Button audio;
	readonly Button video;
	/// <summary>
	/// tabs holds one chip per open chat; messages holds one row per rendered message plus any
	/// search, load-more or empty-state rows.
	/// </summary>
	readonly StackPanel tabs, messages;
	readonly ScrollViewer timeline;
	readonly TextBox compose;
	readonly TextBlock notice, name, state;
	/// <summary>
	/// scene hosts the animated backdrop for the current chat, head the avatar, portraits the side
	/// panel of participants.
	/// </summary>
	readonly Border head, scene, portraits;
	readonly StackPanel people;
	/// <summary>
	/// Cache keys compared by Header and Tabs; an empty string never matches a built key, so
	/// clearing them forces a rebuild.
	/// </summary>
	string headerKey = "", tabsKey = "";
	bool showPhotos;
	/// <summary>
	/// Open tabs in display order; closing the current tab selects the last entry in this list.
	/// </summary>
	readonly List<string> peers = [];
	/// <summary>
	/// Unsent compose text per peer, saved when leaving a chat and restored when returning.
	/// </summary>
	readonly Dictionary<string, string> drafts = [];
	/// <summary>
	/// Highest message id this window has already reported as read, per peer; an entry is removed
	/// again if the report fails.
	/// </summary>
	readonly Dictionary<string, long> seen = [];
	/// <summary>
	/// How many of the newest matching messages to render per peer; 100 when absent, raised by 100
	/// with each load-more click or by Jump.
	/// </summary>
	readonly Dictionary<string, int> limits = [];
	readonly Button send, buzz, picker;
	readonly BuzzShow show;
	readonly Button fullscreen;
	/// <summary>
	/// Window state before entering full screen, restored when leaving it.
	/// </summary>
	WindowState previous;
	bool full;
	/// <summary>
	/// Current search text; an empty string matches every message, since Contains with an empty
	/// string is true.
	/// </summary>
	string query = "";
	/// <summary>
	/// Backdrop index currently shown; -1 means not yet chosen, so the next Header call always
	/// rebuilds the backdrop.
	/// </summary>
	int currentScene = -1;
	/// <summary>
	/// Earliest times at which the next typing signal and the next buzz may be sent, throttling
	/// both.
	/// </summary>
	DateTime nextTyping = DateTime.MinValue, nextBuzz = DateTime.MinValue;
	/// <summary>
	/// True while SelectPeer swaps compose text, so ComposeChanged does not send a typing signal
	/// for the restored draft.
	/// </summary>
	bool switching;
	/// <summary>
	/// Highest effect sequence number already handled; effects at or below it are ignored as
	/// repeats.
	/// </summary>
	long lastEffect;
	readonly StackPanel formatBar;
	readonly Dictionary<string, MessageStyle> draftStyles = [];
	readonly Button font, size, bold, italic, underline, color;
	MessageStyle CurrentStyle;

	/// <summary>
	/// Id of the message being answered, per peer; absence means no reply is pending.
	/// </summary>
	readonly Dictionary<string, long> replies = [];
	readonly Border replyPanel;

	/// <summary>
	/// Colors for other speakers in conferences, chosen by a hash of the user name; private chats
	/// always use the first entry.
	/// </summary>
	static readonly string[] speakerColors = ["#146E86", "#A33661", "#24733A", "#985213", "#325BA9", "#894118", "#08766A"];
	/// <summary>
	/// Loaded once per process; the position of a code in this array is the index passed to
	/// Expression when rendering it.
	/// </summary>
	static readonly string[] codes = ReadCodes();

	/// <summary>
	/// Builds the whole control tree once; chat-specific content is filled in later by SelectPeer
	/// and Rebuild.
	/// </summary>
	public Chat(Main main, Options prefs) : base(prefs, "Valraren!", prefs.ChatWidth, prefs.ChatHeight, 560, 480)
	{
		this.main = main;
		Restore(Pref.ChatPosition);
		manage = UI.Btn("", ManageRoom, false);
		audio = UI.Symbol("\uE717", "Apel audio", CallAudio);
		video = UI.Symbol("\uE714", "Apel video", CallVideo);
		fullscreen = UI.Symbol("\uE740", "Ecran complet • F11", ToggleScreen);
		var photos = UI.Symbol("\uE77B", "Participanți", TogglePhotos);
		// Created with an empty action and wired through Click so the handler can pass the button
		// itself as the menu anchor.
		var extras = UI.Symbol("\uE712", "Mai multe", () => { });
		extras.Click += (_, _) => Extras(extras);
		var commands = UI.Row(manage, audio, video,
			UI.Symbol(Glyph.Search, "Caută în conversație", Find),
			UI.Symbol("\uE8B9", "Galerie", Files),
			UI.Symbol("\uE723", "Atașează un fișier", Attach),
			UI.Symbol("\uE720", "Mesaj vocal", Voice),
			UI.Symbol("\uE790", "IMVironments", Gallery),
			UI.Symbol("\uE72E", "Criptarea conversației", Privacy),
			UI.Symbol("\uE74E", "Exportă istoricul", Export),
			photos, extras, fullscreen);
		tabs = UI.Row();
		var tabStrip = new ScrollViewer
		{
			Content = tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
			VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
		};
		// Converts the vertical mouse wheel into horizontal scrolling of the tab strip, since its
		// vertical scroll bar is disabled.
		tabStrip.PreviewMouseWheel += (_, e) =>
		{
			tabStrip.ScrollToHorizontalOffset(tabStrip.HorizontalOffset - e.Delta);
			e.Handled = true;
		};
		head = new() { Width = 43, Height = 43, CornerRadius = new(21.5),
			BorderBrush = UI.Tint, BorderThickness = new(1.5), Cursor = Cursors.Hand };
		head.MouseLeftButtonUp += HeadClicked;
		var labels = UI.Stack(name = UI.T("", 16, true, null), state = UI.T("", 12, false, null));
		labels.VerticalAlignment = VerticalAlignment.Center;
		labels.Margin = new(10, 0, 0, 0);
		labels.Cursor = Cursors.Hand;
		labels.MouseLeftButtonUp += NameClicked;
		var peerInfo = UI.Row(head, labels);
		var bar = UI.Card(UI.Margin(UI.Stack(UI.Docked(peerInfo, (Dock.Right, commands)), tabStrip), 12, 8, 12, 6),
			18, glass);
		people = UI.Stack();
		portraits = UI.Card(UI.Margin(UI.Stack(UI.T("Participanți", 16, true, null), people), 8, 12, 8, 12),
			25, glass);
		portraits.VerticalAlignment = VerticalAlignment.Top;
		portraits.Width = 135;
		messages = UI.Stack();
		timeline = UI.Scroll(messages);
		timeline.ScrollChanged += TimelineScrolled;
		// The backdrop and the buzz overlay ignore hit testing so clicks fall through to the
		// timeline stacked between them.
		scene = new() { IsHitTestVisible = false };
		show = new() { IsHitTestVisible = false };
		// Children stack in order: backdrop at the back, messages above it, buzz overlay on top.
		var stage = new Grid();
		stage.Children.Add(scene);
		stage.Children.Add(timeline);
		stage.Children.Add(show);
		// Preview events reach the grid even though the backdrop itself is not hit-testable, so a
		// click anywhere in the timeline area can burst the backdrop.
		stage.PreviewMouseLeftButtonDown += SceneDown;
		stage.PreviewMouseRightButtonUp += SceneUp;
		compose = new()
		{
			AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 2000, MaxHeight = 140,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Center,
			BorderThickness = new(0), Background = Brushes.Transparent, Margin = new(0, 5, 0, 6),
		};
		compose.ToolTip = "Mesaj • Enter trimite, Shift+Enter rând nou, Ctrl+G trimite BUZZ";
		// Enter, Ctrl+G and, from BuildFormatBar, Ctrl+B/I/U are all handled in PreviewKeyDown so
		// they run before the text box inserts anything.
		compose.PreviewKeyDown += ComposeEnter;
		compose.PreviewKeyDown += ComposeBuzzKey;
		compose.TextChanged += ComposeChanged;
		// Lets a bitmap pasted by the paste command become an image upload instead of text.
		DataObject.AddPastingHandler(compose, ComposePasting);
		formatBar = UI.Row();
		// Format buttons start with empty actions; BuildFormatBar gives them content, names and
		// click handlers.
		font = UI.Btn("", () => { }, false);
		size = UI.Btn("", () => { }, false);
		bold = UI.Btn("B", () => { }, false);
		italic = UI.Btn("I", () => { }, false);
		underline = UI.Btn("", () => { }, false);
		color = UI.Btn("", () => { }, false);
		BuildFormatBar();
		send = UI.Symbol("\uE7E7", "Trimite • Enter", SendMessage);
		buzz = UI.Btn("", SendBuzz, false);
		buzz.Name = "Buzz";
		AutomationProperties.SetName(buzz, "Trimite BUZZ");
		UI.Style(buzz, FrameworkElement.StyleProperty, "Pill");
		buzz.Padding = new(21, 7, 21, 7);
		picker = UI.Btn("", Emojis, false);
		picker.Name = "Emote";
		picker.Margin = new(5, 0, 0, 1);
		buzz.Height = send.Height = 42;
		picker.Background = Brushes.Transparent;
		picker.Padding = new(0, 4, 0, 0);
		var formatButton = UI.Symbol("\uE8D2", "Formatare mesaj", ToggleFormat);
		formatButton.Name = "FormatButton";
		replyPanel = new() { Visibility = Visibility.Collapsed, CornerRadius = new(10), Padding = new(2, 4, 2, 4), Margin = new(0, 0, 0, 6) };
		notice = UI.T("", 12, false, "#716B80");
		var composeFooter = UI.Row(buzz, send);
		composeFooter.VerticalAlignment = VerticalAlignment.Bottom;
		var editor = UI.Docked(compose, (Dock.Top, formatBar), (Dock.Top, replyPanel),
			(Dock.Left, formatButton), (Dock.Left, picker), (Dock.Right, composeFooter));
		var box = UI.Card(UI.Margin(editor, 12, 6, 8, 6), 27, glass);
		var conversation = UI.Docked(stage, (Dock.Top, UI.Margin(bar, 0, 0, 0, 8)),
			(Dock.Bottom, UI.Margin(box, 0, 4, 0, 0)), (Dock.Bottom, UI.Margin(notice, 14, 4, 14, 0)),
			(Dock.Right, UI.Margin(portraits, 8, 0, 0, 0)));
		conversation.AllowDrop = true;
		// Only file drops show the copy cursor; other data keeps the default effect.
		conversation.DragOver += (_, e) =>
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effects = DragDropEffects.Copy;
				e.Handled = true;
			}
		};
		conversation.Drop += FileDropped;
		Body.Child = conversation;
		ContentRendered += Rendered;
		KeyDown += ScreenKey;
		PreviewKeyDown += PasteKey;
		Closing += SaveBounds;
		SizeChanged += Resized;
		// Runs last because SetFormat writes to the format buttons and the compose box, which must
		// exist by now.
		SetFormat(Pref.TextStyle, false);
	}
	/// <summary>
	/// Conference ids start with '@'; everything else is a private chat.
	/// </summary>
	bool IsRoom => Peer.StartsWith('@');
	/// <summary>
	/// Example for the hash in a conference: "ab" gives (0*31+97)%7 = 6, then (6*31+98)%7 = 4, so
	/// the fifth color; the modulo at every step keeps the sum small.
	/// </summary>
	Brush Speaker(string user) => user == Api.Me ? UI.Accent : UI.Paint(speakerColors[IsRoom
		? user.Aggregate(0, (n, ch) => (n * 31 + ch) % speakerColors.Length) : 0]);
	/// <summary>
	/// Counts messages from others whose id is above the contact's Seen marker, treating a missing
	/// contact as having seen nothing.
	/// </summary>
	int Unread(string id) => main.Thread(id).Count(m =>
		m.From != Api.Me && m.Id > (main.Find(id)?.Seen ?? 0));
	Client Api => main.Api;
	static Brush glass => (Brush)Application.Current.Resources["Glass"];
	/// <summary>
	/// Reapplies the current text style to the compose box without saving it, then redraws
	/// everything for changed settings.
	/// </summary>
	public void ApplyStyle()
	{
		SetFormat(CurrentStyle, false);
		Rebuild();
	}
	/// <summary>
	/// Reads the emoticon codes from the embedded text file, dropping blank lines, and appends 120
	/// generated codes after them.
	/// </summary>
	static string[] ReadCodes()
	{
		using var reader = new StreamReader(Application.GetResourceStream(
			new Uri("pack://application:,,,/LorviVex;component/Art/codes.txt")).Stream);
		return reader.ReadToEnd().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
			.Concat(Enumerable.Range(0, 120).Select(Expression.Code)).ToArray();
	}
	public string Peer { get; private set; } = "";
	/// <summary>
	/// Applies backdrop bursts in sequence order; coordinates arrive in thousandths of the backdrop
	/// size.
	/// </summary>
	public void ReceiveEffects(Ripple[] effects)
	{
		foreach (var effect in effects.OrderBy(x => x.Seq))
		{
			// lastEffect advances even for effects of other chats or with motion turned off, so
			// those are never replayed later.
			if (effect.Seq <= lastEffect) continue;
			lastEffect = effect.Seq;
			if (Peer != effect.Peer || !Pref.Motion) continue;
			// Example: X 500 on a backdrop 800 wide lands at 500*800/1000 = 400 px.
			if (scene.Child is Scenery backdrop)
				backdrop.Burst(new(effect.X * backdrop.ActualWidth / 1000, effect.Y * backdrop.ActualHeight / 1000));
		}
	}

	/// <summary>
	/// Switches between a borderless maximized window with the first docked child hidden and the
	/// normal framed window, swapping the button's glyph and tooltip.
	/// </summary>
	public void ToggleScreen()
	{
		var header = (FrameworkElement)((DockPanel)Content).Children[0];
		if (!full)
		{
			previous = WindowState;
			// The window is set to Normal first so the border and chrome changes apply before it
			// is maximized again.
			WindowState = WindowState.Normal;
			header.Visibility = Visibility.Collapsed;
			System.Windows.Shell.WindowChrome.SetWindowChrome(this, null);
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			full = true;
			WindowState = WindowState.Maximized;
			((FrameworkElement)Content).Margin = new(0);
		}
		else
		{
			WindowState = WindowState.Normal;
			ResizeMode = ResizeMode.CanResize;
			WindowStyle = WindowStyle.SingleBorderWindow;
			// Restores the shell's window chrome that was removed on entry.
			System.Windows.Shell.WindowChrome.SetWindowChrome(this, chrome);
			header.Visibility = Visibility.Visible;
			full = false;
			WindowState = previous;
		}
		fullscreen.ToolTip = full ? "Ieși din ecran complet • Esc" : "Ecran complet • F11";
		((TextBlock)fullscreen.Content).Text = full ? "\uE73F" : "\uE740";
	}

	/// <summary>
	/// Treats the view as at the bottom when less than 20 px remain to scroll.
	/// </summary>
	bool AtEnd => timeline.ScrollableHeight - timeline.VerticalOffset < 20;
	/// <summary>
	/// Shortens the manage button label below 720 px and shows the participant panel only when it
	/// is switched on and the window is at least 750 by 630.
	/// </summary>
	void Fit()
	{
		manage.Content = ActualWidth >= 720 ? "Participanți" : "Grup";
		portraits.Visibility = showPhotos && ActualWidth >= 750 && ActualHeight >= 630
			? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Stores the draft and style of the chat being left, restores those of the chat being opened,
	/// and redraws.
	/// </summary>
	public void SelectPeer(string id)
	{
		// Stops a running buzz animation only when actually changing chats.
		if (id != Peer) show.Stop();
		if (Peer != "") { drafts[Peer] = compose.Text; draftStyles[Peer] = CurrentStyle; }
		Peer = id; if (!peers.Contains(id)) peers.Add(id); query = "";
		switching = true;
		compose.Text = drafts.GetValueOrDefault(id) ?? "";
		compose.CaretIndex = compose.Text.Length;
		switching = false;
		// Lets the first keystroke in the newly opened chat send a typing signal at once.
		nextTyping = DateTime.MinValue;
		SetFormat(draftStyles.GetValueOrDefault(id) ?? Pref.TextStyle, false);
		Rebuild(); compose.Focus();
	}

	/// <summary>
	/// Rebuilds the tab strip only when the current peer, the tab list or any unread count has
	/// changed.
	/// </summary>
	void Tabs()
	{
		// Example: current "ana" with tabs ana (0 unread) and @x (2 unread) gives "anaana:0|@x:2".
		var key = Peer + string.Join("|", peers.Select(id => id + ":" + Unread(id)));
		if (key == tabsKey) return;
		tabsKey = key;
		tabs.Children.Clear();
		foreach (var id in peers.ToArray())
		{
			var unread = Unread(id);
			var label = UI.T(main.ChatName(id) + (unread == 0 ? "" : "  • " + unread), 13, true, null);
			label.MaxWidth = 165;
			var button = UI.Btn(label, () => SelectPeer(id), false);
			button.ToolTip = main.ChatName(id);
			button.Foreground = id == Peer ? UI.Accent : Brushes.White;
			// Closing the last tab closes the window; closing the current tab selects the last
			// remaining one, which redraws the strip; otherwise only the strip is redrawn.
			var close = UI.Btn("×", () =>
			{
				peers.Remove(id);
				if (peers.Count == 0) Close();
				else if (id == Peer) SelectPeer(peers.Last());
				else Tabs();
			}, false); close.Foreground = button.Foreground;
			close.Padding = new(7, 4, 9, 4);
			var chip = UI.Card(UI.Row(button, close), 10, id == Peer ? Brushes.White : Brushes.Transparent);
			tabs.Children.Add(UI.Margin(chip, 5, 4, 2, 8));
			// Scrolls the current chip into view once it has been laid out.
			if (id == Peer) chip.Loaded += (_, _) => chip.BringIntoView();
		}
	}

	/// <summary>
	/// Full redraw of the current chat: clearing the cache keys and the scene index forces Tabs and
	/// Header to rebuild, then the thread is rendered and scrolled to the bottom.
	/// </summary>
	public void Rebuild()
	{
		picker.Content = UI.Row(new Expression(1, 23, Pref.Motion, false), UI.T("  Emoji", 13, false, null));

		headerKey = tabsKey = ""; Tabs();
		messages.Children.Clear();
		currentScene = -1;
		Header();
		RenderMessages();
		ShowReply();
		timeline.ScrollToEnd();
		if (Pref.Motion) UI.Fade(timeline);
	}

	/// <summary>
	/// Renders the newest messages that match the search, preceded by optional rows for closing the
	/// search, loading older messages and the empty state.
	/// </summary>
	void RenderMessages()
	{
		var visible = main.Thread(Peer).Where(m => m.Body.Contains(query, StringComparison.OrdinalIgnoreCase))
			.ToList();
		var limit = limits.GetValueOrDefault(Peer, 100);
		if (query != "")
		{
			messages.Children.Add(UI.Btn("Închide căutarea • " + visible.Count + " rezultate", () => { query = ""; Rebuild(); }, false));
		}
		if (visible.Count > limit)
		{
			// Loading 100 more keeps the view on the same messages by keeping the distance from
			// the bottom: with 3000 px scrollable and offset 0 the distance is 3000, and after the
			// rebuild grows the range to 6000 the offset becomes 3000.
			var more = UI.Btn("Arată mesaje mai vechi", () =>
			{
				limits[Peer] = limit + 100;
				var distance = timeline.ScrollableHeight - timeline.VerticalOffset;
				Rebuild();
				// Deferred so the new rows are measured before the offset is computed.
				Dispatcher.InvokeAsync(() => { timeline.UpdateLayout(); timeline.ScrollToVerticalOffset(timeline.ScrollableHeight - distance); });
			}, false);
			messages.Children.Add(more);
		}
		if (visible.Count == 0)
		{
			var empty = UI.Card(UI.Margin(UI.T(query == ""
				? (IsRoom ? "Scrie primul mesaj în „" + main.ChatName(Peer) + "”." : $"Începe conversația cu {Peer}.")
				: "Niciun rezultat.", 14, false, "#554E67"), 13, 8, 13, 8), 14, glass);
			empty.HorizontalAlignment = HorizontalAlignment.Center;
			// The tag lets Update remove this placeholder when the first real message arrives.
			empty.Tag = "empty";
			messages.Children.Add(UI.Margin(empty, 10, 18, 10, 10));
		}
		foreach (var message in visible.TakeLast(limit)) Append(message);
	}
	/// <summary>
	/// Refreshes the title, avatar, participant panel, status lines and backdrop; it does nothing
	/// when the peer is not a known contact.
	/// </summary>
	void Header()
	{
		var contact = main.Find(Peer); if (contact == null) return;
		var room = main.Conference(Peer);
		manage.Visibility = room == null ? Visibility.Collapsed : Visibility.Visible;
		// Calls need the contact online in a private chat, or at least two members in a
		// conference.
		audio.IsEnabled = video.IsEnabled = room == null ? contact.Online : room.People.Length > 1;
		Title = Caption.Text = main.ChatName(Peer) + "   •   Valraren!";
		// Everything the avatar and participant panel depend on; they are rebuilt only when this
		// key changes.
		var key = $"{Peer}|{contact.Face}|{contact.Photo}|{contact.Online}|{contact.Status}|" +
			$"{main.Data?.Face}|{main.Data?.Photo}|{main.Data?.Status}|{room?.Members}";
		if (room != null)
		{
			if (key != headerKey)
			{
				headerKey = key;
				head.Child = Main.RoomIcon();
				people.Children.Clear();
				// Shows at most four members; with six, four portraits appear followed by a "+ 2"
				// button that opens room management.
				foreach (var member in room.People.Take(4))
				{
					var memberName = UI.T(member, 12, true, null);
					memberName.TextAlignment = TextAlignment.Center;
					// Member names must be non-empty here, since the first character is taken for
					// the badge.
					var initial = UI.T(member[..1].ToUpperInvariant(), 17, true, "#FFFFFF");
					initial.HorizontalAlignment = HorizontalAlignment.Center;
					var mark = UI.Card(initial, 20, Speaker(member));
					mark.Width = mark.Height = 40;
					people.Children.Add(UI.Margin(UI.Stack(mark, UI.Margin(memberName, 6, 4, 6, 0)), 0, 5, 0, 5));
				}

				if (room.People.Length > 4) people.Children.Add(UI.Btn("+ " + (room.People.Length - 4),
					() => main.ManageRoom(Peer, this), false));
			}
		}
		else if (key != headerKey)
		{
			headerKey = key;
			head.Child = UI.Avatar(Api, Peer, contact.Face, 43, UI.Dot(contact.Online, contact.Status));
			people.Children.Clear();
			Portrait(Peer, contact.Face, UI.Dot(contact.Online, contact.Status));
			people.Children.Add(new Border { Height = 1, Background = Brushes.White, Margin = new(15, 4, 15, 4) });
			Portrait(Api.Me, main.Data?.Face ?? 0, UI.Dot(true, main.Data?.Status ?? ""));
		}
		void Portrait(string label, int face, string dot)
		{
			var shortName = UI.T(label, 12, true, null);
			shortName.TextAlignment = TextAlignment.Center;
			var image = UI.Avatar(Api, label, face, 74, dot);
			people.Children.Add(UI.Margin(UI.Stack(image, UI.Margin(shortName, 6, 7, 6, 0)), 0, 7, 0, 7));
		}
		head.ToolTip = name.ToolTip = room == null ? "Vezi profilul" : "Participanți";
		name.Text = contact.Display == Peer ? Peer : contact.Display + "  ·  " + Peer;
		state.Text = contact.Online ? contact.Status : "Offline";
		var last = main.Thread(Peer).LastOrDefault();
		// Priority: the peer is writing, otherwise a read or sent mark when the last message is
		// one's own, read meaning its id is at most the contact's Read marker.
		notice.Text = contact.Writing ? Peer + " scrie…"
			: last?.From == Api.Me ? last.Id <= contact.Read ? "✓✓  Citit" : "✓  Trimis" : "";
		// For conferences the title, member count line and notice replace the values set above.
		if (room != null)
		{
			var count = room.People.Length;
			name.Text = room.Title;
			state.Text = (count == 1 ? "1 membru" : $"{count} membri") + "  •  Creată de " + room.Owner;
			notice.Text = room.Invited.Length == 0 ? "Mesajele ajung la toți membrii conferinței"
				: $"Invitații în așteptare • {room.Invited.Length}";
		}
		// A fingerprint means encryption is enabled for this chat; the status then says whether
		// this device holds the key.
		if (Api.Fingerprint(Peer) != null)
		{
			state.Text = Api.HaveKey(Peer) ? "Criptat  •  " + state.Text
				: "Cheie necesară  •  Apasă lacătul";
		}
		// The backdrop and buzz button are rebuilt only when the scene index changes; the stored
		// index is clamped into the range of scene names.
		if (currentScene == contact.Scene) return;
		currentScene = Math.Clamp(contact.Scene, 0, Scenery.Names.Length - 1);
		scene.Visibility = currentScene == 0 ? Visibility.Collapsed : Visibility.Visible;
		buzz.ToolTip = "BUZZ • " + Scenery.Names[currentScene] + " • Ctrl+G";
		buzz.Content = BuzzArt.Mark(currentScene, false);
		buzz.Background = BuzzArt.Fill(currentScene);
		AutomationProperties.SetName(buzz, "Trimite BUZZ • " + Scenery.Names[currentScene]);
		scene.Child = currentScene == 0 ? null : new Scenery(currentScene, Pref.Motion, false);
		Fit();
	}

	/// <summary>
	/// Takes a feed returned by a send the same way as a polled batch.
	/// </summary>
	public void Apply(Feed feed, bool live) => Update(feed.Messages, live);
	/// <summary>
	/// Handles fresh data: drops tabs for contacts no longer in state "ok", then appends only the
	/// new messages of the current chat rather than redrawing.
	/// </summary>
	public void Update(Message[] added, bool live)
	{
		if (Peer == "") return;
		peers.RemoveAll(id => main.Find(id)?.State != "ok");
		if (peers.Count == 0) { Close(); return; }
		if (!peers.Contains(Peer)) { SelectPeer(peers[0]); return; }
		Header(); Tabs();
		// Whether the view was at the bottom is taken before appending, since appending grows the
		// scroll range.
		var end = AtEnd; foreach (var message in added.Where(m => main.Belongs(m, Peer)))
		{
			// Only live messages from others trigger the buzz animation, so history loads do not
			// replay it.
			if (live && message.From != Api.Me && message.Body == "BUZZ!!!") BuzzEffect(message.BuzzTheme);
			if (!message.Body.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
			if (messages.Children.Count == 1 && messages.Children[0] is Border
					{ Tag: "empty" }) messages.Children.Clear();
			Append(message);
			// Follows new messages only if the reader was already at the bottom, but always
			// scrolls for one's own messages.
			if (end || message.From == Api.Me) timeline.ScrollToEnd();
		}
		if (end) Read();
	}

	/// <summary>
	/// Fire-and-forget signal; a failed read report removes the local marker so the next Read call
	/// retries it.
	/// </summary>
	async Task Signal(string op, string id, long after = 0)
	{
		try { await Api.Call(op, id, "", after); }
		catch { if (op == "read") seen.Remove(id); }
	}
	/// <summary>
	/// Reports the newest incoming message as read once the window is active, scrolled to the
	/// bottom and not searching; private chats also need the read-receipt preference.
	/// </summary>
	void Read()
	{
		if (!IsActive || !AtEnd || Peer == "" || !IsRoom && !Pref.ReadReceipts || query != "") return;
		var after = main.Thread(Peer).LastOrDefault(m => m.From != Api.Me)?.Id ?? 0;
		// Skips the call when this window or the contact data already covers that id.
		if (after <= Math.Max(seen.GetValueOrDefault(Peer), main.Find(Peer)?.Seen ?? 0)) return;
		// The marker is stored before the call completes so repeated scroll events do not send the
		// same report again.
		seen[Peer] = after; _ = Signal("read", Peer, after);
	}
	/// <summary>
	/// Sends the compose text or a buzz to the chat current at the start; a typed buzz body is
	/// throttled and animated like the button.
	/// </summary>
	public async void Send(bool isBuzz)
	{
		var text = isBuzz ? "BUZZ!!!" : compose.Text.Trim();
		// The disabled send button doubles as a guard against a second send while one is in
		// flight.
		if (text == "" || Peer == "" || !send.IsEnabled || text == "BUZZ!!!" && DateTime.UtcNow < nextBuzz) return;
		var peer = Peer;
		if (text == "BUZZ!!!")
		{
			// Allows at most one buzz every 1.5 s.
			nextBuzz = DateTime.UtcNow.AddMilliseconds(1500);
			BuzzEffect(currentScene);
			main.PlayTheme(currentScene, false);
		}
		send.IsEnabled = false;
		try
		{
			// Buzzes never carry a reply reference.
			var reply = isBuzz ? 0L : replies.GetValueOrDefault(peer);
			await Api.SendText(peer, text, CurrentStyle, reply);
			// The pending reply is cleared only if it was not changed to another message while
			// sending.
			if (reply > 0 && replies.GetValueOrDefault(peer) == reply)
			{
				replies.Remove(peer);
				if (Peer == peer) ShowReply();
			}
			// Clears the box only if the user stayed in the same chat and has not edited the text
			// meanwhile.
			if (!isBuzz && Peer == peer && compose.Text.Trim() == text) compose.Clear();
			if (query != "") { query = ""; Rebuild(); }
			await main.Refresh();
		}
		catch (Exception x) { Error(x); }
		finally { send.IsEnabled = true; compose.Focus(); }
	}
	/// <summary>
	/// Plays the buzz overlay, shakes the window body, pulses the buzz button and bursts the
	/// backdrop, unless the status is "Nu deranja", motion or buzz effects are off, or the window
	/// is hidden or minimized.
	/// </summary>
	void BuzzEffect(int theme)
	{
		if (main.Data?.Status == "Nu deranja" || !Pref.Motion || !Pref.BuzzEffects || !IsVisible || WindowState == WindowState.Minimized) return;
		show.Play(theme);
		var offset = new TranslateTransform();
		Body.RenderTransform = offset;
		var horizontal = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
		var elapsed = 0;
		// Nine offsets 43 ms apart, so the shake lasts 8*43 = 344 ms and fades out;
		// FillBehavior.Stop returns the body to its place.
		foreach (var step in new[] { 0, 6, -6, 5, -4, 3, -2, 1, 0 })
		{
			horizontal.KeyFrames.Add(new LinearDoubleKeyFrame(step, TimeSpan.FromMilliseconds(elapsed)));
			elapsed += 43;
		}
		offset.BeginAnimation(TranslateTransform.XProperty, horizontal);
		var scale = new ScaleTransform();
		buzz.RenderTransform = scale; buzz.RenderTransformOrigin = new(.5, .5);
		// Each pulse takes 125 ms up and 125 ms back, repeated twice, for 500 ms in total.
		var pulse = new DoubleAnimation(1, 1.13, TimeSpan.FromMilliseconds(125))
		{ AutoReverse = true, RepeatBehavior = new(2), FillBehavior = FillBehavior.Stop };
		scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
		scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
		if (scene.Child is Scenery backdrop)
			backdrop.Burst(new(backdrop.ActualWidth / 2, backdrop.ActualHeight / 2));
	}
	/// <summary>
	/// Renders one message as a bubble, or as a full-width row in classic mode, and appends it to
	/// the timeline.
	/// </summary>
	void Append(Message m)
	{
		var buzz = m.Body == "BUZZ!!!";
		var mine = m.From == Api.Me;
		var text = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap, FontSize = 14.5,
			LineHeight = Math.Max(23, (m.Style?.Size ?? 15) * 1.4),
		};
		var who = UI.Dark ? (mine ? UI.Link : UI.TextColor("#007C8D")) : Speaker(m.From);
		// Sender names are shown in classic mode and in conferences, where bubbles alone cannot
		// tell speakers apart.
		if (Pref.Classic || IsRoom) text.Inlines.Add(new Run(m.From + ":  ")
		{ Foreground = who, FontWeight = FontWeights.SemiBold });
		if (buzz) text.Inlines.Add(new InlineUIContainer(UI.Card(UI.Margin(BuzzArt.Mark(m.BuzzTheme, true), 9, 3, 10, 3),
			16, BuzzArt.Fill(m.BuzzTheme))) { BaselineAlignment = BaselineAlignment.Center });
		else if (m.FileName == null) foreach (var part in Regex.Split(m.Body, @"(\s+)"))
		{
			var emote = Array.IndexOf(codes, part);
			if (emote < 0) text.Inlines.Add(Formatted(part, m.Style));
			else text.Inlines.Add(new InlineUIContainer(new Expression(emote, 24, Pref.Motion, true)
			{ ToolTip = part }) { BaselineAlignment = BaselineAlignment.Center });
		}
		else
			text.Inlines.Add(m.FileName.StartsWith("Voce-") && m.FileName.EndsWith(".wav")
				? "Mesaj vocal" : "Atașament");
		var instant = DateTimeOffset.FromUnixTimeMilliseconds(m.Time).LocalDateTime;
		// Messages from today show only the time; older ones add day and month.
		var when = instant.ToString(instant.Date == DateTime.Today ? "HH:mm" : "dd.MM  HH:mm");
		text.Inlines.Add(new Run("    " + (m.KeyTag == null ? "" : "◆ ") +
			(m.Star ? "★ " : "") + (m.Pinned ? "Fixat · " : "") +
			(m.Edited ? "editat · " : "") + when)
		{ FontSize = 11, Foreground = UI.Muted });
		var block = UI.Margin(UI.Stack(text), 13, Pref.Classic ? 4 : 7, 13, Pref.Classic ? 4 : 7);
		if (m.FileName != null) block.Children.Add(FileCard(m));
		Details(m, block);
		Special(m, block);
		var box = UI.Card(block,
			16, mine && !Pref.Classic ? UI.Tint : glass);
		// The id lets Jump find this bubble again.
		box.Tag = m.Id;
		// Deleted and locked messages get no action menu.
		if (!m.Deleted && !m.Locked) box.ContextMenu = Actions(m);
		box.ToolTip = m.From + "   ·   " + instant.ToString("dd.MM.yyyy HH:mm");
		if (Pref.Classic)
		{
			box.HorizontalAlignment = HorizontalAlignment.Stretch;
			box.CornerRadius = new(4);
		}
		else
		{
			box.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
			box.CornerRadius = mine ? new(17, 17, 5, 17) : new(17, 17, 17, 5);
		}
		// Own bubbles are indented 48 px on the left and others' on the right, leaving the
		// opposite side near the edge.
		messages.Children.Add(UI.Margin(box, mine && !Pref.Classic ? 48 : 12,
			Pref.Classic ? 1 : 4, !mine && !Pref.Classic ? 48 : 12, Pref.Classic ? 0 : 4));
	}

	/// <summary>
	/// Builds the attachment card with name, size, a save button, an image thumbnail for image
	/// types and a play button for media types.
	/// </summary>
	UIElement FileCard(Message m)
	{
		var download = UI.Btn("↓ Salvează", () => Guard(async () =>
		{
			var dialog = new SaveFileDialog { FileName = Path.GetFileName(m.FileName), OverwritePrompt = true };
			if (dialog.ShowDialog(this) == true)
				await File.WriteAllBytesAsync(dialog.FileName, await Api.Bytes(m));
		}), false);
		var title = UI.T(m.FileName, 13, true, null); title.MaxWidth = 175; title.ToolTip = m.FileName;
		var meta = UI.Stack(title,
			UI.T($"{Math.Ceiling(m.Size / 1024.0)} KB", 12, false, "#716B80"), download);
		var row = UI.Row(); row.VerticalAlignment = VerticalAlignment.Center;
		var extension = Path.GetExtension(m.FileName)?.ToLowerInvariant();
		if (extension is ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp")
		{
			// Downloaded bytes are cached in this closure so the thumbnail and the full view fetch
			// the file once; loading drops overlapping requests.
			byte[]? data = null; var loading = false;
			var preview = UI.Btn("Imagine", () => { }, false);
			preview.Width = 124; preview.Height = 94;
			preview.Padding = new(3); preview.Click += async (_, _) => await Show(true);
			// With automatic downloads on, the thumbnail loads as soon as the card appears.
			if (Pref.Downloads) preview.Loaded += async (_, _) => await Show(false);
			row.Children.Add(UI.Margin(preview, 0, 0, 8, 0));
			async Task Show(bool large)
			{
				if (loading) return; loading = true;
				try
				{
					data ??= await Api.Bytes(m);
					if (!large)
					{
						preview.Content = new UiImage { Source = Client.ImageData(data, 248) };
						return;
					}
					var dialog = new Shell(Pref, m.FileName, 740, 580, 340, 460) { Owner = this };
					dialog.SetPage(new UiImage { Source = Client.ImageData(data, 1600), Stretch = Stretch.Uniform });
					dialog.Show();
				}
				catch (Exception x)
				{
					preview.Content = "Imagine";
					if (large) Error(x);
				}
				finally { loading = false; }
			}
		}
		if (IsPlayable(m))
		{
			var play = UI.Symbol("\uE768", "Redă în conversație", () => PlayFile(m));
			play.Foreground = Brushes.White;
			UI.Style(play, Control.BackgroundProperty, "Band");
			play.Width = play.Height = 42;
			play.Tag = "pill";
			row.Children.Add(UI.Margin(play, 2, 0, 12, 0));
		}
		row.Children.Add(meta);
		var result = UI.Card(UI.Margin(row, 10, 8, 10, 8),
			12, UI.Tint);
		result.HorizontalAlignment = HorizontalAlignment.Left;
		return result;
	}
	void Find() => main.SearchMessages(Peer);

	/// <summary>
	/// Writes the whole thread of the chat current when the dialog opened as one line per message
	/// with local time, sender and body, if the chat is still in state "ok".
	/// </summary>
	void Export() => Guard(async () =>
	{
		var id = Peer;
		var dialog = new SaveFileDialog { Filter = "Text|*.txt", FileName = (IsRoom ? "Conferinta" : id) + "-istoric.txt" };
		if (dialog.ShowDialog(this) == true && main.Find(id)?.State == "ok")
			await File.WriteAllLinesAsync(dialog.FileName,
				main.Thread(id).Select(m => $@"{DateTimeOffset.FromUnixTimeMilliseconds(m.Time).LocalDateTime:g} {m.From}: {m.Body}").ToArray());
	});
	void Attach()
	{
		// The target is captured before the dialog so the file goes to the chat that was open when
		// it was requested.
		var id = Peer;
		var dialog = new OpenFileDialog();
		if (dialog.ShowDialog(this) == true)
			Upload(id, dialog.FileName);
	}
	void Upload(string target, string path) => Guard(async () =>
	{
		await Api.Upload(target, path);
		await main.Refresh();
	});
	/// <summary>
	/// Lists the chat's attachments newest first in a modal window, with filters for all, images,
	/// or playable media.
	/// </summary>
	void Files()
	{
		var list = UI.Stack();
		var dialog = new Shell(Pref, "Galerie • " + main.ChatName(Peer), 470, 555, 340, 460) { Owner = this };
		var filters = new UniformGrid { Columns = 3 };
		var peer = Peer;
		foreach (var label in new[] { "Toate", "Imagini", "Audio / video" })
		{
			// Taken before the button is added, so each label gets its own position as the filter
			// mode.
			var index = filters.Children.Count;
			filters.Children.Add(UI.Btn(label, () => Choose(index), false));
		}
		dialog.SetPage(UI.Margin(UI.Docked(UI.Scroll(list),
			(Dock.Top, UI.Margin(filters, 0, 0, 0, 8))), 12, 12, 12, 12));
		// The return separates the method body from the local function below.
		Choose(0); dialog.ShowDialog(); return;
		void Choose(int mode)
		{
			for (var i = 0; i < filters.Children.Count; i++)
				((Button)filters.Children[i]).Background = i == mode ? UI.Tint : Brushes.Transparent;
			list.Children.Clear();
			foreach (var message in main.Thread(peer).Where(x => x.FileName != null).Reverse())
			{
				var extension = Path.GetExtension(message.FileName)?.ToLowerInvariant();
				if (mode == 1 && extension is not (".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp")) continue;
				if (mode == 2 && !IsPlayable(message)) continue;
				list.Children.Add(UI.Margin(UI.T(message.From + "   ·   " +
					DateTimeOffset.FromUnixTimeMilliseconds(message.Time).LocalDateTime.ToString("g"),
					12, true, null), 4, 10, 0, 6));
				list.Children.Add(FileCard(message));
			}
			if (list.Children.Count == 0)
				list.Children.Add(UI.Margin(UI.T("Nu există fișiere în această categorie.", 14, false, null), 4, 20, 0, 0));
		}
	}
	/// <summary>
	/// Opens a grid of every emoticon above the compose box; picking one inserts its code at the
	/// caret.
	/// </summary>
	void Emojis()
	{
		var sheet = new UniformGrid { Columns = 8 };
		var popup = new Popup
		{
			PlacementTarget = compose, Placement = PlacementMode.Top,
			StaysOpen = false, AllowsTransparency = true,
		};
		for (var i = 0; i < codes.Length; i++)
		{
			var emote = i;
			var button = UI.Btn(new Expression(emote, 32, Pref.Motion, false), () =>
			{
				popup.IsOpen = false;
				var start = compose.SelectionStart;
				// Adds a leading space when the character before the caret is not whitespace, and
				// always a trailing one, so the code stands alone as a token for rendering.
				var space = start > 0 && !char.IsWhiteSpace(compose.Text[start - 1]) ? " " : "";
				var token = space + codes[emote] + " ";
				// Example: 1995 characters plus a 5-character token with no selection is exactly
				// 2000 and fits; one more character is refused, matching the box's MaxLength.
				if (compose.Text.Length - compose.SelectionLength + token.Length > 2000) return;
				compose.SelectedText = token;
				compose.CaretIndex = start + token.Length;
				compose.Focus();
			}, false);
			button.Padding = new(6); button.ToolTip = codes[i];
			sheet.Children.Add(button);
		}
		var sheetScroll = UI.Scroll(UI.Margin(sheet, 6, 6, 6, 6));
		sheetScroll.MaxHeight = Math.Min(318, SystemParameters.WorkArea.Height * .48);
		var sheetCard = UI.Card(
			UI.Stack(UI.Margin(UI.T("Emoticoane  ·  " + codes.Length, 16, true, null), 14, 10, 0, 0),
				sheetScroll), 17, null);
		sheetCard.BorderBrush = UI.Tint;
		sheetCard.BorderThickness = new(2);
		popup.Child = sheetCard;
		popup.IsOpen = true;
	}

	/// <summary>
	/// Lets the user preview backdrops locally and apply one to the chat for everyone through a
	/// "scene" call.
	/// </summary>
	void Gallery()
	{
		var target = Peer;
		var dialog = new Shell(Pref, "IMVironments", 706, 740, 490, 450) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
		var sheet = new UniformGrid { Columns = 4 };
		var selected = currentScene;
		var demo = new BuzzShow();
		var preview = new Grid { Height = 195, ClipToBounds = true };
		// Keeps the preview at 27% of the dialog height, between 118 and 195 px.
		dialog.SizeChanged += (_, _) => preview.Height = Math.Clamp(dialog.ActualHeight * .27, 118, 195);
		var label = UI.T("", 16, true, null);
		var buttons = new List<Button>();
		var test = UI.Btn("", () =>
		{
			if (Pref.Motion && Pref.BuzzEffects && main.Data?.Status != "Nu deranja") demo.Play(selected);
			if (Pref.Sound && main.Data?.Status != "Nu deranja") main.PlayTheme(selected, true);
		}, false);
		test.Name = "PreviewBuzz";
		test.Tag = "pill";
		test.Padding = new(12, 4, 12, 4);
		// Selects a backdrop: stops the running demo, rebuilds the preview with the demo overlay
		// on top and highlights the matching button, so buttons must be filled first.
		void Choose(int n)
		{
			demo.Stop();
			selected = n; label.Text = Scenery.Names[n];
			test.Background = BuzzArt.Fill(n);
			test.Content = UI.Row(new BuzzArt(n, 26), UI.Margin(UI.T("Testează BUZZ", 13, true,
				n == 0 ? "#552803" : "#FFFFFF"), 5, 0, 1, 0));
			preview.Children.Clear();
			preview.Children.Add(new Scenery(n, Pref.Motion, false));
			preview.Children.Add(demo);
			foreach (var button in buttons)
				button.Background = button == buttons[n] ? UI.Tint : Brushes.Transparent;
		}
		for (var i = 0; i < Scenery.Names.Length; i++)
		{
			var n = i;
			var previewThumb = new Scenery(n, false, true) { Width = 98, Height = 54 };
			var caption = UI.T(Scenery.Names[n], 12, true, null);
			caption.HorizontalAlignment = HorizontalAlignment.Center;
			var button = UI.Btn(UI.Stack(previewThumb, UI.Margin(caption, 0, 3, 0, 0)), () => Choose(n), false);
			button.Padding = new(3, 5, 3, 5); buttons.Add(button);
			sheet.Children.Add(UI.Margin(button, 3, 3, 3, 3));
		}
		// Called only after the loop has filled the button list that Choose indexes.
		Choose(currentScene);
		var select = UI.Btn("Aplică", () => { dialog.Close(); Guard(async () =>
		{
			await Api.Call("scene", target, "", selected); await main.Refresh();
		}); }, true);
		var note = UI.T("Previzualizarea este locală. Aplică pentru toți participanții.", 12,
			false, "#706A80");
		// Replaces the note when sound is off or the status is "Nu deranja".
		if (!Pref.Sound || main.Data?.Status == "Nu deranja") note.Text = "Sunet oprit. Verifică Preferințe și statusul Nu deranja.";
		var previewArea = UI.Stack(preview, UI.Margin(UI.Docked(label,
			(Dock.Right, test)), 4, 5, 4, 3));
		dialog.SetPage(UI.Margin(UI.Docked(UI.Scroll(sheet), (Dock.Top, previewArea),
				(Dock.Bottom, UI.Margin(UI.Docked(note, (Dock.Right, select)), 4, 8, 4, 0))),
			12, 10, 12, 12));
		dialog.ShowDialog();
	}

	/// <summary>
	/// Shows a menu with the audibles entry and, in private chats only, one entry per activity.
	/// </summary>
	void Extras(Button anchor)
	{
		var items = new List<(string, Action)> { ("Audibles • personaje sonore", Audibles) };
		if (!IsRoom)
			foreach (var (kind, title) in Main.Activities)
				items.Add((title, () => main.OpenTable(Peer, kind)));
		UI.Menu(anchor, items.ToArray());
	}

	/// <summary>
	/// Lists each tune with a local play button and a send button that posts the tune body to the
	/// chat open when the dialog started.
	/// </summary>
	void Audibles()
	{
		var target = Peer;
		var dialog = new Shell(Pref, "Audibles", 450, 558, 368, 330) { Owner = this };
		var list = UI.Stack(UI.T("Personaje sonore", 20, true, null),
			UI.Margin(UI.T("Ascultă sau trimite o animație cu sunet.", 13, false, null), 0, 6, 0, 12));
		for (var i = 0; i < Main.Tunes.Length; i++)
		{
			var id = i;
			var sendTune = UI.Btn("Trimite", () => Guard(async () =>
			{
				// A click after the dialog has closed does nothing, so a tune is sent once.
				if (!dialog.IsVisible) return;
				dialog.Close();
				await Api.Call("send", target, Main.TuneBody(id), 0);
				await main.Refresh();
			}), true);
			var listen = UI.Symbol("\uE768", "Ascultă", () => main.PlayTune(id));
			var row = UI.Docked(UI.Margin(UI.T(Main.Tunes[i], 15, true, null), 10, 0, 0, 0),
				(Dock.Left, new Expression(49 + i * 12, 48, Pref.Motion, false)), (Dock.Right, sendTune), (Dock.Right, listen));
			list.Children.Add(UI.Margin(UI.Card(UI.Margin(row, 10, 8, 10, 8), 12, null), 0, 0, 0, 6));
		}
		dialog.SetPage(UI.Scroll(UI.Margin(list, 15, 15, 15, 15)));
		dialog.ShowDialog();
	}

	/// <summary>
	/// Adds a play button for tune messages and, in private chats, a button to open the activity
	/// whose invite text matches the body.
	/// </summary>
	void Special(Message m, StackPanel block)
	{
		var tune = Main.TuneId(m.Body);
		if (tune >= 0)
			block.Children.Add(UI.Btn(UI.Row(new Expression(49 + tune * 12, 68, Pref.Motion, true),
				UI.T("  ▶ Ascultă", 14, true, null)), () => main.PlayTune(tune), false));
		if (IsRoom) return;
		foreach (var kind in Main.Activities.Keys)
			if (m.Body == Main.InviteText(kind))
				block.Children.Add(UI.Btn("Deschide tabla", () => main.OpenTable(Peer, kind), true));
	}

	/// <summary>
	/// Shows or hides the format bar and returns focus to typing.
	/// </summary>
	void ToggleFormat()
	{
		formatBar.Visibility = formatBar.IsVisible ? Visibility.Collapsed : Visibility.Visible;
		compose.Focus();
	}

	/// <summary>
	/// Gives the format buttons names, tooltips and handlers; each style change is made on a copy
	/// of the current style with one property changed.
	/// </summary>
	void BuildFormatBar()
	{
		formatBar.Visibility = Visibility.Collapsed;
		formatBar.Margin = new(0, 0, 0, 6);
		font.Width = 151;
		size.Width = 62;
		bold.FontWeight = FontWeights.ExtraBold;
		italic.FontStyle = FontStyles.Italic;
		var underlined = UI.T("U", 14, true, null);
		underlined.TextDecorations = TextDecorations.Underline;
		underline.Content = underlined;
		var reset = UI.Symbol("\uE777", "Revino la stilul implicit",
			() => SetFormat(new MessageStyle(), true));
		foreach (var (button, id, tip) in new[]
		{
			(font, "FontFace", "Font"), (size, "FontPoints", "Dimensiune"), (bold, "Bold", "Aldin • Ctrl+B"),
			(italic, "Italic", "Cursiv • Ctrl+I"), (underline, "Underline", "Subliniat • Ctrl+U"),
			(color, "TextColor", "Culoare"), (reset, "ResetStyle", "Revino la stilul implicit"),
		})
		{
			button.Name = id;
			button.ToolTip = tip;
			button.Padding = new(9, 5, 9, 5);
			button.Margin = new(1, 0, 1, 0);
			formatBar.Children.Add(button);
		}
		font.Click += (_, _) => UI.Menu(font, MessageStyle.Fonts
			.Select(s => (s, (Action)(() => SetFormat(CurrentStyle with { Font = s }, true)))).ToArray());
		size.Click += (_, _) => UI.Menu(size, MessageStyle.Sizes
			.Select(s => (s.ToString(), (Action)(() => SetFormat(CurrentStyle with { Size = s }, true)))).ToArray());
		bold.Click += (_, _) => SetFormat(CurrentStyle with { Bold = !CurrentStyle.Bold }, true);
		italic.Click += (_, _) => SetFormat(CurrentStyle with { Italic = !CurrentStyle.Italic }, true);
		underline.Click += (_, _) => SetFormat(CurrentStyle with { Underline = !CurrentStyle.Underline }, true);
		compose.PreviewKeyDown += (_, e) =>
		{
			// Requires Ctrl alone, so Ctrl+Shift+B and similar combinations pass through.
			if (Keyboard.Modifiers != ModifierKeys.Control) return;
			var target = e.Key switch { Key.B => bold, Key.I => italic, Key.U => underline, _ => null };
			if (target == null) return;
			e.Handled = true;
			formatBar.Visibility = Visibility.Visible;
			// Shortcuts open the bar and raise the button's click so they share the button's
			// toggle logic.
			target.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
		};
		color.Click += (_, _) =>
		{
			var grid = new UniformGrid { Columns = 4 };
			var popup = new Popup
			{
				PlacementTarget = color, Placement = PlacementMode.Top,
				StaysOpen = false, AllowsTransparency = true,
			};
			foreach (var value in MessageStyle.Colors)
			{
				// The swatch for the current color carries a check mark.
				var swatch = UI.Btn(value == CurrentStyle.Color ? "✓" : "", () =>
				{
					popup.IsOpen = false;
					SetFormat(CurrentStyle with { Color = value }, true);
				}, false);
				swatch.Background = UI.Paint(value);
				swatch.Foreground = Brushes.White;
				swatch.Width = swatch.Height = 34;
				swatch.ToolTip = value;
				grid.Children.Add(UI.Margin(swatch, 2, 2, 2, 2));
			}
			var card = UI.Card(UI.Margin(grid, 6, 6, 6, 6), 12, null);
			card.BorderThickness = new(1);
			card.BorderBrush = UI.Tint;
			popup.Child = card;
			popup.IsOpen = true;
		};
	}

	/// <summary>
	/// Applies a style to the compose box and format bar, falling back to the default style when
	/// the given one is null or invalid; with save it also becomes the saved default.
	/// </summary>
	void SetFormat(MessageStyle style, bool save = true)
	{
		var value = style?.Valid() == true ? style : new MessageStyle();
		CurrentStyle = value;
		font.Content = value.Font + "  ▾";
		size.Content = value.Size + "  ▾";
		var sample = UI.T("A  ▾", 14, true, value.Color);
		sample.Foreground = UI.TextColor(value.Color);
		sample.TextDecorations = TextDecorations.Underline;
		color.Content = sample;
		bold.Background = value.Bold ? UI.Tint : Brushes.Transparent;
		italic.Background = value.Italic ? UI.Tint : Brushes.Transparent;
		underline.Background = value.Underline ? UI.Tint : Brushes.Transparent;
		compose.FontFamily = new FontFamily(value.Font);
		compose.FontSize = value.Size;
		compose.Foreground = UI.TextColor(value.Color);
		compose.FontWeight = value.Bold ? FontWeights.Bold : FontWeights.Normal;
		compose.FontStyle = value.Italic ? FontStyles.Italic : FontStyles.Normal;
		compose.TextDecorations = value.Underline ? TextDecorations.Underline : null;
		if (!save) return;
		Pref.TextStyle = value;
		Save();
		compose.Focus();
	}

	/// <summary>
	/// Builds a run in the message's style; a missing or invalid style leaves the run in the
	/// block's default look.
	/// </summary>
	static Run Formatted(string text, MessageStyle style)
	{
		var run = new Run(text);
		if (style?.Valid() != true) return run;
		run.FontFamily = new FontFamily(style.Font);
		run.FontSize = style.Size;
		run.Foreground = UI.TextColor(style.Color);
		if (style.Bold) run.FontWeight = FontWeights.Bold;
		if (style.Italic) run.FontStyle = FontStyles.Italic;
		if (style.Underline) run.TextDecorations = TextDecorations.Underline;
		return run;
	}

	/// <summary>
	/// Asks for confirmation and uploads a pasted picture as a timestamped PNG to the chat open at
	/// paste time.
	/// </summary>
	void PastePicture(BitmapSource image)
	{
		var peer = Peer;
		// The long cast keeps the product from overflowing; 8000 by 5000 is 40 million pixels and
		// is refused.
		if ((long)image.PixelWidth * image.PixelHeight > 32_000_000)
		{
			MessageBox.Show(this, "Imagine prea mare. Alege o imagine sub 32 megapixeli.");
			return;
		}
		var dialog = new Shell(Pref, "Imagine pentru " + main.ChatName(peer), 490, 420, 345, 285) { Owner = this };
		var confirm = UI.Btn("Trimite imaginea", () => dialog.DialogResult = true, true);
		dialog.SetPage(UI.Margin(UI.Docked(new UiImage { Source = image, Stretch = Stretch.Uniform },
			(Dock.Bottom, UI.Margin(confirm, 0, 12, 0, 0))), 15, 15, 15, 15));
		if (dialog.ShowDialog() != true) return;
		Guard(async () =>
		{
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(image));
			using var stream = new MemoryStream();
			encoder.Save(stream);
			await Api.UploadBytes(peer, "Imagine-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png", stream.ToArray());
			await main.Refresh();
		});
	}

	static bool IsPlayable(Message message) =>
		Path.GetExtension(message.FileName)?.ToLowerInvariant() is ".mp4" or ".m4v" or ".wmv" or ".mp3" or ".wav" or ".m4a";

	/// <summary>
	/// Downloads a media attachment to a temporary file and plays it in a modal window, deleting
	/// the file when the window closes.
	/// </summary>
	void PlayFile(Message message) => Guard(async () =>
	{
		var data = await Api.Bytes(message);
		if (!IsVisible) return;
		// The random name avoids clashes between players while the original extension is kept.
		var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(message.FileName));
		var player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform };
		var dialog = new Shell(Pref, message.FileName, 620, 420, 350, 230) { Owner = this };
		var status = UI.T("Se încarcă…", 13, false, null);
		var time = new Slider { Minimum = 0, Maximum = 1, IsHitTestVisible = false, Focusable = false };
		var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
		timer.Tick += (_, _) =>
		{
			if (!player.NaturalDuration.HasTimeSpan) return;
			var total = player.NaturalDuration.TimeSpan;
			status.Text = player.Position.ToString(@"mm\:ss") + " / " + total.ToString(@"mm\:ss");
			// Position as a fraction of the length for the 0 to 1 slider; the floor of 1 ms avoids
			// dividing by zero.
			time.Value = player.Position.TotalMilliseconds / Math.Max(1, total.TotalMilliseconds);
		};
		var play = UI.Btn("Pauză", () => { }, false);
		var playing = true;
		play.Click += (_, _) =>
		{
			if (playing) player.Pause(); else player.Play();
			playing = !playing;
			play.Content = playing ? "Pauză" : "Redă";
		};
		player.MediaEnded += (_, _) =>
		{
			player.Stop();
			playing = false;
			play.Content = "Redă din nou";
		};
		player.MediaFailed += (_, _) =>
		{
			timer.Stop();
			status.Text = "Format indisponibil pe acest PC.";
			play.IsEnabled = false;
		};
		// Audio-only files shrink the window to the controls.
		player.MediaOpened += (_, _) => { if (!player.HasVideo) dialog.Height = 245; };
		var title = UI.T(message.FileName, 17, true, null);
		title.HorizontalAlignment = HorizontalAlignment.Center;
		var stage = new Grid();
		stage.Children.Add(title);
		stage.Children.Add(player);
		dialog.SetPage(UI.Margin(UI.Docked(stage,
			(Dock.Bottom, UI.Stack(time, UI.Docked(status, (Dock.Right, play))))), 15, 15, 15, 15));
		try
		{
			await File.WriteAllBytesAsync(path, data);
			if (!IsVisible) return;
			// The source is set once the window has loaded, so playback starts with the window.
			dialog.Loaded += (_, _) =>
			{
				player.Source = new Uri(path);
				player.Play();
				timer.Start();
			};
			// Blocks until the window closes, after which the finally block stops the timer,
			// releases the player and deletes the file.
			dialog.ShowDialog();
		}
		finally
		{
			timer.Stop();
			player.Close();
			try { File.Delete(path); }
			catch (IOException) { }
		}
	});

	/// <summary>
	/// Records up to two minutes of microphone audio and uploads it as a WAV voice note to the chat
	/// open when the dialog started.
	/// </summary>
	void Voice()
	{
		if (main.ActiveCall != null)
		{
			MessageBox.Show(this, "Încheie apelul înainte de înregistrare.");
			return;
		}
		var peer = Peer;
		var dialog = new Shell(Pref, "Mesaj vocal", 410, 300, 355, 270) { Owner = this };
		var note = UI.T("Apasă Înregistrează pentru a permite captarea sunetului. Limita este de 2 minute.", 13, false, null);
		note.TextWrapping = TextWrapping.Wrap;
		var duration = UI.T("00:00", 30, true, null);
		duration.HorizontalAlignment = HorizontalAlignment.Center;
		var capture = UI.Btn("Înregistrează", () => { }, true);
		var listen = UI.Btn("Ascultă", () => { }, false);
		var submit = UI.Btn("Trimite", () => { }, false);
		listen.IsEnabled = submit.IsEnabled = false;
		var meter = new ProgressBar { Minimum = 0, Maximum = 120, Height = 5, Foreground = UI.Accent };
		using var buffer = new MemoryStream();
		using var preview = new SoundPlayer();
		WaveInEvent? mic = null;
		byte[]? recording = null;
		var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
		var closed = false;
		// Stops the timer and asks the device to stop; the rest of the cleanup runs in
		// RecordingStopped.
		void Stop()
		{
			timer.Stop();
			capture.IsEnabled = false;
			mic?.StopRecording();
		}
		timer.Tick += (_, _) =>
		{
			// Recording is 16 kHz, 16-bit mono, which is 32000 bytes per second, so 64000 buffered
			// bytes show as 00:02.
			var length = TimeSpan.FromSeconds(buffer.Length / 32000.0);
			duration.Text = length.ToString(@"mm\:ss");
			meter.Value = length.TotalSeconds;
			if (length.TotalSeconds >= 120) Stop();
		};
		capture.Click += (_, _) =>
		{
			try
			{
				// A second click on the capture button stops the recording in progress.
				if (mic != null) { Stop(); return; }
				preview.Stop();
				recording = null;
				listen.IsEnabled = submit.IsEnabled = false;
				buffer.SetLength(0);
				buffer.Position = 0;
				mic = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 100 };
				mic.DataAvailable += (_, e) =>
				{
					// Audio arrives on a capture thread; the lock and the closed flag stop writes
					// to the buffer once the dialog has closed and released it.
					lock (buffer) { if (!closed) buffer.Write(e.Buffer, 0, e.BytesRecorded); }
				};
				// Marshalled to the UI thread, where it disposes the device and turns the raw
				// samples into a WAV file.
				mic.RecordingStopped += (_, e) => Dispatcher.InvokeAsync(() =>
				{
					if (closed) return;
					timer.Stop();
					mic?.Dispose();
					mic = null;
					capture.IsEnabled = true;
					capture.Content = "Reia";
					// Less than 3200 bytes, a tenth of a second, counts as too short.
					if (e.Exception != null || buffer.Length < 3200)
					{
						note.Text = "Înregistrare indisponibilă sau prea scurtă.";
						return;
					}
					using var wave = new MemoryStream();
					// Wraps the raw samples in a WAV header of the same format so the preview
					// player and receivers can play them.
					using (var writer = new WaveFileWriter(wave, new WaveFormat(16000, 16, 1)))
						writer.Write(buffer.ToArray(), 0, (int)buffer.Length);
					recording = wave.ToArray();
					listen.IsEnabled = submit.IsEnabled = true;
					note.Text = "Ascultă înainte de trimitere. Închide fereastra pentru a renunța.";
				});
				mic.StartRecording();
				timer.Start();
				capture.Content = "Oprește";
				note.Text = "Se înregistrează pentru " + main.ChatName(peer);
			}
			catch (Exception)
			{
				timer.Stop();
				mic?.Dispose();
				mic = null;
				note.Text = "Microfon indisponibil. Verifică dispozitivul și permisiunile Windows.";
				capture.IsEnabled = true;
			}
		};
		listen.Click += (_, _) =>
		{
			if (recording == null) return;
			preview.Stop();
			preview.Stream = new MemoryStream(recording);
			preview.Play();
		};
		// Buttons stay disabled during upload; on failure the message is shown and they are
		// re-enabled unless the dialog has closed.
		submit.Click += async (_, _) =>
		{
			if (recording == null) return;
			capture.IsEnabled = submit.IsEnabled = false;
			try
			{
				await Api.UploadBytes(peer, "Voce-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".wav", recording);
				if (!closed) dialog.Close();
				await main.Refresh();
			}
			catch (Exception x)
			{
				if (closed) return;
				note.Text = x.Message;
				capture.IsEnabled = submit.IsEnabled = true;
			}
		};
		// Marks the dialog closed under the same lock as the writer, then releases the device and
		// stops playback.
		dialog.Closed += (_, _) =>
		{
			lock (buffer) closed = true;
			timer.Stop();
			mic?.Dispose();
			preview.Stop();
		};
		var buttons = UI.Row(capture, UI.Margin(listen, 4, 0, 4, 0), submit);
		buttons.HorizontalAlignment = HorizontalAlignment.Center;
		dialog.SetPage(UI.Scroll(UI.Margin(UI.Stack(UI.T(main.ChatName(peer), 17, true, null),
			UI.Margin(duration, 0, 5, 0, 8), meter, UI.Margin(note, 0, 13, 0, 13), buttons), 17, 14, 17, 14)));
		dialog.ShowDialog();
	}

	/// <summary>
	/// Shows the pending reply above the compose box, or clears the pending entry when its message
	/// is missing or deleted.
	/// </summary>
	void ShowReply()
	{
		var message = main.Thread(Peer).FirstOrDefault(m => m.Id == replies.GetValueOrDefault(Peer) && !m.Deleted);
		if (message == null)
		{
			replies.Remove(Peer);
			replyPanel.Visibility = Visibility.Collapsed;
			replyPanel.Child = null;
			return;
		}
		replyPanel.Visibility = Visibility.Visible;
		replyPanel.Background = UI.Tint;
		replyPanel.Child = UI.Docked(UI.Margin(UI.T("↪  " + message.From + "   " + message.DisplayText.ReplaceLineEndings(" "),
			13, true, null), 10, 0, 0, 0), (Dock.Right, UI.Symbol("\uE8BB", "Anulează răspunsul", () =>
		{
			replies.Remove(Peer);
			ShowReply();
		})));
	}

	/// <summary>
	/// Shows the given message: raises the page size so it is included, clears the search, redraws
	/// and highlights its bubble for two seconds.
	/// </summary>
	public void Jump(long id)
	{
		// The number of messages from the target onward is the page size needed to include it.
		var count = main.Thread(Peer).Count(m => m.Id >= id);
		if (count == 0) return;
		limits[Peer] = Math.Max(count, limits.GetValueOrDefault(Peer, 100));
		query = "";
		Rebuild();
		// Loaded priority runs after layout, so the bubble exists and can be scrolled into view.
		Dispatcher.InvokeAsync(() =>
		{
			var row = messages.Children.OfType<Border>().FirstOrDefault(b => b.Tag is long tag && tag == id);
			if (row == null) return;
			row.BringIntoView();
			row.BorderBrush = UI.Link;
			row.BorderThickness = new(2);
			var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
			timer.Tick += (_, _) =>
			{
				timer.Stop();
				row.BorderThickness = new(0);
			};
			timer.Start();
		}, DispatcherPriority.Loaded);
	}

	/// <summary>
	/// Re-renders the thread in place, keeping the scroll offset unless the view was at the bottom.
	/// </summary>
	public void RefreshChanges()
	{
		var offset = timeline.VerticalOffset;
		var end = AtEnd;
		messages.Children.Clear();
		RenderMessages();
		ShowReply();
		if (end) timeline.ScrollToEnd();
		else timeline.ScrollToVerticalOffset(offset);
	}

	/// <summary>
	/// Builds the menu for one message: reactions, reply, copy, star and pin for all, and edit and
	/// delete only for one's own messages.
	/// </summary>
	ContextMenu Actions(Message m)
	{
		var menu = new ContextMenu();
		var reactions = UI.Row();
		foreach (var code in new[] { "❤\uFE0F", "👍", "😂", "😮", "😢", "🔥" })
		{
			// Reactions are stored as comma-separated "user:code" pairs; clicking one's own
			// reaction sends an empty code to withdraw it.
			var mine = m.Reactions.Split(',').Contains(Api.Me + ":" + code);
			var button = UI.Btn(ReactionIcon(code, 24), () =>
			{
				menu.IsOpen = false;
				Change("react", mine ? "" : code);
			}, false);
			button.ToolTip = mine ? "Retrage reacția" : code;
			button.FontSize = 18;
			button.Padding = new(6);
			if (mine) button.Background = UI.Tint;
			reactions.Children.Add(button);
		}
		menu.Items.Add(new MenuItem { Header = reactions, StaysOpenOnClick = true });
		Item("Răspunde", () =>
		{
			replies[Peer] = m.Id;
			ShowReply();
			compose.Focus();
		});
		Item("Copiază mesajul", () => Guard(() =>
		{
			Clipboard.SetText(m.Body);
			return Task.CompletedTask;
		}));
		Item(m.Star ? "Elimină din favorite" : "Adaugă la favorite", () => Change("star", m.Star ? "0" : "1"));
		Item(m.Pinned ? "Desprinde pentru toți" : "Fixează pentru toți", () => Change("pin", m.Pinned ? "0" : "1"));
		if (m.From != Api.Me) return menu;
		// Files and buzzes cannot be edited.
		if (m.FileName == null && m.Body != "BUZZ!!!") Item("Editează mesajul", Edit);
		Item("Șterge pentru toți", () =>
		{
			if (MessageBox.Show(this, "Ștergi mesajul și eventualul atașament din conversație?", "Ștergere",
					MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
				Change("delete-message");
		});
		return menu;

		void Item(string text, Action click)
		{
			var item = new MenuItem { Header = text, Padding = new(8, 4, 12, 4) };
			item.Click += (_, _) => click();
			menu.Items.Add(item);
		}
		// Every change goes by message id with an empty chat id, followed by a refresh.
		void Change(string op, string value = "") => Guard(async () =>
		{
			await Api.Call(op, "", value, m.Id);
			await main.Refresh();
		});
		void Edit()
		{
			var dialog = new Shell(Pref, "Editează mesajul", 440, 300, 340, 235) { Owner = this };
			var input = new TextBox
			{
				Text = m.Body, MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top,
			};
			dialog.SetPage(UI.Margin(UI.Docked(input, (Dock.Bottom,
				UI.Margin(UI.Btn("Salvează", () => dialog.DialogResult = true, true), 0, 12, 0, 0))), 15, 15, 15, 15));
			// Sends an edit only when the trimmed text differs from the stored body.
			if (dialog.ShowDialog() == true && input.Text.Trim() != m.Body)
				Guard(async () =>
				{
					await Api.Edit(Peer, m, input.Text.Trim());
					await main.Refresh();
				});
		}
	}

	/// <summary>
	/// Some reaction codes are drawn as emoticons, the others as plain text.
	/// </summary>
	FrameworkElement ReactionIcon(string code, int size)
	{
		var emote = code switch
		{
			"❤\uFE0F" => 7,
			"😂" => 12,
			"😮" => 5,
			"😢" => 15,
			"🔥" => 29,
			_ => -1,
		};
		if (emote >= 0) return new Expression(emote, size, Pref.Motion, false);
		return UI.T(code, size - 2, true, "#CF8700");
	}

	/// <summary>
	/// Adds a quote of the replied message above the text and a row of reaction counts below it.
	/// </summary>
	void Details(Message m, StackPanel block)
	{
		if (m.Reply > 0)
		{
			var original = main.History.FirstOrDefault(x => x.Id == m.Reply && main.Belongs(x, Peer));
			var quote = original == null ? "Mesaj indisponibil" : original.From + "   " + original.DisplayText.ReplaceLineEndings(" ");
			var link = UI.Btn(UI.T("↪  " + quote, 12, true, null), () => Jump(m.Reply), false);
			link.Background = UI.Tint;
			link.Foreground = UI.Link;
			link.Padding = new(7, 4, 7, 4);
			link.MaxWidth = 320;
			link.HorizontalContentAlignment = HorizontalAlignment.Left;
			// Inserted at index 0 so the quote sits above the message text.
			block.Children.Insert(0, UI.Margin(link, 0, 0, 0, 3));
		}
		if (m.Reactions.Length > 0)
		{
			var all = m.Reactions.Split(',');
			var row = UI.Row();
			// Groups by the code after the colon: "ana:👍,dan:👍" gives one icon with count 2.
			foreach (var group in all.GroupBy(x => x.Split(':')[1]))
			{
				row.Children.Add(ReactionIcon(group.Key, 18));
				row.Children.Add(UI.Margin(UI.T(group.Count().ToString(), 12, true, null), 4, 0, 9, 0));
			}
			row.ToolTip = string.Join("\n", all);
			block.Children.Add(UI.Margin(row, 0, 5, 0, 1));
		}
	}

	/// <summary>
	/// Shows the chat's encryption state and, where allowed, lets the user create or import the
	/// shared key.
	/// </summary>
	void Privacy()
	{
		var target = Peer;
		var fingerprint = Api.Fingerprint(target);
		var create = string.IsNullOrEmpty(fingerprint);
		var dialog = new Shell(Pref, "Criptarea conversației", 478, 545, 370, 350) { Owner = this };
		var content = UI.Stack(UI.T(main.ChatName(target), 19, true, null));
		Note("Cheia comună protejează conținutul mesajelor și fișierele noi. Istoricul vechi, participanții, orele, reacțiile și activitățile de joc rămân vizibile serverului.");
		// Without a key in a conference, only the owner may create one.
		if (create && main.Conference(target) is { } room && room.Owner != Api.Me)
		{
			Note("Creatorul conferinței trebuie să genereze cheia și să ți-o transmită separat.");
		}
		else if (!create && Api.HaveKey(target))
		{
			Note("Cheia este activă pe acest dispozitiv. Amprentă");
			Note(fingerprint);
			Note("Folosește copia păstrată la activare pentru celelalte dispozitive. Nu trimite cheia într-un mesaj Valraren!.");
		}
		else
		{
			if (create)
				Note("Activarea este permanentă pentru această conversație. Toți participanții au nevoie de versiunea 0.21 sau mai nouă. Păstrează cheia într-un loc sigur și transmite-o personal printr-un canal separat, verificat. Nu o trimite aici.");
			else
				Note("Cere cheia printr-un canal separat și verifică amprenta cu persoana care a activat criptarea. Amprentă • " + fingerprint);
			// A new key is generated and read-only; importing needs the user to type it.
			var secret = new TextBox
			{
				IsReadOnly = create, Text = create ? Client.GenerateCode() : "", MaxLength = 60,
				FontFamily = new FontFamily("Consolas"), FontSize = 14, TextWrapping = TextWrapping.Wrap,
			};
			content.Children.Add(UI.Margin(secret, 0, 15, 0, 8));
			var confirm = new CheckBox { Content = create ? "Am păstrat cheia pentru toți participanții" : "Am verificat cheia cu expeditorul" };
			content.Children.Add(confirm);
			var action = UI.Btn(create ? "Activează criptarea" : "Importă cheia", () => { }, true);
			action.IsEnabled = false;
			// The action stays disabled until the confirmation box is checked.
			confirm.Click += (_, _) => action.IsEnabled = confirm.IsChecked == true;
			var error = UI.T("", 13, false, "#A62747");
			error.TextWrapping = TextWrapping.Wrap;
			action.Click += async (_, _) =>
			{
				action.IsEnabled = confirm.IsEnabled = false;
				try
				{
					await Api.SetKey(target, secret.Text, create);
					// After the key is set, stored messages of this chat are replaced in place
					// with their unlocked form, then the chat is redrawn.
					for (var i = 0; i < main.History.Count; i++)
						if (main.Belongs(main.History[i], target))
							main.History[i] = Api.Unlock(main.History[i]);
					if (dialog.IsVisible)
					{
						dialog.Close();
						Rebuild();
					}
					await main.Refresh();
				}
				catch (Exception x)
				{
					error.Text = x.Message;
					confirm.IsEnabled = action.IsEnabled = true;
				}
			};
			content.Children.Add(UI.Margin(action, 0, 14, 0, 5));
			content.Children.Add(error);
		}
		dialog.SetPage(UI.Scroll(UI.Margin(content, 20, 18, 20, 20)));
		dialog.ShowDialog();

		TextBlock Note(string text)
		{
			var line = UI.T(text, 14, false, null);
			line.TextWrapping = TextWrapping.Wrap;
			content.Children.Add(UI.Margin(line, 0, 12, 0, 0));
			return line;
		}
	}

	void OpenProfile()
	{
		if (IsRoom) main.ManageRoom(Peer, this);
		else main.ViewProfile(Peer, this);
	}

	void TogglePhotos()
	{
		showPhotos = !showPhotos;
		Fit();
	}
	void ManageRoom() => main.ManageRoom(Peer, this);
	void CallAudio() => main.StartCall(Peer, false);
	void CallVideo() => main.StartCall(Peer, true);
	void HeadClicked(object sender, MouseButtonEventArgs e) => OpenProfile();
	void NameClicked(object sender, MouseButtonEventArgs e) => OpenProfile();
	/// <summary>
	/// A click bursts the backdrop locally; Ctrl+click in a private chat also sends the point in
	/// thousandths, so 400 px of 800 becomes 500.
	/// </summary>
	async void SceneDown(object sender, MouseButtonEventArgs e)
	{
		if (scene.Child is not Scenery backdrop || !Pref.Motion || backdrop.Paused
				|| backdrop.ActualWidth <= 0 || backdrop.ActualHeight <= 0) return;
		var point = e.GetPosition(backdrop);
		backdrop.Burst(point);
		if (IsRoom || Keyboard.Modifiers != ModifierKeys.Control) return;
		try { await Api.Ripple(Peer, (int)(1000 * point.X / backdrop.ActualWidth), (int)(1000 * point.Y / backdrop.ActualHeight)); }
		catch (Exception exception) { if (IsVisible) notice.Text = exception.Message; }
	}
	/// <summary>
	/// Pauses or resumes the backdrop on a right-button release unless the click ended on text.
	/// </summary>
	void SceneUp(object sender, MouseButtonEventArgs e)
	{
		if (scene.Child is Scenery backdrop && e.OriginalSource is not TextBlock) backdrop.Pause();
	}
	/// <summary>
	/// Reaching the bottom by scrolling reports the newest message as read.
	/// </summary>
	void TimelineScrolled(object sender, ScrollChangedEventArgs e) { if (AtEnd) Read(); }
	void SendBuzz() => Send(true);
	void SendMessage() => Send(false);
	/// <summary>
	/// Enter sends; Shift+Enter is left to the box, which inserts a new line.
	/// </summary>
	void ComposeEnter(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
		e.Handled = true;
		Send(false);
	}
	/// <summary>
	/// Sends a typing signal at most every two seconds, and never in conferences, for empty text,
	/// or while drafts are being swapped.
	/// </summary>
	void ComposeChanged(object sender, TextChangedEventArgs e)
	{
		if (IsRoom || switching || !Pref.Typing || compose.Text.Length == 0 || Peer == "" || DateTime.UtcNow < nextTyping) return;
		nextTyping = DateTime.UtcNow.AddSeconds(2); _ = Signal("typing", Peer);
	}
	void ComposeBuzzKey(object sender, KeyEventArgs e)
	{
		if (Keyboard.Modifiers != ModifierKeys.Control || e.Key != Key.G) return;
		e.Handled = true;
		Send(true);
	}
	/// <summary>
	/// F11 toggles full screen and Esc only leaves it; held-key repeats are swallowed without
	/// toggling again.
	/// </summary>
	void ScreenKey(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.F11 && !(full && e.Key == Key.Escape)) return;
		if (!e.IsRepeat) ToggleScreen();
		e.Handled = true;
	}
	/// <summary>
	/// Cancels the paste command when the data holds a bitmap and sends it as a picture instead.
	/// </summary>
	void ComposePasting(object sender, DataObjectPastingEventArgs e)
	{
		if (!e.SourceDataObject.GetDataPresent(DataFormats.Bitmap)
				|| e.SourceDataObject.GetData(DataFormats.Bitmap) is not BitmapSource image) return;
		e.CancelCommand();
		PastePicture(image);
	}
	/// <summary>
	/// Handles Ctrl+V with an image on the clipboard; a clipboard access error just swallows the
	/// keystroke.
	/// </summary>
	void PasteKey(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control || !compose.IsKeyboardFocusWithin) return;
		try
		{
			if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
			{
				e.Handled = true;
				PastePicture(image);
			}
		}
		catch (COMException) { e.Handled = true; }
	}
	void Resized(object sender, SizeChangedEventArgs e) => Fit();
	/// <summary>
	/// Accepts exactly one dropped file and asks before uploading it to the current chat.
	/// </summary>
	void FileDropped(object sender, DragEventArgs e)
	{
		if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: 1 } paths) return;
		e.Handled = true;
		var target = Peer;
		if (MessageBox.Show(this, $"Trimiți {Path.GetFileName(paths[0])} către {main.ChatName(target)}?",
				"Atașament", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
		{
			Upload(target, paths[0]);
		}
	}
	void Rendered(object? sender, EventArgs e) => Read();
	/// <summary>
	/// Stores the size and position only for a normal, non-full-screen window, so the next open
	/// starts framed; settings are saved in every case.
	/// </summary>
	void SaveBounds(object? sender, System.ComponentModel.CancelEventArgs e)
	{
		if (!full && WindowState == WindowState.Normal)
		{
			Pref.ChatWidth = Width; Pref.ChatHeight = Height;
			Pref.ChatPosition = new Point(Left, Top);
		}
		Save();
	}
}
