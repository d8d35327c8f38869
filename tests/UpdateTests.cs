/*
 * Checks the update flow at three levels. AppDownloadCleanup empties earlier attempts under
 * Updates, and ClientUpdates reads client-release.json from a local DashboardServer and refuses an
 * install whose hash does not match. Agent runs the embedded UpdateAgent.exe against a
 * DPAPI-protected plan, waits for its Ready file, then ends the process the plan names. One test
 * expects the target to be replaced and the new program started. The other expects a target whose
 * hash differs from the plan to stay untouched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public class UpdateTests
{
    [Fact]
    public async Task CleanupRemovesEarlierAttempts()
    {
        // A folder with a random name holding an old staged program; cleanup must remove the whole
        // entry.
        string profile = Temp.Folder(), attempt = Path.Combine(profile, "Updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(attempt); File.WriteAllText(Path.Combine(attempt, "Client-nieuw.exe"), "oud");
        await AppDownloadCleanup.Start(profile);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(profile, "Updates")));
    }

    [Fact]
    public async Task NewerVersionIsSeenAndAWrongDownloadRefused()
    {
        string site = Temp.Folder(), program = Path.Combine(site, "BelveTro-Client.exe");
        // Seed 1 makes the 150000 random bytes the same on every run.
        var bytes = new byte[150000]; new Random(1).NextBytes(bytes); File.WriteAllBytes(program, bytes);
        // Builds the release JSON with a given hash; url and size always match the written file.
        Func<string, string> release = sha => new JavaScriptSerializer().Serialize(new { version = "2099.1.0.0", url = "/BelveTro-Client.exe", sha256 = sha, size = bytes.Length });
        File.WriteAllText(Path.Combine(site, "client-release.json"), release(ClientUpdates.Hash(program)));
        using (var server = new DashboardServer(site, 0))
        {
            var updates = new ClientUpdates(Temp.Folder(), "http://127.0.0.1:" + server.Port);
            Assert.Contains("available = True", (await updates.Check()).ToString());
            // Only the hash changes, to 64 'a' characters, so the failed Install comes from the
            // hash not matching the file.
            File.WriteAllText(Path.Combine(site, "client-release.json"), release(new string('a', 64)));
            Assert.Equal("De updatecontrole is mislukt.", (await Assert.ThrowsAsync<Exception>(() => updates.Install())).Message);
        }
    }

    // UpdateAgent.exe zoals ClientWindow.dll het meedraagt, met een plan voor een kopie van een programma
    // en het pid van een proces dat de test beëindigt.
    static int Agent(string target, string newProgram, string targetSha, out string folder)
    {
        folder = Temp.Folder(); string agent = Path.Combine(folder, "UpdateAgent.exe"), staged = Path.Combine(folder, "Client-nieuw.exe");
        // The agent is copied out of the manifest resource of the assembly that holds
        // ClientUpdates, next to the plan.
        using (var resource = typeof(ClientUpdates).Assembly.GetManifestResourceStream("UpdateAgent.exe")) using (var file = File.Create(agent)) resource.CopyTo(file);
        // The staged file is marked executable; in the first test its content is a shell script
        // that writes a gestart file.
        File.WriteAllText(staged, newProgram); Process.Start("chmod", "+x \"" + staged + "\"").WaitForExit();
        // A sleep process gives the plan a real pid and start time to wait on.
        using (var app = Process.Start("sleep", "60"))
        {
            // targetSha defaults to the current hash of target; passing another value makes the
            // plan disagree with the file on disk.
            var plan = new { target, staged, sha = ClientUpdates.Hash(staged), targetSha = targetSha ?? ClientUpdates.Hash(target), pid = app.Id, start = app.StartTime.ToUniversalTime().Ticks };
            // The JSON plan is protected with DPAPI for the current user with fixed entropy bytes,
            // which the agent needs to unprotect it.
            File.WriteAllBytes(Path.Combine(folder, "Plan.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(plan)), Encoding.UTF8.GetBytes("BelveTro update v1"), DataProtectionScope.CurrentUser));
            using (var helper = Process.Start("mono", "\"" + agent + "\" \"" + Path.Combine(folder, "Plan.bin") + "\""))
            {
                // Polls for the Ready file for up to about 10 seconds.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(folder, "Ready")); i++) Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(folder, "Ready")));
                // Half a second after Ready the agent must still be running, while the named
                // process is still alive.
                Thread.Sleep(500); Assert.False(helper.HasExited);
                // Only now is the named process ended; the agent then has 20 seconds to finish.
                app.Kill();
                Assert.True(helper.WaitForExit(20000));
                return helper.ExitCode;
            }
        }
    }

    [Fact]
    public void HelperReplacesTheProgramOnceItHasEndedAndStartsTheNewOne()
    {
        string app = Temp.Folder(), target = Path.Combine(app, "BelveTro-Client.exe"), folder;
        File.WriteAllText(target, "oud");
        // Exit code 0 is required, and the target must afterwards hold the new script.
        Assert.Equal(0, Agent(target, "#!/bin/sh\necho gestart > \"" + app + "/gestart\"\n", null, out folder));
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(target));
        // The started program's marker file is polled for up to about 5 seconds.
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(app, "gestart")); i++) Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(app, "gestart")));
    }

    [Fact]
    public void HelperLeavesAChangedProgramAlone()
    {
        string app = Temp.Folder(), target = Path.Combine(app, "BelveTro-Client.exe"), folder;
        File.WriteAllText(target, "oud");
        // A plan hash that differs from the target's real hash must make the agent exit with a
        // non-zero code.
        Assert.NotEqual(0, Agent(target, "nieuw", new string('0', 64), out folder));
        Assert.Equal("oud", File.ReadAllText(target));
        // The target is the only file in its folder, so nothing staged was copied beside it.
        Assert.Equal(new[] { target }, Directory.GetFiles(app));
    }
}
