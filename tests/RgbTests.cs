/*
 * Exercises the RGB classes directly. OpenRgb lists devices from the server, RgbEffects runs an
 * effect on one device until Stop, and both refuse a device token or server that does not exist.
 * RgbInstallFiles.RemoveTree deletes a folder only when it lies under the given parent and refuses
 * a tree that contains a link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class RgbTests
{
    [Fact]
    public void EffectLightsChosenDeviceAndStops()
    {
        using (var server = new OpenRgbServer(0) { Print = false })
        using (var effects = new RgbEffects(e => { }, server.Port))
        {
            // A separate connection is opened just to list devices and is closed before the effect
            // starts.
            List<OpenRgb.Device> devices; using (var rgb = new OpenRgb(server.Port)) devices = rgb.List();
            // Device.colors is a count of LEDs here: 12, 3 and 30 for the three devices.
            Assert.Equal(new[] { 12, 3, 30 }, devices.Select(d => d.colors));
            // A second connection must produce the same tokens, so tokens are stable across
            // connections.
            using (var again = new OpenRgb(server.Port)) Assert.Equal(devices.Select(d => d.token), again.List().Select(d => d.token));
            effects.Start(devices[1].token, "custom", 1, new[] { "#ff1600", "#ff1600" });
            // Waits for at least two updates, for up to about 5 seconds.
            for (int i = 0; i < 250 && server.Devices[1].updates < 2; i++) Thread.Sleep(20);
            Assert.True(server.Devices[1].direct);
            Assert.All(server.Devices[1].colors, c => Assert.Equal(0xff1600, c));
            Assert.Equal(0, server.Devices[0].updates);
            // After Stop, 150 ms lets a frame already being sent arrive; the count must then stay
            // unchanged for another 200 ms.
            effects.Stop(); Thread.Sleep(150); int after = server.Devices[1].updates; Thread.Sleep(200);
            Assert.Equal(after, server.Devices[1].updates);
            // A token the server has no device for makes Start throw.
            var error = Assert.Throws<Exception>(() => effects.Start("0:" + new string('a', 64), "wave", 1, null));
            Assert.StartsWith("Geen RGB-leds gevonden", error.Message);
        }
    }

    [Fact]
    public void EffectWithoutOpenRgbIsRefused()
    {
        // The server is disposed before use, so nothing listens on that port.
        int port; using (var server = new OpenRgbServer(0)) port = server.Port;
        Assert.Equal("OpenRGB is niet bereikbaar. Start OpenRGB met de SDK-server aan.", Assert.Throws<Exception>(() => new RgbEffects(e => { }, port).Start("all", "wave", 1, null)).Message);
    }

    [Fact]
    public void RemoveTreeDeletesRgbFolderAndRefusesLinks()
    {
        string parent = Temp.Folder(), root = Path.Combine(parent, "RGB");
        Directory.CreateDirectory(Path.Combine(root, "sub")); File.WriteAllText(Path.Combine(root, "sub", "keuze.json"), "{}");
        // A parent folder that does not contain root is refused.
        Assert.Throws<Exception>(() => RgbInstallFiles.RemoveTree(root, Temp.Folder()));
        RgbInstallFiles.RemoveTree(root, parent);
        Assert.False(Directory.Exists(root));
        string outside = Temp.Folder(); File.WriteAllText(Path.Combine(outside, "ander.txt"), "blijft");
        // A symbolic link inside the tree makes RemoveTree throw, and the file behind the link
        // stays.
        Directory.CreateDirectory(root); Temp.Link(Path.Combine(root, "koppeling"), outside);
        Assert.Throws<Exception>(() => RgbInstallFiles.RemoveTree(root, parent));
        Assert.True(File.Exists(Path.Combine(outside, "ander.txt")));
    }
}
