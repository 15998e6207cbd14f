/*
 * Entry point: runs the App, which reads the command line in OnStartup ("--preview" starts the
 * local two-window preview, "--preview-passwords" also writes its password file).
 */
namespace LorviVex;

static class Program
{
    [STAThread]
    static void Main() => new App().Run();
}
