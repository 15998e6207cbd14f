/*
 * Builds two modal conference dialogs. One is a participant list where the owner can remove
 * members, invite contacts and close the room, while others can only leave. The other is a form
 * that creates a room from a title and chosen contacts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorviVex;

partial class Main
{
 #region Participants
 void Participants(Room r,bool owner)
 {var id=r.Id;var d=StaticShell(400,POINT(),370,370);d.Title="Participanți • "+P(r);var list=new StackPanel();
  // Only a kick asks for confirmation. The dialog closes before the request is sent, and the room
  // list is refreshed after the request succeeds.
  void Call(string op,string user)
  {if(op=="room-kick"&&MessageBox.Show(d,"Elimini din conferință pe "+user+"?","Participanți",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
   d.Close();Guard(async()=>{await Api.Call(op,id,user,0);await RefreshRooms();});}
  void Row(string user,string role,string op,string label)
  {var text=UI.Stack(UI.T(user,14,true,null),UI.T(role,12,false,"#706A80"));
   // An empty op gives a row without a button, so its label is not shown.
   FrameworkElement row=op==""?text:UI.Docked(text,(Dock.Right,UI.Btn(label,()=>Call(op,user),false)));
   list.Children.Add(UI.Margin(row,2,7,0,7));}
  if(owner)
  {foreach(var user in r.People)Row(user,user==Api.Alias?"tu":user==r.Owner?"lider":"",user==Api.Alias?"":"room-kick","Elimină");
   foreach(var user in r.Invited)Row(user,"invitat","","în așteptare");
   list.Children.Add(UI.Margin(UI.T("Persoane disponibile",13,true,"#6A657D"),2,12,0,2));
   // Only accepted contacts that are neither members nor already invited are offered.
   foreach(var c in Api.Directory.Where(x=>x.State=="ok"&&!r.People.Contains(x.Id)&&!r.Invited.Contains(x.Id)))Row(c.Id,"","room-invite","Invită");
  }
  else foreach(var user in r.People)Row(user,user==Api.Alias?"tu":user==r.Owner?"lider":"","","participant");
  var leave=UI.Btn(owner?"Închide conferința":"Ieși din conferință",()=>
  {if(MessageBox.Show(d,owner?"Toți membrii vor pierde accesul la conversație. Continui?":"Vei pierde accesul la istoric. Continui?",r.Title,MessageBoxButton.YesNo)==MessageBoxResult.Yes)
  Call(owner?"room-close":"room-leave","");},false);
  d.SetPage(UI.Margin(UI.Docked(new ScrollViewer{Content=list},(Dock.Bottom,leave)),18,18,18,18));d.ShowDialog();
 }
 #endregion
 #region NewRoom
 void NewRoom()
 {var d=StaticShell(400,POINT(),370,470);d.Title="Conferință nouă";
  var selected=new HashSet<string>();
  var title=new TextBox{MaxLength=64};
  var submit=new Button{Content="Creează",IsEnabled=false};
  var panel=UI.Stack(UI.T("Titlu",13,true,"#6A657D"),title);
  void Update()
  {int n=selected.Count;submit.IsEnabled=n>0&&n<=31&&title.Text.Trim()!="";}
  title.TextChanged+=(sender,args)=>Update();
  foreach(var c in Api.Directory.Where(x=>x.State=="ok"))
  {var box=new CheckBox{Content=c.Id,Margin=new Thickness(1,5,0,5)};
   box.Click+=(sender,args)=>{if(box.IsChecked==true)selected.Add(c.Id);else selected.Remove(c.Id);Update();};
   panel.Children.Add(box);}
  submit.Click+=(sender,args)=>d.DialogResult=true;
  d.Loaded+=(sender,args)=>title.Focus();
  d.SetPage(UI.Margin(UI.Docked(UI.Scroll(panel),(Dock.Bottom,submit)),18,18,18,18));
  // The room is created only after the dialog returns true, using the trimmed title. The list is
  // then refreshed and the new room opened.
  if(d.ShowDialog()==true)
   Guard(async()=>{var room=await Api.CreateRoom(title.Text.Trim(),selected);await RefreshRooms();SwitchList(true,false);Open(room);});
 }
 #endregion
}
