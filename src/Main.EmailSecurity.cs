/*
 * Shows a modal security dialog that sends a code received by e-mail to the server to confirm the
 * address. It also runs release verification of an open file stream off the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LorviVex;

public partial class Main:Shell
{
 #region Security
 void Security(SecurityInfo info)
 {var d=StaticShell(420,WindowCenter(),390,330);d.Title="Securitate";
  var error=UI.T("");error.TextWrapping=TextWrapping.Wrap;
  var email=Input("","Email",true);var password=new PasswordBox();
  var verify=Input("","Cod primit pe email",true);var otp=Input("","Cod OTP",true);
  var mailConfirm=new Button{Content="Confirmă adresa"};
  var body=UI.Stack(email,UI.T("Parolă"),password,verify,mailConfirm,otp);
  bool busy=false;
  // Runs one action at a time: clicks made while a request is pending are dropped. A failure's
  // message appears in the error text only if the dialog is still open.
  async Task Do(Func<Task> action)
  {if(busy)return;busy=true;error.Text="";
   try{await action();}
   catch(Exception ex){if(d.IsVisible)error.Text=ex.Message;}
   finally{busy=false;}
  }
  void Content(StackPanel content)
  {d.SetPage(UI.Margin(UI.Docked(UI.Scroll(content),(Dock.Bottom,UI.Margin(error,0,10,0,0))),19,17,19,17));}
  mailConfirm.Click+=async(sender,args)=>await Do(async()=>
  {await Api.Factor("verify",verify.Text.Trim(),"");
   if(d.IsVisible){MessageBox.Show(d,"Adresă confirmată.");d.Close();}});
  Content(body);
  d.ShowDialog();
 }
 #endregion
 Task<Version> VerifyRelease(FileStream input)=>Task.Run(()=>Release.Verify(input));
}
