/*
 * Makes a uniquely named folder under the system temp path for each call, and symbolic links by
 * running ln -s.
 */
using System;
using System.Diagnostics;
using System.IO;

static class Temp
{
    public static string Folder() { string path = Path.Combine(Path.GetTempPath(), "belvetro-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    public static void Link(string link, string target) { using (var ln = Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) ln.WaitForExit(); }
}
