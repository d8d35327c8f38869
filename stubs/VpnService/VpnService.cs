// Stand-in voor de BelveTro VPN-service (de engine die een netwerk bestuurt), die hier niet is.
// Neemt een vrije poort op 127.0.0.1 en een willekeurig token, schrijft endpoint.json waar LocalVpn het
// leest (<CommonApplicationData>/BelveTroVpn) en beantwoordt de paden die LocalVpn toestaat: status met de
// gegeven engine_version, connect/disconnect (bewaart network_key en app_operation), instellingen
// (GET/PATCH), legal en legal/accept, de sessie-aanroepen en de overige GET's met lege antwoorden.
// Start: mono VpnService.exe <engine_version>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class VpnService : IDisposable
{
    static readonly string[] Empty = { "/api/legal/documents", "/api/countries", "/api/nodes", "/api/live", "/api/dns-filters", "/api/probe-depths", "/api/leaktest", "/api/egress", "/api/harvest/summary" };
    readonly HttpListener listener = new HttpListener(); readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly string version, token; readonly int port;
    public readonly Dictionary<string, object> Status = new Dictionary<string, object> { { "connected", false } }, Settings = new Dictionary<string, object>();
    public readonly List<string> Requests = new List<string>();
    bool accepted;
    public static string Endpoint { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelveTroVpn", "endpoint.json"); } }

    public VpnService(string engineVersion)
    {
        version = engineVersion; Status["engine_version"] = version;
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        var random = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
        token = Convert.ToBase64String(random).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        new Thread(() => { try { while (true) Serve(listener.GetContext()); } catch (HttpListenerException) { } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } }) { IsBackground = true }.Start();
        Directory.CreateDirectory(Path.GetDirectoryName(Endpoint));
        File.WriteAllText(Endpoint, json.Serialize(new { host = "127.0.0.1", port, token }));
    }

    public static void Main(string[] args)
    {
        using (var service = new VpnService(args[0]))
        {
            Console.WriteLine("VPN-stand-in op http://127.0.0.1:" + service.port + "/, " + Endpoint);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    void Serve(HttpListenerContext context)
    {
        var request = context.Request; string path = request.Url.AbsolutePath, body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        var input = body.Length > 0 ? json.DeserializeObject(body) as Dictionary<string, object> : null;
        object answer; int code = 200;
        lock (Requests)
        {
            Requests.Add(request.HttpMethod + " " + path + " " + body); Console.WriteLine(request.HttpMethod + " " + path + " " + body);
            if (request.Headers["Authorization"] != "Bearer " + token) { code = 401; answer = new { detail = "Ongeldig of ontbrekend token." }; }
            else if (request.HttpMethod == "GET" && path == "/api/status") answer = Status;
            else if (request.HttpMethod == "POST" && (path == "/api/connect" || path == "/api/disconnect"))
            {
                Status["connected"] = path == "/api/connect";
                if (input != null) foreach (var key in new[] { "network_key", "app_operation" }) if (input.ContainsKey(key)) Status[key] = input[key];
                answer = Status;
            }
            else if (path == "/api/settings" && (request.HttpMethod == "GET" || request.HttpMethod == "PATCH"))
            {
                if (input != null) foreach (var item in input) Settings[item.Key] = item.Value;
                answer = Settings;
            }
            else if (request.HttpMethod == "GET" && path == "/api/legal") answer = new { version = 1, accepted };
            else if (request.HttpMethod == "POST" && path == "/api/legal/accept") { accepted = input != null && Convert.ToInt32(input["version"]) == 1; answer = new { version = 1, accepted }; }
            else if (request.HttpMethod == "POST" && path.StartsWith("/api/session/")) answer = new { ok = true };
            else if (request.HttpMethod == "GET" && Array.IndexOf(Empty, path) >= 0) answer = new Dictionary<string, object>();
            else { code = 404; answer = new { detail = "Onbekend VPN-pad." }; }
        }
        var bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
        context.Response.StatusCode = code; context.Response.ContentType = "application/json"; context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
    }

    public void Dispose() { listener.Close(); if (File.Exists(Endpoint)) File.Delete(Endpoint); }
}
