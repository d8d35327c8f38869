// Stand-in voor de BelveTro-dashboardserver, die hier niet is. Serveert de bestanden van één map op
// 127.0.0.1 (wat het programma ophaalt: client-release.json, BelveTro-Client.exe,
// belvetro-vpn-release.json en de zip van de VPN-engine), over HTTPS met het certificaat dat het krijgt,
// en over gewoon HTTP zonder certificaat.
// Start: mono DashboardServer.exe <map> [poort] [certificaat.pfx [wachtwoord]]
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

public sealed class DashboardServer : IDisposable
{
    readonly string folder; readonly X509Certificate2 certificate; readonly TcpListener listener;
    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public DashboardServer(string root, int port, X509Certificate2 tls = null)
    {
        folder = Path.GetFullPath(root); certificate = tls;
        listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
        new Thread(() => { try { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } } catch (SocketException) { } catch (ObjectDisposedException) { } }) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        var tls = args.Length > 2 ? new X509Certificate2(args[2], args.Length > 3 ? args[3] : "") : null;
        using (var server = new DashboardServer(args[0], args.Length > 1 ? int.Parse(args[1]) : tls == null ? 80 : 443, tls))
        {
            Console.WriteLine("Dashboard-stand-in: " + (tls == null ? "http" : "https") + "://127.0.0.1:" + server.Port + "/ serveert " + server.folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
            try
            {
                Stream stream = client.GetStream();
                if (certificate != null) { var ssl = new SslStream(stream); ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false); stream = ssl; }
                using (stream)
                {
                    var request = new StringBuilder();
                    for (int b; !request.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0 && request.Length < 16384;) request.Append((char)b);
                    string[] line = request.ToString().Split('\r')[0].Split(' ');
                    string name = line.Length == 3 && line[0] == "GET" ? Uri.UnescapeDataString(line[1].Split('?')[0].TrimStart('/')) : "";
                    string file = Path.Combine(folder, name);
                    bool found = name.Length > 0 && name.IndexOfAny(new[] { '/', '\\' }) < 0 && name != ".." && File.Exists(file);
                    byte[] body = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("Niet gevonden");
                    string head = "HTTP/1.1 " + (found ? "200 OK" : "404 Not Found") + "\r\nContent-Type: " + (name.EndsWith(".json") ? "application/json" : "application/octet-stream") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length); stream.Write(body, 0, body.Length);
                    Console.WriteLine((line.Length > 1 ? line[0] + " " + line[1] : "?") + " " + (found ? 200 : 404));
                }
            }
            catch (IOException) { }
            catch (AggregateException e) when (e.InnerException is IOException) { } // Mono's SslStream.Write meldt zo een verbroken verbinding
            catch (AuthenticationException) { }
    }

    public void Dispose() { listener.Stop(); }
}
