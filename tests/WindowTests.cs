/*
 * Tests the window's actions end to end through Page: start in --check mode, saved login, a
 * workspace chosen in a folder dialog, screen capture with an RGB frame and VPN info, and the
 * upload queue. The folder dialog is operated with xdotool by clicking fixed positions inside it,
 * with up to three attempts. Each test writes only under its own page's Home. Replies are read as
 * the dictionaries and ArrayLists that JavaScriptSerializer gives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Het venster zoals de pagina het gebruikt: berichten via de WebView2-stand-in.
public class WindowTests
{
    static Dictionary<string, object> D(object data) { return (Dictionary<string, object>)data; }

    [Fact]
    public void CheckFindsEverything()
    {
        // In check mode the first output line must be CLIENT_OK, and the program must exit with 0
        // once its input is closed.
        using (var page = new Page("--check")) { Assert.Equal("CLIENT_OK", page.WaitFor(l => true)); Assert.Equal(0, page.Exit()); }
    }

    [Fact]
    public void LoginIsRememberedAndChecked()
    {
        using (var page = new Page())
        {
            page.Data("login-save", new { username = "anna", password = "geheim" });
            var login = D(page.Data("login-read"));
            Assert.Equal("anna", login["username"]); Assert.Equal("geheim", login["password"]);
            // An empty user name is refused when saving.
            Assert.Equal("Ongeldige opgeslagen aanmelding.", page.Error("login-save", new { username = "", password = "x" }));
            // An unknown action name gets its own error.
            Assert.Equal("Onbekende actie.", page.Error("bestaat-niet"));
        }
    }

    [Fact]
    public void WorkspaceChosenInDialogIsReadAndWritten()
    {
        using (var page = new Page())
        {
            string project = Path.Combine(page.Home, "Desktop", "Project"); Directory.CreateDirectory(project);
            // .env is written next to app.js so the snapshot can be seen to leave one file out:
            // omitted is 1 and app.js comes first.
            File.WriteAllText(Path.Combine(project, "app.js"), "console.log(1)"); File.WriteAllText(Path.Combine(project, ".env"), "GEHEIM=1");
            // Sent raw with a string id because Ask would block at once; the reply is awaited only
            // after the dialog has been clicked.
            page.Send("{\"id\":\"kies\",\"action\":\"workspace-choose\"}");
            // The four numbers are positions inside the dialog for the folder entry and for OK.
            var reply = ClickInDialog(page, "Browse For Folder", 94, 134, 175, 295, "\"id\":\"kies\"");
            Assert.True(reply.Contains("\"ok\":true"), reply); var chosen = D(Page.Parse(reply)["data"]);
            Assert.Equal(project, chosen["path"]);
            // The token from the choice is what grants later reads and writes to the folder.
            var snapshot = D(page.Data("workspace-snapshot", new { token = chosen["token"] }));
            var file = D(((ArrayList)snapshot["files"])[0]);
            Assert.Equal("app.js", file["path"]); Assert.Equal("console.log(1)", file["content"]); Assert.Equal(1, snapshot["omitted"]);
            page.Data("workspace-apply", new { token = chosen["token"], files = new[] { new { path = "src/nieuw.ts", content = "export {}" } } });
            Assert.Equal("export {}", File.ReadAllText(Path.Combine(project, "src", "nieuw.ts")));
            // A file path that leaves the project through .. is refused.
            Assert.Equal("Ongeldig projectpad.", page.Error("workspace-apply", new { token = chosen["token"], files = new[] { new { path = "../buiten.js", content = "" } } }));
            // size 5 is the byte length of the UTF-8 "hallo" sent in the single chunk.
            var artifact = (string)D(page.Data("artifact-start", new { token = chosen["token"], name = "rapport.md", size = 5 }))["id"];
            page.Data("artifact-chunk", new { id = artifact, token = chosen["token"], offset = 0, data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("hallo")) });
            // Finishing an unknown id fails as incomplete and leaves the real download open, which
            // then finishes.
            Assert.Equal("Download is onvolledig.", page.Error("artifact-finish", new { id = "ander", token = chosen["token"] }));
            page.Data("artifact-finish", new { id = artifact, token = chosen["token"] });
            Assert.Equal("hallo", File.ReadAllText(Path.Combine(project, "rapport.md")));
            // An unknown token asks the user to choose the folder again.
            Assert.Equal("Kies eerst jouw projectmap opnieuw.", page.Error("workspace-snapshot", new { token = "fout" }));
        }
    }

    // Klikt in Mono's mapkeuzevenster de map aan en dan OK (plaatsen binnen het venster), tot het antwoord er is;
    // het venster komt eerst bovenaan, want vensters van andere tests kunnen erover liggen.
    static string ClickInDialog(Page page, string title, int x, int y, int okX, int okY, string answer)
    {
        // Attempts 0, 1 and 2; a timeout on the third is rethrown.
        for (int attempt = 0; ; attempt++)
        {
            string window = "";
            // Looks for a visible window with the title every 200 ms, up to 100 tries (about 20
            // s), keeping the first match.
            for (int i = 0; i < 100 && window == ""; i++) { Thread.Sleep(200); window = Run("xdotool", "search --onlyvisible --name \"" + title + "\"").Split('\n')[0]; }
            Thread.Sleep(1000);
            // A single xdotool chain: raise, move to the folder, click, pause half a second, raise
            // again, move to OK, click.
            Run("xdotool", "windowraise " + window + " mousemove --window " + window + " " + x + " " + y + " click 1 sleep 0.5 windowraise " + window + " mousemove --window " + window + " " + okX + " " + okY + " click 1");
            // Each attempt waits 5 seconds for the reply before the dialog is searched and clicked
            // again.
            try { return page.WaitFor(l => l.Contains(answer), 5); } catch (TimeoutException) { if (attempt == 2) throw; }
        }
    }

    static string Run(string file, string arguments)
    {
        // Returns trimmed standard output, read to the end before WaitForExit so the child cannot
        // block on a full pipe.
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        { string output = process.StandardOutput.ReadToEnd().Trim(); process.WaitForExit(); return output; }
    }

    [Fact]
    public void ScreenPreviewAndRgbFrame()
    {
        using (var page = new Page())
        {
            var capture = D(page.Data("screen-capture"));
            // dataUrl is decoded directly, so it must be plain Base64 with no data: prefix.
            var jpeg = Convert.FromBase64String((string)capture["dataUrl"]);
            // FF D8 is the JPEG start-of-image marker; the capture width must be at most 1280.
            Assert.Equal(0xff, jpeg[0]); Assert.Equal(0xd8, jpeg[1]); Assert.True((int)capture["width"] <= 1280);
            // The police preset with count 2 at second 0 must give two LEDs, both 0xff1600.
            Assert.Equal(new object[] { 0xff1600, 0xff1600 }, ((ArrayList)page.Data("rgb-frame", new { preset = "police", count = 2, seconds = 0, speed = 1 })).ToArray());
            // An unknown preset is refused.
            Assert.Equal("Ongeldig RGB-effect.", page.Error("rgb-frame", new { preset = "disco", count = 2, seconds = 0, speed = 1 }));
            Assert.Equal("2026.10.20.6", D(page.Data("vpn-info"))["version"]);
        }
    }

    [Fact]
    public void UploadOfTwoFilesIsQueuedAndOpened()
    {
        using (var page = new Page())
        {
            string a = Path.Combine(page.Home, "a.txt"), b = Path.Combine(page.Home, "b.txt");
            File.WriteAllText(a, "eerste"); File.WriteAllText(b, "tweede!");
            var files = new[] { new { name = "a.txt", size = 6 }, new { name = "b.txt", size = 7 } };
            var workflow = new { kind = "private", label = "Test" };
            // Registering before any session fails with a request to sign in.
            Assert.Equal("Meld je eerst aan.", page.Error("uploads-register", new { workflow, files }));
            page.Data("session", new { owner = "owner" });
            // With a session but no file paths after the JSON, registration asks for the upload
            // files.
            Assert.Equal("Kies eerst de uploadbestanden.", page.Error("uploads-register", new { workflow, files }));
            // The two paths ride after tabs; their order gives them indexes 0 and 1.
            var job = D(page.Data("uploads-register", new { workflow, files }, a, b));
            var list = (ArrayList)D(page.Data("uploads-list", new { compact = true }))["jobs"];
            // size is the sum 6 + 7 = 13 bytes, and total is the file count, 2.
            Assert.Equal(job["id"], D(list[0])["id"]); Assert.Equal(13, D(list[0])["size"]); Assert.Equal(2, D(list[0])["total"]);
            var reply = page.Ask("uploads-open", new { id = job["id"], index = 1 });
            // The reply line ends with the file's path after a tab, which the page uses to open
            // it.
            Assert.Equal("b.txt", D(reply["data"])["name"]); Assert.EndsWith("\t" + b, (string)reply["line"]);
            var both = page.Ask("uploads-open-many", new { id = job["id"], indices = new[] { 0, 1 } });
            // For several indices the paths follow in the order asked, a then b.
            Assert.Equal(2, ((ArrayList)both["data"]).Count); Assert.EndsWith("\t" + a + "\t" + b, (string)both["line"]);
            File.WriteAllText(b, "veranderd");
            // Changing b after registration makes opening it fail.
            Assert.StartsWith("Het originele bestand is gewijzigd.", page.Error("uploads-open", new { id = job["id"], index = 1 }));
        }
    }
}
