using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class UpdateTests
{
    [Fact]
    public async Task CleanupRemovesEarlierAttempts()
    {
        string profile = Temp.Folder(), attempt = Path.Combine(profile, "Updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(attempt); File.WriteAllText(Path.Combine(attempt, "Client-nieuw.exe"), "oud");
        await AppDownloadCleanup.Start(profile);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(profile, "Updates")));
    }
}
