// Stand-in for the bundled chat server's update feed (not the original): serves Valraren-Setup.exe
// from the data folder under updates/windows, advertising the file's own file version (0.0.0 with no
// file) and signing it with RSA-PSS over SHA-256 using release-private.pem, copied beside the binary.
// The app holds the matching public key as its release.pem resource.
using System.Diagnostics;
using System.Security.Cryptography;

static class Updates
{
  public static void Map(WebApplication app, string data)
  {
    string setup = data == null ? null : Path.GetFullPath(Path.Combine(data, "Valraren-Setup.exe"));
    app.MapGet("/updates/windows", () => File.Exists(setup) && FileVersionInfo.GetVersionInfo(setup) is var v ? $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}" : "0.0.0");
    app.MapGet("/updates/windows/signature", () =>
    {
      if (!File.Exists(setup)) return Results.NotFound();
      using var key = RSA.Create(); key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-private.pem")));
      using var f = File.OpenRead(setup);
      return Results.Bytes(key.SignData(f, HashAlgorithmName.SHA256, RSASignaturePadding.Pss), "application/octet-stream");
    });
    app.MapGet("/updates/windows/setup", () => File.Exists(setup) ? Results.File(setup, "application/octet-stream") : Results.NotFound());
  }
}
