/*
 * Fetches a contact's profile in the background and shows it in a modal window owned by the
 * caller. The window is skipped if the data is no longer relevant, and it has a button that opens
 * the chat.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorviVex;

public partial class Main
{
  void Profile(string id,Window parent)
  {
    Guard(async()=>{var client=Api;var profile=await client.Profile(id);
      // The client is captured before the await, so a reply is discarded if the client was
      // replaced or the parent window closed.
      if(client!=Api||!parent.IsVisible)return;
      var c=Find(id);
      if(c==null||c.State!="ok")return;
      var d=new Shell(Pref,"Profil • "+id,390,454,342,350){Owner=parent,WindowStartupLocation=WindowStartupLocation.CenterOwner};
      // Without a shared photo, the avatar is built with an empty id and face 0.
      var photo=profile.SharePhoto?UI.Avatar(client,id,c.Face,76,UI.Dot(c.Online,c.Status)):UI.Avatar(client,"",0,76,UI.Dot(c.Online,c.Status));
      var title=UI.Stack(UI.T(profile.Alias==""?id:profile.Alias,19,true,"#FFFFFF"),UI.T("@"+id,13,false,"#FFFFFF"),UI.T(c.Online?c.Status:"Offline",13,false,"#FFFFFF"));
      var header=UI.Docked(UI.Margin(title,14,6,0,0),(Dock.Left,photo));
      var panel=UI.Stack(UI.Style<Border>(UI.Card(UI.Margin(header,15,14,15,14),15,null),Border.BackgroundProperty,"Band"));
      void Field(string title,string text)
      {if(string.IsNullOrWhiteSpace(text)) return;
       var value=UI.T(text,14,false,null);value.TextWrapping=TextWrapping.Wrap;
       panel.Children.Add(UI.Margin(UI.T(title,13,true,"#6A657D"),1,16,0,4));
       panel.Children.Add(value);}
      Field("Nume complet",(profile.FirstName+" "+profile.LastName).Trim());
      Field("Despre mine",profile.About);
      // A count of 1 means only the header card was added, so both fields were blank.
      if(panel.Children.Count==1)Field("Profil","Nu sunt alte detalii vizibile.");
      var action=UI.Btn("Mesaj",()=>{d.Close();Open(id);},true);
      d.SetPage(UI.Docked(UI.Scroll(UI.Margin(panel,18,18,18,6)),(Dock.Bottom,UI.Margin(action,18,8,18,16))));
      d.ShowDialog();});}
}
