/*
 * Builds a modal conference dialog: a participant list where the owner can remove members,
 * invite contacts and close the room, while others can only leave.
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
 {var id=r.Id;var d=StaticShell(400,WindowCenter(),370,370);d.Title="Participanți • "+r.Title;var list=new StackPanel();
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
  {foreach(var user in r.People)Row(user,user==Api.Me?"tu":user==r.Owner?"lider":"",user==Api.Me?"":"room-kick","Elimină");
   foreach(var user in r.Invited)Row(user,"invitat","","în așteptare");
   list.Children.Add(UI.Margin(UI.T("Persoane disponibile",13,true,"#6A657D"),2,12,0,2));
   // Only accepted contacts that are neither members nor already invited are offered.
   foreach(var c in Data!.Contacts.Where(x=>x.State=="ok"&&!r.People.Contains(x.Id)&&!r.Invited.Contains(x.Id)))Row(c.Id,"","room-invite","Invită");
  }
  else foreach(var user in r.People)Row(user,user==Api.Me?"tu":user==r.Owner?"lider":"","","participant");
  var leave=UI.Btn(owner?"Închide conferința":"Ieși din conferință",()=>
  {if(MessageBox.Show(d,owner?"Toți membrii vor pierde accesul la conversație. Continui?":"Vei pierde accesul la istoric. Continui?",r.Title,MessageBoxButton.YesNo)==MessageBoxResult.Yes)
  Call(owner?"room-close":"room-leave","");},false);
  d.SetPage(UI.Margin(UI.Docked(new ScrollViewer{Content=list},(Dock.Bottom,leave)),18,18,18,18));d.ShowDialog();
 }
 #endregion
}
