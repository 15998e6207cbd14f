/*
 * Checks for, downloads, verifies and launches an update installer. CheckForUpdate downloads into
 * a fresh temp folder, then rechecks window visibility, closing, the captured generation and the
 * active call after each await before it goes on. It starts the installer only after verification
 * and a Yes from the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
namespace LorviVex;
public partial class Main:Shell
{
[StructLayout(LayoutKind.Sequential)] private struct LastInput{public uint Size;public uint Time;}
/// <summary>
/// With automatic set, the "up to date" notice and error messages are suppressed; every exception
/// is caught inside, so the async void never throws to its caller.
/// </summary>
async void CheckForUpdate(Window owner,bool automatic)
{
// A second request while one is running, or any request during a call, is dropped without a
// message.
if(checkingUpdate||ActiveCall!=null)return;
checkingUpdate=true;
DirectoryInfo? temp=null;
// Captures the generation so a change made while awaiting makes the rest of the flow abort.
int generation=this.generation;
try
{
temp=Directory.CreateTempSubdirectory("ValrarenUpdate-");
var version=await Release.Download(Pref.Address,Version.Parse(Release.Current),temp.FullName);
if(!owner.IsVisible||closed||generation!=this.generation||ActiveCall!=null)return;
// A null version is the "no newer release" case; the finally block still deletes the temp folder.
if(version==null){if(!automatic)MessageBox.Show(owner,"Ai ultima versiune disponibilă.");return;}
// The verifier reads the installer on the thread pool and returns a version, which must equal the
// downloaded one. The using keeps the stream open until the method ends.
using var input=File.OpenRead(Path.Combine(temp.FullName,"Valraren-Setup.exe"));var verified=await Task.Run(()=>Release.Verify(input));
if(verified!=version||!owner.IsVisible||generation!=this.generation||ActiveCall!=null)return;
var confirm=MessageBox.Show(owner,$"Versiunea {version} a fost descărcată și verificată.\nÎnchide celelalte instanțe și salvează ciornele. Închizi această sesiune și instalezi acum?","Actualizare Valraren!",MessageBoxButton.YesNo,MessageBoxImage.Information,MessageBoxResult.No);
if(confirm!=MessageBoxResult.Yes||ActiveCall!=null||closed||generation!=this.generation)return;
// The installer runs from the temp folder, by the path of the stream that was verified.
using var installer=Process.Start(new ProcessStartInfo(input.Name){UseShellExecute=false,WorkingDirectory=temp.FullName});
// Clearing temp stops the finally block from deleting the folder the installer is running from.
temp=null;if(!ReferenceEquals(owner,this))owner.Close();Close();
}
catch(Exception ex){if(!automatic&&owner.IsVisible)MessageBox.Show(owner,"Actualizare indisponibilă. "+ex.Message);}
finally{checkingUpdate=false;try{temp?.Delete(true);}catch(IOException){}catch(UnauthorizedAccessException){}}
}
}
