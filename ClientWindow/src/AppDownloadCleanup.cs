using System;
using System.IO;
using System.Threading.Tasks;
// Ruimt na een geslaagde start op wat eerdere updatepogingen in <profiel>/Updates achterlieten.
public static class AppDownloadCleanup
{
    public static Task Start(string profile){return Task.Run(()=>Run(profile));}
    static void Run(string profile)
    {
        string updates=Path.Combine(profile,"Updates");ClientUpdates.SafePath(updates);if(!Directory.Exists(updates))return;
        // Each attempt folder must pass LocalVpn.CheckRemovalTree before deletion. A folder still
        // in use stays until a later start.
        foreach(string attempt in Directory.GetDirectories(updates)){try{LocalVpn.CheckRemovalTree(attempt,attempt);Directory.Delete(attempt,true);}catch(IOException){/* nog in gebruik: volgende keer */}catch(UnauthorizedAccessException){}}
    }
}
