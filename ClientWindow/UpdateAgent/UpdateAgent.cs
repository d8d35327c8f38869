/*
 * Swaps in a staged app build once the running app has exited. Main decrypts the plan with DPAPI
 * for the current user using a fixed entropy string, checks the paths, and proves the target
 * folder is writable with a self-deleting probe file. It then reports the outcome through an empty
 * Ready or Failed file beside the plan. After the app process is gone, it replaces the target
 * while keeping a backup and starts the new build; if that start fails, the backup is moved back.
 * Exit codes: 2 bad arguments, 1 plan failure, 4 replace failure, 5 start failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Zet een appupdate van ClientUpdates.Install op zijn plaats. Argument: het pad van Plan.bin
// ({target, staged, sha, targetSha, pid, start}, beschermd voor de huidige gebruiker). Schrijft Ready
// of Failed in die map, wacht tot de app gesloten is, vervangt de app en start de nieuwe versie.
public static class UpdateAgent
{
    public sealed class Plan { public string target, staged, sha, targetSha; public int pid; public long start; }

    public static int Main(string[] args)
    {
        if (args.Length != 1) return 2;
        string folder = Path.GetDirectoryName(Path.GetFullPath(args[0])); Plan plan;
        try
        {
            ClientUpdates.SafePath(args[0]);
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(args[0]), Encoding.UTF8.GetBytes("BelveTro update v1"), DataProtectionScope.CurrentUser);
            // The decrypted plan bytes are cleared once read, even when deserialization throws.
            try { plan = new JavaScriptSerializer().Deserialize<Plan>(Encoding.UTF8.GetString(data)); } finally { Array.Clear(data, 0, data.Length); }
            ClientUpdates.SafePath(plan.target); ClientUpdates.SafePath(plan.staged);
            string probe = Path.Combine(Path.GetDirectoryName(plan.target), ".belvetro-update-" + Guid.NewGuid().ToString("N"));
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            File.WriteAllText(Path.Combine(folder, "Ready"), "");
        }
        catch (Exception) { File.WriteAllText(Path.Combine(folder, "Failed"), ""); return 1; }
        while (AppProcess.Alive(plan.pid, plan.start)) Thread.Sleep(250);
        string old = plan.target + ".oud";
        try
        {
            ClientUpdates.SafePath(plan.target); ClientUpdates.SafePath(plan.staged); ClientUpdates.SafePath(old);
            // Both hashes are checked again after the wait, so a target or staged file changed in
            // the meantime stops the update with exit code 3.
            if (ClientUpdates.Hash(plan.target) != plan.targetSha || ClientUpdates.Hash(plan.staged) != plan.sha) return 3;
            if (File.Exists(old)) File.Delete(old);
            File.Replace(plan.staged, plan.target, old);
        }
        catch (Exception) { return 4; }
        try { using (Process.Start(new ProcessStartInfo(plan.target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(plan.target) })) { } }
        catch (Exception) { File.Delete(plan.target); File.Move(old, plan.target); return 5; }
        try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return 0;
    }
}
