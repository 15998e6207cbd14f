/*
 * Builds the main window's conference list, the dialogs for creating conferences and managing
 * participants, the account security dialog, the song-status prompt, the Sudoku board launcher and
 * re-login to a local server. Most actions run through Guard, then wait for the shared busy flag
 * to drop before calling Refresh, so the list is rebuilt from fresh Data. Async work records
 * generation before awaiting and stops if it has changed or the window has closed. ReconnectLocal
 * replaces Api with a new logged-in Client and disposes the old one.
 */
using System.Diagnostics; using System.IO; using System.Net; using System.Net.Http; using System.Net.Http.Json; using System.Net.Sockets; using System.Runtime.InteropServices; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging;

namespace LorviVex;
public partial class Main:Shell {
	/// <summary>
	/// The search is trimmed and matched case-insensitively in the current culture. Pending
	/// invitations (Since&lt;0) come first, then rooms whose latest message has the highest Id; a
	/// room with no messages sorts as 0, so it goes below any room with messages in the same group.
	/// </summary>
	void ListRooms(){var visible=Data!.Rooms.Where(r=>r.Title.Contains(search.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)).OrderByDescending(r=>r.Since<0).ThenByDescending(r=>Thread(r.Id).LastOrDefault()?.Id??0).ToArray();
		count.Text="CONFERINȚE   "+visible.Length;
		// The empty-state text depends on whether there are no rooms at all or the filter hides
		// them all. Rows are appended to rows and never removed here.
		if(visible.Length==0){var empty=UI.Stack(RoomIcon(),UI.Margin(UI.T(Data!.Rooms.Length==0?"Adună-ți prietenii":"Nicio conferință găsită",16),0,12,0,9),UI.Btn("Conferință nouă",NewRoom,true));
			empty.HorizontalAlignment=HorizontalAlignment.Center;rows.Children.Add(UI.Margin(empty,0,34,0,0));}
		foreach(var room in visible){bool invitation=room.Since<0;var last=Thread(room.Id).LastOrDefault();
			// The status line shows the inviter for an invitation, the creator when the thread is
			// empty, and otherwise the sender and text, with line breaks turned into spaces to
			// keep one line.
			string status=invitation?"Invitație de la "+room.Owner:last==null?"Creată de "+room.Owner:last.From+" • "+last.DisplayText.ReplaceLineEndings(" ");
			var title=UI.T(room.Title,15);title.ToolTip=room.Title;
			var open=UI.Btn(UI.Docked(UI.Margin(UI.Stack(title,UI.Margin(UI.T(status,12,false,"#706A80"),0,3,0,0)),12,0,0,0),(Dock.Left,RoomIcon())),()=>{if(invitation)Respond(room);else Open(room.Id);},false);
			open.HorizontalAlignment=HorizontalAlignment.Left;int unread=RoomUnread(room);
			var actions=UI.Row();actions.VerticalAlignment=VerticalAlignment.Center;
			// The badge appears only for an invitation ("Răspund") or when there are unread
			// messages, and then it shows the count. It triggers the same action as the row.
			if(invitation||unread>0)actions.Children.Add(UI.Btn(invitation?"Răspund":unread.ToString(),()=>{if(invitation)Respond(room);else Open(room.Id);},true));
			// The manage menu is offered only for rooms already joined.
			if(!invitation)actions.Children.Add(UI.Btn("•••",()=>ManageRoom(room.Id,this)));
			rows.Children.Add(UI.Margin(UI.Docked(open,(Dock.Right,actions)),4,4,12,0));}}
	/// <summary>
	/// Yes accepts, No sends room-leave to decline, and Cancel does nothing.
	/// </summary>
	void Respond(Room r){var answer=MessageBox.Show(this,r.Owner+" te invită în „"+r.Title+"”. Accepți? Vei vedea doar mesajele noi. Alege Nu pentru a refuza.","Invitație",MessageBoxButton.YesNoCancel);
		if(answer==MessageBoxResult.Cancel)return;Guard(async()=>{await Api.Call(answer==MessageBoxResult.Yes?"room-accept":"room-leave",r.Id);await RefreshRooms();
			// The room opens only if, after the refresh, it still exists and is no longer an
			// invitation; a missing room makes the lifted comparison false.
			if(answer==MessageBoxResult.Yes&&Conference(r.Id)?.Since>=0)Open(r.Id);});}
	/// <summary>
	/// Polls every 50 ms until the shared busy flag clears or the window closes, so that two
	/// refreshes never overlap.
	/// </summary>
	async Task RefreshRooms(){while(busy&&!closed)await Task.Delay(50);await Refresh();}
	/// <summary>
	/// Only contacts in state "ok" (confirmed friends) can be invited.
	/// </summary>
	void NewRoom(){if(Data==null)return;var friends=Data.Contacts.Where(c=>c.State=="ok").ToArray();
		if(friends.Length==0){MessageBox.Show(this,"Adaugă mai întâi un prieten confirmat.");return;}
		var d=new Shell(Pref,"Conferință nouă",392,492,345,370){Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
		// The submit action is a no-op placeholder; the real handler is attached to Click below.
		// The button starts disabled.
		var title=new TextBox{MaxLength=40};var list=UI.Stack();var selected=new HashSet<string>();var submit=UI.Btn("Creează și invită",()=>{},true);submit.IsEnabled=false;
		// Enabled only with a non-blank title and 1 to 31 selected friends, for example 32 ticks
		// disables it.
		title.TextChanged+=(_,_)=>submit.IsEnabled=title.Text.Trim().Length>0&&selected.Count>0&&selected.Count<=31;
		foreach(var c in friends){var box=new CheckBox{Content=UI.Row(UI.Avatar(Api,c.Id,c.Face,32,UI.Dot(c.Online,c.Status)),UI.Margin(UI.T(c.Display+(c.Nickname==""?"":"  ·  "+c.Id),14),10,0,0,0))};box.VerticalContentAlignment=VerticalAlignment.Center;box.Margin=new Thickness(4,6,0,6);
			box.Click+=(_,_)=>{if(box.IsChecked==true)selected.Add(c.Id);else selected.Remove(c.Id);
				// The checkbox is re-synced from the set, so its visual state always matches
				// selected.
				submit.IsEnabled=title.Text.Trim().Length>0&&selected.Count>0&&selected.Count<=31;box.IsChecked=selected.Contains(c.Id);};list.Children.Add(box);}
		// Repeats the enable rule, so a click that arrives after the state has changed does
		// nothing. The button is disabled while the room is created, so a second click sends
		// nothing more.
		submit.Click+=(_,_)=>Guard(async()=>{var name=title.Text.Trim();if(name.Length==0||selected.Count==0||selected.Count>31)return;
			submit.IsEnabled=false;var id=await Api.CreateRoom(name,selected);d.DialogResult=true;await RefreshRooms();
			// Api.CreateRoom returns the new id. If that id is missing from the refreshed list, the user
			// is told that some invitations failed.
			if(!Data!.Rooms.Any(r=>r.Id==id))MessageBox.Show(this,"S-a creat „"+name+"”. Unele invitații nu au putut fi trimise.");else Open(id);});
		var head=UI.Stack(UI.T("Numele conferinței",16),UI.Margin(title,0,7,0,15),UI.Margin(UI.T("Invită până la 31 de prieteni",13),0,0,0,8));
		d.SetPage(UI.Margin(UI.Docked(UI.Scroll(list),(Dock.Top,head),(Dock.Bottom,UI.Margin(submit,0,12,0,0))),20,18,20,18));
		d.Loaded+=(_,_)=>title.Focus();if(d.ShowDialog()==true)Guard(async()=>{if(!await ReloadConferences())MessageBox.Show(this,"Prietenii nu s-au putut încărca.");});}
	/// <summary>
	/// Reloads the data and shows the conference list; false when no data could be loaded.
	/// </summary>
	async Task<bool> ReloadConferences(){await RefreshRooms();SwitchList(true,false);return Data!=null;}
	// Participants and invitations belong only to the conference creator.
	public void ManageRoom(string id,Window parent){var r=Conference(id);if(r==null||r.Since<0)return;
		var d=new Shell(Pref,"Participanți",394,488,345,360){Owner=parent,WindowStartupLocation=WindowStartupLocation.CenterOwner};bool owner=r.Owner==Api.Me;
		// Action buttons never target the current user. After each action, the dialog closes and
		// reopens itself through recursion, so the list is rebuilt from the refreshed room.
		var list=UI.Stack();void Row(string person,string role,string action,string label){var row=UI.Row(UI.T(person,14,true),UI.Margin(UI.T(role,12,color:"#706A80"),10,0,0,0));row.Width=305;if(action!=""&&person!=Api.Me)row.Children.Add(UI.Margin(UI.Btn(label,()=>Guard(async()=>{await Api.Call(action,id,person);await RefreshRooms();(d.Content as FrameworkElement)!.DataContext=null;d.Close();ManageRoom(id,parent);})),10,0,0,0));list.Children.Add(UI.Margin(row,0,5,0,5));}
		// Only the owner gets remove buttons, and never on their own row.
		foreach(string person in r.People)Row(person,person==r.Owner?"Creator":"Membru",owner&&person!=Api.Me?"room-kick":"","Elimină");
		// Withdrawing an invitation uses the same room-kick call as removing a member.
		if(owner){foreach(string person in r.Invited)Row(person,"Invitat","room-kick","Retrage");
			// Confirmed friends who are neither members nor already invited.
			var invitable=Data!.Contacts.Where(c=>c.State=="ok"&&!r.People.Contains(c.Id)&&!r.Invited.Contains(c.Id)).ToList();if(invitable.Count>0)list.Children.Add(UI.Margin(UI.T("Invită prieteni",15,true),0,14,0,6));
			foreach(var c in invitable)Row(c.Id,"Prieten","room-invite","Invită");}
		// Members must confirm leaving. The owner's button closes the conference for everyone
		// without asking.
		var leave=UI.Btn(owner?"Închide conferința pentru toți":"Părăsește conferința",()=>Guard(async()=>{if(!owner){var answer=MessageBox.Show(this,"Nu vei mai putea prelua conferința aceleiași invitații. Continui?","Confirmare",MessageBoxButton.YesNo);if(answer!=MessageBoxResult.Yes)return;}
			// Deleting local history removes this room's entry from the Peers of the identity
			// matching the current account.
			await Api.Call(owner?"room-close":"room-leave",id);if(MessageBox.Show(this,"Ștergi toată istoria locală a conferinței?","Istoric local",MessageBoxButton.YesNo)==MessageBoxResult.Yes)Pref.Identities.FirstOrDefault(i=>i.Id==Api.Me)?.Peers.Remove(id);
			d.DialogResult=true;await RefreshRooms();ChatWindow?.Rebuild();}));UI.Style(leave,Control.ForegroundProperty,"Danger");
		d.SetPage(UI.Margin(UI.Docked(UI.Scroll(list),(Dock.Top,UI.Margin(UI.T(r.Title,18,true),0,0,0,10)),(Dock.Bottom,UI.Margin(leave,0,10,0,0))),20,18,20,16));d.ShowDialog();}
	// ------------------------------------------------------------ media
	public static readonly string[] Tunes={"Bună!","Bravo!","Mi-e dor","Petrecere!","Ups!","Somn ușor"};
	public static readonly Dictionary<string,string> Activities=new(){{"sudoku","Sudoku Battle"},{"xo","X și 0"},{"four","Patru în linie"},{"draw","Desen în doi"}};
	public static readonly string[] ColorsList={"#773890","#2257A0","#007578","#177047","#A12237","#B02269","#AB4608","#916409","#473393","#76452E","#414953","#181821"};
	/// <summary>
	/// 25 cosine-eased frames: value (1−cos(iπ/24))/2 goes from 0 at i=0 through 0.5 at i=12 to 1
	/// at i=24, slow at both ends.
	/// </summary>
	static readonly DrawingImage[] logoFrames=Enumerable.Range(0,25).Select(i=>UI.PresenceFrame((1-Math.Cos(i*Math.PI/24))/2)).ToArray();
	/// <summary>
	/// generation is captured before awaiting, and the result is dropped if it changes or the
	/// window closes during the media query. Errors are thrown as messages for the caller to show.
	/// </summary>
	async Task CurrentTrack(){int gen=generation;
		var manager=await Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager.RequestAsync();var session=manager.GetCurrentSession();
		if(session==null||session.GetPlaybackInfo()?.PlaybackStatus!=Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)throw new Exception("Pornește o melodie într-un player care apare în comenzile media Windows.");
		var properties=await session.TryGetMediaPropertiesAsync();if(gen!=generation||closed)return;
		// The "♫ " prefix is two characters, so a length of 2 or less means both artist and title
		// were blank.
		string text="♫ "+string.Join(" – ",new[]{properties.Artist,properties.Title}.Where(x=>!string.IsNullOrWhiteSpace(x)));if(text.Length<=2)throw new Exception("Playerul nu oferă titlul melodiei.");
		// Cuts to 80 characters, or 79 when index 79 is a high surrogate, so an emoji at positions
		// 80–81 is dropped whole instead of being split.
		if(text.Length>80)text=text[..(char.IsHighSurrogate(text[79])?79:80)];
		// The user can edit the suggestion; a blank answer leaves the status unchanged.
		string? status=Ask("Melodia curentă","Status vizibil prietenilor",text,80);if(!string.IsNullOrWhiteSpace(status))SetStatus(status);}
	internal static TextBox ProfileTextBox(string key,string value){return new TextBox{Name=key,Text=value,MaxLength=40,Height=37};}
	/// <summary>
	/// Shows a new recovery code once, selected so it can be copied.
	/// </summary>
	void RecoveryCodeWindow(string code){var d=new Shell(Pref,"Cod de recuperare",400,260,340,240){Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};var box=new TextBox{Text=code,IsReadOnly=true,Height=40};
		d.SetPage(UI.Margin(UI.Stack(UI.T("Păstrează codul într-un loc sigur. Nu va mai fi afișat.",13,wrap:true),UI.Margin(box,0,10,0,12),UI.Btn("Am salvat codul",d.Close,true)),20,18,20,14));d.Loaded+=(_,_)=>{box.Focus();box.SelectAll();};d.ShowDialog();}
	/// <summary>
	/// Reloads the session data after a security change.
	/// </summary>
	Task RefreshSecurity()=>Refresh();
	/// <summary>
	/// Passed to Login as the callback that asks for a one-time code.
	/// </summary>
	string AskOtp(){return Ask("Verificare în doi pași","Codul de șase cifre din aplicație","",6);}
	/// <summary>
	/// Server security state (info) is fetched first. Every label and branch below reads this
	/// snapshot, not live values.
	/// </summary>
	public void SecurityDialog(){Guard(async()=>{var info=await Api.Security();
		var d=Dialog("Securitatea contului",445,580);var password=new PasswordBox{MaxLength=128,Height=40};var otp=new TextBox{MaxLength=6};var err=UI.T("",13,false,"#A62747");err.TextWrapping=TextWrapping.Wrap;
		var email=new TextBox{Text=info.Mail,MaxLength=254};var verify=new TextBox{MaxLength=8};
		var toggle=UI.Btn(info.Otp?"Dezactivează verificarea":"Configurează verificarea",()=>{},true);
		var mailSend=UI.Btn("Trimite codul de confirmare",()=>{},false);
		// This local busy only blocks closing the dialog while a recovery code is being generated.
		var mailConfirm=UI.Btn("Confirmă adresa",()=>{},true);bool busy=false;
		var body=UI.Stack(UI.T("Verificare în doi pași",19,true),UI.Margin(Note(info.Otp?"Activă. Pentru dezactivare confirmă parola și un cod nou.":"La conectarea cu parola vei introduce și un cod temporar din aplicația de autentificare."),0,7,0,13),UI.T("Parola actuală",13,true),UI.Margin(password,0,6,0,10));
		// The code field is shown only when verification is already on. Turning it on asks for the
		// code in ToggleTwoStep's key screen.
		if(info.Otp){body.Children.Add(UI.T("Cod din aplicație",13,true));body.Children.Add(UI.Margin(otp,0,6,0,8));}body.Children.Add(toggle);
		body.Children.Add(UI.Margin(UI.T("Recuperare prin e-mail",17,true),0,20,0,7));
		// E-mail recovery controls appear only when the server reports SMTP configured.
		if(info.Smtp){body.Children.Add(Note(info.Mail==""?"Adaugă o adresă și confirmă parola de mai sus.":"Adresă confirmată • "+info.Mail));body.Children.Add(UI.Margin(email,0,8,0,6));body.Children.Add(mailSend);
			// The mailed code is typed here with the password above.
			body.Children.Add(UI.Margin(UI.T("Codul primit prin e-mail",13,true),0,12,0,6));body.Children.Add(verify);body.Children.Add(UI.Margin(mailConfirm,0,8,0,0));}
		else body.Children.Add(Note("Acest server nu are serviciul de e-mail configurat. Folosește Cod de recuperare din meniul Cont."));
		body.Children.Add(UI.Margin(UI.T("Cod de recuperare",17,true),0,20,0,7));
		// The form is disabled during the request and re-enabled only on failure, where the error
		// is shown inline.
		var create=UI.Btn(info.Codes>0?"Generează un cod nou":"Generează cod de recuperare",async()=>{err.Text="";busy=true;body.IsEnabled=false;
			try{string code=await Api.Recovery(password.Password,otp.Text);busy=false;RecoveryCodeWindow(code);}
			catch(Exception ex){busy=false;body.IsEnabled=true;err.Text=ex.Message;}});
		// Three wordings, for 0 codes, exactly 1 code and more than 1.
		body.Children.Add(Note(info.Codes==0?"Nu ai niciun cod de recuperare activ. Codul apare o singură dată; nu îl transmite altei persoane.":(info.Codes==1?"Există 1 cod activ. El este reutilizabil; generează unul nou dacă ai bănuieli de scurgere.":$"Există {info.Codes} coduri active. Oricare deschide lanțul de recuperare; generează unul nou dacă ai bănuieli de scurgere.")));
		body.Children.Add(UI.Margin(create,0,10,0,0));body.Children.Add(err);
		// Closing is cancelled while a recovery code request is running.
		d.SetPage(UI.Docked(UI.Scroll(body)));d.Closing+=(_,e)=>{if(busy)e.Cancel=true;};
		// Addresses shorter than 3 characters just refocus the field. Otherwise the dialog closes,
		// Api.Cts is armed to cancel after 60 seconds, and the result depends on reply.Sent being
		// greater than 0.
		mailSend.Click+=(_,_)=>{if(email.Text.Trim().Length<3)email.Focus();else{string address=email.Text;d.DialogResult=password.Password!="";Api.Cts.CancelAfter(60000);Guard(async()=>{try{var reply=await Api.Check("check-mail",address,0);MessageBox.Show(this,reply.Sent>0?"Codul a fost trimis. Accesul pentru învechirea contului a fost programat pentru peste șase luni.":"Trimisul configurat a refuzat mesajul. Codul nu a fost emis.","Confirmare");}catch{MessageBox.Show(this,"Trimisul nu a răspuns. Verificați SMTP și rețeaua.");}});}};
		// ToggleTwoStep takes the password, then shows the key and asks for the code; turning off sends the
		// code and password. A refused step is reported in the dialog.
		toggle.Click+=(_,_)=>RunInDialog(d,()=>ToggleTwoStep(info.Otp,otp,password,d,body,work=>{RunInDialog(d,work);return Task.CompletedTask;}));
		// Needs a verification code, the password, and a six-character code when verification is
		// active.
		mailConfirm.Click+=(_,_)=>{if(verify.Text.Trim()=="")verify.Focus();else if(password.Password==""||(info.Otp&&otp.Text.Trim().Length!=6)){err.Text="Pentru schimbarea adresei introdu parola actuală și codul din aplicație.";return;}else{err.Text="";d.DialogResult=false;
			// Success is judged by the returned address differing from the snapshot's info.Mail.
			Guard(async()=>{var reply=await Api.Call("verify-mail","",otp.Text,verify.Text);if(reply.Mail==info.Mail)MessageBox.Show(this,"Codul nu este corect.");else MessageBox.Show(this,"Adresa e-mail a fost confirmată.","Confirmare");await RefreshSecurity();});}};
		// The password is cleared after the dialog closes, whatever the outcome.
		d.ShowDialog();password.Clear();});}
	/// <summary>
	/// Any tab other than "Feed" highlights watchTab.
	/// </summary>
	public void OpenSocial(string tab){if(socialPanel==null||listPage==null)return;listPage.Visibility=Visibility.Collapsed;socialPanel.SelectTab(tab);HighlightTab(tab=="Feed"?feedTab:watchTab);}
	void HighlightTab(Button current){foreach(var b in new[]{contacts,recent,conferences,feedTab,watchTab}){b.Background=b==current?UI.Accent:Brushes.Transparent;b.Foreground=b==current?Brushes.White:Foreground;}}
	public void OpenSudoku(string peer){
		// Drafts are keyed by server address, account and peer, so each pair keeps its own board
		// across openings.
		string key=Pref.Address+"|"+Api.Me+"|"+peer;if(!boards.TryGetValue(key,out var draft))boards[key]=draft=new SudokuDraft();
		new SudokuWindow(Pref,Api,peer,draft){Owner=ChatWindow??(Window)this,WindowStartupLocation=WindowStartupLocation.CenterOwner}.ShowDialog();}
	/// <summary>
	/// Set while ReconnectLocal signs in again, so a second reconnect cannot start meanwhile.
	/// </summary>
	bool reconnecting;
	async Task ReconnectLocal(){if(busy||reconnecting||closed)return;
		// Returns when a refresh shows the session is still valid and there have been no failures
		// or the server is not the local address. Otherwise it carries on to the password prompt.
		if(!expired){await Refresh();if(!expired&&(failures==0||Pref.Address!=Options.Local))return;}
		// Polling stops while expired, so the timer does not retry against the stopped server.
		if(!expired){expired=true;timer.Stop();connection.Text="Server local oprit";}
		var d=new Shell(Pref,"Reconectare",362,267,340,248){Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
		var pass=new PasswordBox{MaxLength=128,Height=40};var auto=new CheckBox{Content="Reconectare automată pe acest PC",IsChecked=Pref.Ticket!=""};
		// An empty password sets DialogResult to false, which closes the dialog as a cancel.
		var ok=UI.Btn("Conectare",()=>d.DialogResult=!string.IsNullOrEmpty(pass.Password),true);ok.IsDefault=true;
		d.SetPage(UI.Margin(UI.Stack(UI.T("Parola pentru "+Api.Me,15,true),UI.Margin(pass,0,8,0,12),auto,UI.Margin(ok,0,18,0,0)),20,18,20,12));
		// On cancel, polling resumes only if the status still reads "Server local oprit".
		d.Loaded+=(_,_)=>pass.Focus();if(d.ShowDialog()!=true){if(connection.Text=="Server local oprit"){expired=false;timer.Start();}return;}
		// The reconnect button stays disabled and reconnecting blocks re-entry until the finally
		// block. That block disposes fresh unless it has become Api, and clears the password.
		reconnecting=true;reconnect.IsEnabled=false;int gen=generation;var fresh=new Client();var options=new Options{Id=Api.Me,Address=Pref.Address};
		try{await fresh.Login(options,pass.Password,false,auto.IsChecked==true,false,"",null,AskOtp);
			// A close or generation change during login abandons the result.
			if(closed||generation!=gen)return;
			socialPanel?.partyWindow?.Close();
			// Data is cleared so that Refresh reloads everything for the new client. The new
			// ticket is saved even when it is empty.
			Api.Dispose();Api=fresh;Pref.Ticket=options.Ticket;Save();expired=false;Data=null;
			timer.Interval=TimeSpan.FromSeconds(1);timer.Start();await Refresh();ChatWindow?.Rebuild();
		}finally{if(!ReferenceEquals(Api,fresh))fresh.Dispose();pass.Clear();reconnecting=false;reconnect.IsEnabled=true;}}
}
