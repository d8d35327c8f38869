/*
 * Tests the RGB agent in-process through Handle, which takes and returns a JSON string, against an
 * OpenRgbServer on a free port. One test sets an effect on all devices, checks every LED got the
 * colour and that keuze.json was written. It then starts a second agent on the same folder and
 * checks that Restore replays the effect and that stop shows in the state. The other test lights
 * one device by its token, leaves the rest untouched, and checks that a bad colour is refused
 * without changing the mode.
 */
extern alias agent;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using Agent = agent::RgbAgent;

// De afhandeling van RgbAgent.exe (verzoek in, antwoord uit) tegen de OpenRGB-stand-in.
public class RgbAgentTests
{
    /// <summary>
    /// Serialises the anonymous request to JSON so the agent gets the same text a client would
    /// send; the answer is parsed back into a dictionary.
    /// </summary>
    static Dictionary<string, object> Ask(Agent helper, object request)
    {
        var json = new JavaScriptSerializer();
        return json.Deserialize<Dictionary<string, object>>(helper.Handle(json.Serialize(request)));
    }

    /// <summary>
    /// Polls up to 250 times at 20 ms, about 5 seconds, and returns quietly on timeout; the asserts
    /// that follow report the failure.
    /// </summary>
    static void Until(Func<bool> done) { for (int i = 0; i < 250 && !done(); i++) Thread.Sleep(20); }

    [Fact]
    public void EffectIsSavedAndComesBackAfterRestart()
    {
        string root = Temp.Folder();
        // Port 0 lets the server choose a free port, read back through Port.
        using (var server = new OpenRgbServer(0) { Print = false })
        {
            using (var helper = new Agent(root, server.Port))
            {
                var answer = Ask(helper, new { action = "effect", device = "all", preset = "custom", speed = 1, colors = new[] { "#ff1600", "#ff1600" } });
                // The message is the agent's full state, shown only when the effect is refused.
                Assert.True((bool)answer["ok"], helper.Handle("{\"action\":\"state\"}"));
                Until(() => server.Devices.All(d => d.updates > 0));
                // 0xff1600 is the packed RGB value of "#ff1600"; both colours are equal, so every
                // LED must hold it whichever frame was last sent.
                Assert.All(server.Devices, d => Assert.All(d.colors, c => Assert.Equal(0xff1600, c)));
                Assert.True(File.Exists(Path.Combine(root, "keuze.json")));
            }
            // Counters are reset so the next wait succeeds only after the restored effect has
            // written again.
            Array.ForEach(server.Devices.ToArray(), d => d.updates = 0);
            using (var helper = new Agent(root, server.Port))
            {
                helper.Restore();
                Until(() => server.Devices.All(d => d.updates > 0));
                var state = (Dictionary<string, object>)Ask(helper, new { action = "state" })["data"];
                Assert.Equal(true, state["running"]); Assert.Equal(true, state["saved"]); Assert.Equal(false, state["stopped"]);
                // The state must list three devices.
                Assert.Equal("custom", state["preset"]); Assert.Equal(3, ((ArrayList)state["devices"]).Count);
                Assert.All(server.Devices, d => Assert.True(d.updates > 0));
                Assert.True((bool)Ask(helper, new { action = "stop" })["ok"]);
                Assert.Equal(true, ((Dictionary<string, object>)Ask(helper, new { action = "state" })["data"])["stopped"]);
            }
        }
    }

    [Fact]
    public void SolidColourOnOneDeviceAndBadColour()
    {
        string root = Temp.Folder();
        using (var server = new OpenRgbServer(0) { Print = false })
        using (var helper = new Agent(root, server.Port))
        {
            var devices = (ArrayList)((Dictionary<string, object>)Ask(helper, new { action = "state" })["data"])["devices"];
            // Each device entry carries a token; the third one is used to target a single device.
            string token = (string)((Dictionary<string, object>)devices[2])["token"];
            Assert.True((bool)Ask(helper, new { action = "solid", device = token, color = "#12ab34" })["ok"]);
            Assert.All(server.Devices[2].colors, c => Assert.Equal(0x12ab34, c));
            // Device 0 must see no update, because solid with a token reaches only that device.
            Assert.Equal(0, server.Devices[0].updates);
            var bad = Ask(helper, new { action = "solid", device = "all", color = "rood" });
            Assert.Equal(false, bad["ok"]); Assert.Equal("Ongeldige RGB-instellingen.", bad["error"]);
            // The refused request leaves the mode at solid.
            Assert.Equal("solid", ((Dictionary<string, object>)Ask(helper, new { action = "state" })["data"])["mode"]);
        }
    }
}
