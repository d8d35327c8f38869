/*
 * Runs an end-to-end download check. It makes a self-signed certificate for the dashboard host
 * with openssl, exports it as a passwordless PFX, writes 300,000 seeded random bytes into a served
 * folder and starts the dashboard server over TLS on port 443. The certificate is added to the
 * user store under the page's home directory so the download there accepts it. The test then waits
 * for the last download-progress event that is not running. It checks the event's state, owner and
 * size, the saved bytes, an empty downloads list, and the error for cancelling a finished
 * download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Een download van de pagina (regel "download URL" van de WebView2-stand-in) van https://dashboard.example,
// dat hier naar 127.0.0.1 wijst (/etc/hosts, zie .ci/run), met de dashboard-stand-in op poort 443.
public class DownloadTests
{
    static void Run(string file, string arguments, string home = null)
    {
        // Standard output is read to the end before waiting, so a child that prints a lot cannot
        // stall on a full pipe.
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (home != null) start.EnvironmentVariables["HOME"] = home;
        using (var process = Process.Start(start)) { process.StandardOutput.ReadToEnd(); process.WaitForExit(); Assert.True(process.ExitCode == 0, file + " " + arguments); }
    }

    [Fact]
    public void PageDownloadIsFollowedAndListed()
    {
        string site = Temp.Folder(), key = Path.Combine(site, "..", Path.GetFileName(site) + ".key"), crt = Path.ChangeExtension(key, ".crt"), pfx = Path.ChangeExtension(key, ".pfx");
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + key + " -out " + crt + " -days 2 -subj /CN=dashboard.example -addext subjectAltName=DNS:dashboard.example");
        Run("openssl", "pkcs12 -export -in " + crt + " -inkey " + key + " -out " + pfx + " -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
        var bytes = new byte[300000]; new Random(2).NextBytes(bytes); File.WriteAllBytes(Path.Combine(site, "rapport.bin"), bytes);
        using (var server = new DashboardServer(site, 443, new X509Certificate2(pfx, "")))
        using (var page = new Page())
        {
            Run("cert-sync", "--user " + crt, page.Home);
            page.Data("session", new { owner = "owner" });
            page.Send("download https://dashboard.example/rapport.bin");
            var done = Page.Parse(page.WaitFor(l => l.Contains("\"kind\":\"download-progress\"") && !l.Contains("\"state\":\"running\"")));
            Assert.Equal("completed", done["state"]); Assert.Equal("owner", done["owner"]); Assert.Equal(300000, done["received"]);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(page.Home, "Downloads", "rapport.bin")));
            Assert.Empty((ArrayList)((Dictionary<string, object>)page.Data("downloads-list"))["downloads"]);
            Assert.Equal("Download niet gevonden.", page.Error("download-cancel", new { id = (string)done["id"] }));
        }
    }
}
