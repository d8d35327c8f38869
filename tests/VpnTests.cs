/*
 * Sends vpn-call messages through Page to a VpnService in the test process and checks what reaches
 * it. A status call makes the program attach a session first. Connect must leave a 64-digit hex
 * network key and an operation number in the service status. A disallowed method or a path with ..
 * is refused by the program. The second test feeds ValidateBundle one bundle record and checks
 * which message each mismatch gives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// LocalVpn zoals het venster het gebruikt (vpn-call), tegen de stand-in van de VPN-service.
public class VpnTests
{
    /// <summary>
    /// Casts a reply's data to the dictionary JavaScriptSerializer produces.
    /// </summary>
    static Dictionary<string, object> D(object data) { return (Dictionary<string, object>)data; }

    [Fact]
    public void StatusConnectAndDisconnectGoThroughTheService()
    {
        using (var service = new VpnService(LocalVpn.Release))
        using (var page = new Page())
        {
            Assert.Equal(LocalVpn.Release, D(page.Data("vpn-call", new { method = "GET", path = "/api/status", body = (object)null }))["engine_version"]);
            // The status call alone must have caused a POST to the session attach path.
            Assert.Contains(service.Requests, r => r.StartsWith("POST /api/session/attach"));
            var connected = D(page.Data("vpn-call", new { method = "POST", path = "/api/connect", body = new { country = "nl" } }));
            Assert.Equal(true, connected["connected"]);
            // app_operation is 1 after this first connect and 3 after the later disconnect and
            // connect.
            Assert.Matches("^[a-f0-9]{64}$", (string)service.Status["network_key"]); Assert.Equal(1, service.Status["app_operation"]);
            Assert.Equal(false, D(page.Data("vpn-call", new { method = "POST", path = "/api/disconnect", body = (object)null }))["connected"]);
            // Een verbinding met een querystring krijgt dezelfde netwerksleutel en eigenaarsactie.
            service.Status.Remove("network_key"); page.Data("vpn-call", new { method = "POST", path = "/api/connect?land=nl", body = (object)null });
            Assert.Matches("^[a-f0-9]{64}$", (string)service.Status["network_key"]); Assert.Equal(3, service.Status["app_operation"]);
            Assert.Equal("Deze VPN-actie is niet toegestaan.", page.Error("vpn-call", new { method = "DELETE", path = "/api/settings", body = (object)null }));
            // A path containing .. is refused.
            Assert.Equal("Deze VPN-actie is niet toegestaan.", page.Error("vpn-call", new { method = "GET", path = "/api/../status", body = (object)null }));
        }
    }

    [Fact]
    public void OnlyThePinnedBundleIsAccepted()
    {
        // Ten file entries, the first being the executable, each with size 1 and a hash of 64 'a'
        // characters.
        var files = Enumerable.Range(0, 10).Select(i => new LocalVpn.BundleFile { path = i == 0 ? "engine/belvetro_vpn.exe" : "engine/f" + i, size = 1, sha256 = new string('a', 64) }).ToArray();
        var bundle = new LocalVpn.Bundle { version = LocalVpn.Release, url = "/BelveTro-Vpn-Engine-" + LocalVpn.Release + ".zip", executable = "engine/belvetro_vpn.exe", sha256 = LocalVpn.BundleHash, size = 200000, files = files };
        // With the expected bundle hash but file entries that do not match, the error is about an
        // incomplete or altered package.
        Assert.Equal("VPN-pakket is onvolledig of gewijzigd.", Assert.Throws<Exception>(() => LocalVpn.ValidateBundle(bundle)).Message);
        bundle.sha256 = new string('b', 64);
        // A wrong bundle hash gives the other message even though the files are still wrong, so
        // the hash check runs before the file check.
        Assert.Equal("Ongeldige VPN-installatiegegevens.", Assert.Throws<Exception>(() => LocalVpn.ValidateBundle(bundle)).Message);
    }
}
