/*
 * Opens a modal editor prefilled from the given profile, where the user changes names, alias and
 * description and ticks which of them the server may share. Saving goes through the client
 * captured when the dialog opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorviVex;

partial class Main
{
 void UpdateAccount(ProfileInfo current)
 {var client=Api;
  var d=StaticShell(460,WindowCenter(),390,655);var first=Input(current.FirstName,"",true);var last=Input(current.LastName,"",true);
  var alias=Input(current.Alias,"",true);alias.MaxLength=32;
  var about=new TextBox{Text=current.About,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Style=DarkInput(),Height=102,MaxLength=300,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
   Padding=new Thickness(10),BorderBrush=UI.Paint("#574A8A"),BorderThickness=new Thickness(1)};
  var count=UI.T("",12,false,"#6A657D");count.HorizontalAlignment=HorizontalAlignment.Right;count.Margin=new Thickness(0,5,0,0);
  // Counts characters against the 300 limit set by MaxLength. It is called once at the start so
  // the counter is right before any edit.
  void CountText(){count.Text=$"{about.Text.Length} / 300";}
  about.TextChanged+=(sender,args)=>CountText();CountText();
  var panel=UI.Stack(UI.T("Prenume",13,false,"#6A657D"),first,UI.Margin(UI.T("Nume",13,false,"#6A657D"),0,8,0,4),last,
   UI.Margin(UI.T("Poreclă server",13,false,"#6A657D"),0,8,0,4),alias,UI.Margin(UI.T("Despre mine",13,false,"#6A657D"),0,8,0,4),
   about,count,UI.Margin(UI.T("Ce informații sunt trimise serverului",13,true,null),0,14,0,0));
  // Adds a checkbox under the sharing heading in call order and returns it, so its state can be
  // read on save.
  CheckBox Check(string key,string text,bool value)
  {var box=new CheckBox{Name=key,Content=text,IsChecked=value,Margin=new Thickness(1,5,0,5)};
   panel.Children.Add(box);return box;}
  var real=Check("isReal","Numele",current.ShareName);
  var nick=Check("isNick","Pseudonimul",current.ShareAlias);
  var bio=Check("isBio","Descrierea",current.ShareAbout);
  var photo=Check("isPhoto","Poza principală",current.SharePhoto);
  var note=UI.T("Serverul actualizează identitatea, nu mesajele E2EE.",13,false,"#6A657D");note.TextWrapping=TextWrapping.Wrap;
  panel.Children.Add(UI.Margin(note,1,10,0,6));
  var save=new Button{Content="Salvează"};
  // The button stays disabled during the request to block double saves. Success sets DialogResult,
  // which closes the dialog; an error is shown in a message box only while the dialog is visible.
  save.Click+=async(sender,args)=>
  {save.IsEnabled=false;
   try
   {var info=new ProfileInfo(first.Text,last.Text,alias.Text,about.Text,real.IsChecked==true,nick.IsChecked==true,bio.IsChecked==true,photo.IsChecked==true);
    await client.SaveProfile(info);
    if(d.IsVisible)d.DialogResult=true;}
   catch(Exception e){if(d.IsVisible)MessageBox.Show(d,e.Message);}
   finally{save.IsEnabled=true;}};
  d.SetPage(UI.Margin(UI.Docked(UI.Scroll(panel),(Dock.Bottom,save)),18,18,18,18));
  d.ShowDialog();}
}
