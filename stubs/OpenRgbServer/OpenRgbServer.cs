// Stand-in voor OpenRGB (het apparaatprogramma met SDK-server), dat hier niet is.
// Spreekt het deel van het SDK-protocol (versie 0) dat OpenRgb gebruikt: aantal apparaten,
// apparaatgegevens, direct/custom mode en leds bijwerken. Biedt een paar apparaten met leds,
// bewaart de kleuren die het krijgt en drukt elke update af.
// Start: mono OpenRgbServer.exe [poort]   (standaard 6742)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class OpenRgbServer : IDisposable
{
    public sealed class Device { public string name; public int[] colors; public bool direct; public int updates; }
    public readonly List<Device> Devices = new List<Device> {
        new Device { name = "Stand-in toetsenbord", colors = new int[12] },
        new Device { name = "Stand-in muis", colors = new int[3] },
        new Device { name = "Stand-in ledstrip", colors = new int[30] } };
    public bool Print = true;
    readonly TcpListener listener;
    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public OpenRgbServer(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
        new Thread(() => { try { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } } catch (SocketException) { } catch (ObjectDisposedException) { } }) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        using (var server = new OpenRgbServer(args.Length > 0 ? int.Parse(args[0]) : 6742))
        {
            Console.WriteLine("OpenRGB-stand-in luistert op 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    void Serve(TcpClient client)
    {
        using (client) using (var stream = client.GetStream())
            try
            {
                while (true)
                {
                    byte[] head = Read(stream, 16);
                    if (head == null || Encoding.ASCII.GetString(head, 0, 4) != "ORGB") return;
                    int index = BitConverter.ToInt32(head, 4), id = BitConverter.ToInt32(head, 8);
                    byte[] data = Read(stream, BitConverter.ToInt32(head, 12)) ?? new byte[0];
                    lock (Devices)
                    {
                        // Only the count, device data, custom-mode and LED-update requests are
                        // handled in this stub, and any other request id is dropped without a
                        // reply. The custom-mode request only sets a flag. OpenRGB itself serves
                        // further requests and switches the device's hardware mode.
                        if (id == 0) Reply(stream, 0, 0, BitConverter.GetBytes(Devices.Count));
                        else if (index < 0 || index >= Devices.Count) continue;
                        else if (id == 1) Reply(stream, index, 1, Describe(index, Devices[index]));
                        else if (id == 1100) Devices[index].direct = true;
                        else if (id == 1050)
                        {
                            var device = Devices[index]; int count = BitConverter.ToUInt16(data, 4);
                            // Colors are only kept in memory and printed in this stub, whereas
                            // OpenRGB itself sends them to the hardware.
                            for (int i = 0; i < count && i < device.colors.Length; i++) device.colors[i] = data[6 + 4 * i] << 16 | data[7 + 4 * i] << 8 | data[8 + 4 * i];
                            device.updates++;
                            if (Print) Console.WriteLine(device.name + ": " + string.Join(" ", Array.ConvertAll(device.colors, c => "#" + c.ToString("x6"))));
                        }
                    }
                }
            }
            catch (IOException) { }
    }

    static byte[] Read(Stream stream, int count)
    {
        var data = new byte[count];
        for (int read = 0, n; read < count; read += n) if ((n = stream.Read(data, read, count - read)) == 0) return null;
        return data;
    }

    static void Reply(Stream stream, int index, int id, byte[] data)
    {
        var head = new byte[16]; Encoding.ASCII.GetBytes("ORGB").CopyTo(head, 0);
        BitConverter.GetBytes(index).CopyTo(head, 4); BitConverter.GetBytes(id).CopyTo(head, 8); BitConverter.GetBytes(data.Length).CopyTo(head, 12);
        stream.Write(head, 0, 16); stream.Write(data, 0, data.Length);
    }

    // Apparaatgegevens in het formaat van protocolversie 0: één modus "Direct", één zone, de leds en hun kleuren.
    static byte[] Describe(int index, Device device)
    {
        var body = new MemoryStream(); var w = new BinaryWriter(body);
        Action<string> text = s => { var b = Encoding.UTF8.GetBytes(s + "\0"); w.Write((ushort)b.Length); w.Write(b); };
        w.Write(0); w.Write(0);
        text(device.name); text("Stand-in"); text("1.0"); text("STANDIN-" + index); text("stand-in " + index);
        w.Write((ushort)1); w.Write(0);
        text("Direct"); for (int i = 0; i < 9; i++) w.Write(0); w.Write((ushort)0);
        w.Write((ushort)1); text("Zone"); w.Write(0); w.Write(device.colors.Length); w.Write(device.colors.Length); w.Write(device.colors.Length); w.Write((ushort)0);
        w.Write((ushort)device.colors.Length); for (int i = 0; i < device.colors.Length; i++) { text("Led " + (i + 1)); w.Write(i); }
        w.Write((ushort)device.colors.Length); foreach (int c in device.colors) { w.Write((byte)(c >> 16)); w.Write((byte)(c >> 8)); w.Write((byte)c); w.Write((byte)0); }
        var data = body.ToArray(); BitConverter.GetBytes(data.Length).CopyTo(data, 0); return data;
    }

    public void Dispose() { listener.Stop(); }
}
