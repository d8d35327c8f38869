/*
 * Runs the program under test as a child process and talks to it through its standard input and
 * output. Each Page starts stubs/start with its own HOME, and an asynchronous reader adds every
 * output line to Lines. Ask numbers a JSON message, sends it with optional tab-separated file
 * paths, and blocks in WaitFor until the matching reply line arrives. Data and Error unwrap that
 * reply for the success and failure cases. Lines is the only shared state; it is guarded by its
 * own lock and pulsed on each new line. Dispose closes input and waits for the exit, ignoring a
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

// Het programma zoals een gebruiker het hier start (stubs/start), met de pagina van de WebView2-stand-in:
// berichten op standaardinvoer, antwoorden op standaarduitvoer. Elke Page heeft een eigen thuismap.
sealed class Page : IDisposable
{
    /// <summary>
    /// Four folder levels above the test binary's folder, made absolute; stubs/start is looked up
    /// under it.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public readonly string Home = Temp.Folder();
    public readonly List<string> Lines = new List<string>();
    readonly Process process;
    int next;

    public Page(string arguments = "")
    {
        var start = new ProcessStartInfo(Path.Combine(Root, "stubs/start"), arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // The two XDG variables are removed so the child cannot inherit them from the test runner;
        // tests expect the program's files under Home, for example .local/share.
        start.EnvironmentVariables["HOME"] = Home; start.EnvironmentVariables.Remove("XDG_DATA_HOME"); start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        process = Process.Start(start);
        // Runs on a reader thread. The null Data that marks end of stream is skipped, and PulseAll
        // wakes any WaitFor that is blocked on Lines.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) { Lines.Add(e.Data); Monitor.PulseAll(Lines); } };
        process.BeginOutputReadLine();
    }

    /// <summary>
    /// Only the text before the first tab is JSON; replies that carry file paths append them after
    /// tabs.
    /// </summary>
    public static Dictionary<string, object> Parse(string line) { return new JavaScriptSerializer { MaxJsonLength = 67108864 }.Deserialize<Dictionary<string, object>>(line.Split('\t')[0]); }

    public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    // Wacht op de eerste regel die past en neemt die weg.
    public string WaitFor(Func<string, bool> match, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (Lines)
            while (true)
            {
                // A matching line is removed so later waits cannot see it again. The method
                // returns right after Remove, so the enumerator is never advanced over the changed
                // list.
                foreach (var line in Lines) if (match(line)) { Lines.Remove(line); return line; }
                if (DateTime.UtcNow > until) throw new TimeoutException("Geen antwoord; ontvangen: " + string.Join("\n", Lines));
                // Wait releases the lock so the reader thread can add lines; the 200 ms cap makes
                // the deadline get rechecked even when nothing arrives.
                Monitor.Wait(Lines, 200);
            }
    }

    // Stuurt een actie met een nieuw id en geeft het antwoord (kind=reply) terug; paths gaan mee als bestanden.
    public Dictionary<string, object> Ask(string action, object fields = null, params string[] paths)
    {
        // Een actie met een veld id (upload, download, downloaddeel) draagt dat id als bericht-id.
        var message = new Dictionary<string, object> { { "id", ++next }, { "action", action } };
        // Every public property of the fields object becomes a top-level message field, so a field
        // named id replaces the counter value.
        if (fields != null) foreach (var p in fields.GetType().GetProperties()) message[p.Name] = p.GetValue(fields);
        var json = new JavaScriptSerializer(); string id = json.Serialize(message["id"]);
        Send(json.Serialize(message) + (paths.Length > 0 ? "\t" + string.Join("\t", paths) : ""));
        // The reply is found by its exact prefix, so the program must write kind before id with no
        // spaces. id is the JSON form of the id, e.g. counter 3 gives {"kind":"reply","id":3, and
        // a string field "x" gives "id":"x",.
        var answer = WaitFor(l => l.StartsWith("{\"kind\":\"reply\",\"id\":" + id + ","));
        var reply = Parse(answer); reply["line"] = answer; return reply;
    }

    public object Data(string action, object fields = null, params string[] paths)
    {
        var reply = Ask(action, fields, paths);
        if (!(bool)reply["ok"]) throw new Exception((string)reply["error"]);
        return reply["data"];
    }

    public string Error(string action, object fields = null)
    {
        var reply = Ask(action, fields);
        Xunit.Assert.False((bool)reply["ok"], "verwacht ok=false: " + reply["line"]);
        return (string)reply["error"];
    }

    public int Exit(int seconds = 30)
    {
        // Closing input tells the program to stop; the IOException is ignored when the pipe is
        // already gone.
        if (!process.HasExited) try { process.StandardInput.Close(); } catch (IOException) { }
        // The default of 30 seconds becomes 30000 ms. A child still running after that is killed,
        // then the timeout is reported.
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException("Het programma sloot niet."); }
        return process.ExitCode;
    }

    /// <summary>
    /// A hung child is already killed inside Exit, so Dispose drops only the timeout exception.
    /// </summary>
    public void Dispose() { try { Exit(); } catch (TimeoutException) { } }
}
