using System;
using System.Diagnostics;

// Voor de hulpprogramma's: draait de app (pid met starttijd) nog?
static class AppProcess
{
    // De starttijd onderscheidt de app van een later proces met hetzelfde pid; Mono leidt hem af uit de
    // uptime, zodat twee processen enkele milliseconden kunnen verschillen.
    public static bool Alive(int pid, long start)
    {
        // Start times may differ by less than one second. GetProcessById throws ArgumentException
        // for an unknown pid, and reading an exited process throws InvalidOperationException.
        try { using (var app = Process.GetProcessById(pid)) return !app.HasExited && Math.Abs(app.StartTime.ToUniversalTime().Ticks - start) < TimeSpan.TicksPerSecond; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
