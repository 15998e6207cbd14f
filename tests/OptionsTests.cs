/*
 * Checks how Options save, load and migrate older files, plus how TrustedServer.Remember records
 * server addresses. Each test instance works in its own temporary folder, which it deletes on
 * Dispose.
 */
using System.Text.Json;
using LorviVex;
using Xunit;

public sealed class OptionsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("LorviVexTests-").FullName;

    /// <summary>
    /// Options.Folder is static, so setting it here sends every Load and Save in the test to this
    /// folder.
    /// </summary>
    public OptionsTests() => Options.Folder = folder;

    public void Dispose() => Directory.Delete(folder, true);

    void Write(string name, string text) => File.WriteAllText(Path.Combine(folder, name), text);

    [Fact]
    public void SavedOptionsLoadBack()
    {
        new Options { Id = "mara", Dark = true, Position = new(10, 20) }.Save();
        var loaded = Options.Load();
        Assert.Equal(("mara", true, new System.Windows.Point(10, 20)), (loaded.Id, loaded.Dark, loaded.Position!.Value));
    }

    [Fact]
    public void PreviousFileMigratesToTheNewPortAndDropsTheTicket()
    {
        // An older wpf05.json pointing at the previous local port loads with Address set to
        // Options.Local and Ticket emptied, while settings such as Sound are kept.
        Write("wpf05.json", JsonSerializer.Serialize(new { Id = "alex", Address = "http://127.0.0.1:5190/", Ticket = "old", Sound = false }));
        var loaded = Options.Load();
        Assert.Equal(("alex", Options.Local, "", false), (loaded.Id, loaded.Address, loaded.Ticket, loaded.Sound));
    }

    [Fact]
    public void LegacyTextGivesOnlyTheAccountId()
    {
        // Only the first line of client.txt is used, as the account id.
        Write("client.txt", "mara\nignored");
        Assert.Equal("mara", Options.Load().Id);
    }

    [Theory]
    [InlineData("{ broken")]
    [InlineData("null")]
    public void UnreadableOrNullFileFallsBackToDefaults(string text)
    {
        // A present wpf06.json that is broken or null wins over client.txt. Defaults come back: an
        // empty Id and the public server.
        Write("wpf06.json", text);
        Write("client.txt", "mara");
        var loaded = Options.Load();
        Assert.Equal(("", Options.PublicServer), (loaded.Id, loaded.Address));
    }

    [Fact]
    public void TrustedServerRemembersEachServerOnce()
    {
        TrustedServer.Remember("http://127.0.0.1:5191");
        TrustedServer.Remember("HTTP://127.0.0.1:5191/");
        // Different case and a missing trailing slash still store a single line, in lower case and
        // ending with the slash.
        Assert.Equal(["http://127.0.0.1:5191/"], File.ReadAllLines(Path.Combine(folder, "servers.txt")));
    }
}
