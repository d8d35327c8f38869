/*
 * Checks a web origin for a newer build of the running executable and, when asked, stages it for
 * replacement by a helper process. Latest downloads a small JSON release manifest and validates
 * it, then Check and Install compare its version with Version. InstallCore saves the download in a
 * fresh folder under the profile, checks its size and SHA-256, extracts an embedded agent, and
 * writes a user-protected plan for it. It then starts the agent and waits for marker files. When
 * managed is true, installing is refused and startup cleanup is skipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
public sealed class ClientUpdates
{
    /// <summary>
    /// Compared as a System.Version, so it must parse, e.g. against "2026.10.27.0" a newer manifest
    /// is reported as available.
    /// </summary>
    public const string Version = "2026.10.26.4";
    /// <summary>
    /// installing is a 0/1 flag that Install changes only through Interlocked calls.
    /// </summary>
    readonly string profile; readonly string origin; readonly bool managed; int installing; readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// managed is true only when the running executable's full path equals one fixed path, compared
    /// case-insensitively.
    /// </summary>
    public ClientUpdates(string p,string o){profile=p;origin=o;managed=Path.GetFullPath(Application.ExecutablePath).Equals("F:\\BelveTro\\Dashboard\\Desktop\\BelveTro-Client.exe",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null,
    /// throwing on any existing entry marked as a reparse point; missing components are skipped.
    /// </summary>
    public static void SafePath(string p){for(string a=Path.GetFullPath(p);!string.IsNullOrEmpty(a);a=Path.GetDirectoryName(a))if((File.Exists(a)||Directory.Exists(a))&&(File.GetAttributes(a)&FileAttributes.ReparsePoint)!=0)throw new Exception("Een updatepad is een koppeling.");}
    /// <summary>
    /// Lowercase hex without dashes, the format the manifest's sha256 must match.
    /// </summary>
    public static string Hash(string file){using(var s=File.OpenRead(file))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Redirects are disabled, so a 3xx reply fails the callers' OK checks; the TLS setting is
    /// process-wide.
    /// </summary>
    static HttpWebRequest Request(string url){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var r=(HttpWebRequest)WebRequest.Create(url);r.AllowAutoRedirect=false;r.Timeout=15000;r.ReadWriteTimeout=15000;r.UserAgent="BelveTroClient/"+Version;r.Proxy=WebRequest.DefaultWebProxy;return r;}
    async Task<Manifest> Latest()
    {
        var request=Request(origin+"/client-release.json");
        // A size of 4096 bytes is enforced twice: on the declared length (-1, unknown, passes) and
        // while reading. The url must equal one fixed relative path, and size must lie in
        // 100000..40000000.
        using(var response=(HttpWebResponse)await request.GetResponseAsync()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>4096)throw new Exception("Update-informatie niet beschikbaar.");using(var stream=response.GetResponseStream())using(var memory=new MemoryStream()){var buffer=new byte[1024];int count;while((count=await stream.ReadAsync(buffer,0,buffer.Length))>0){if(memory.Length+count>4096)throw new Exception("Update-informatie te groot.");memory.Write(buffer,0,count);}var manifest=json.Deserialize<Manifest>(Encoding.UTF8.GetString(memory.ToArray()));System.Version version;if(manifest==null||!System.Version.TryParse(manifest.version,out version)||manifest.url!="/BelveTro-Client.exe"||manifest.sha256==null||!Regex.IsMatch(manifest.sha256,"^[a-f0-9]{64}$")||manifest.size<100000||manifest.size>40000000)throw new Exception("Ongeldige update-informatie.");return manifest;}}
    }
    public void SuccessfulStart(){ if(!managed) AppDownloadCleanup.Start(profile); }
    public async Task<object> Check()
    {
        var manifest=await Latest();
        // Parsed versions, not strings: 2026.10.26.10 beats 2026.10.26.4.
        return new { current=Version, latest=manifest.version, available=new System.Version(manifest.version)>new System.Version(Version), managed=managed };
    }
    public async Task<object> Install()
    {
        // Only the caller that swaps 0 to 1 proceeds; the finally resets the flag even when
        // installing throws.
        if(Interlocked.CompareExchange(ref installing,1,0)!=0)throw new Exception("Een appupdate wordt al voorbereid.");
        try{return await InstallCore();}finally{Interlocked.Exchange(ref installing,0);}
    }
    async Task<object> InstallCore()
    {
        if(managed)throw new Exception("De owner-app wordt samen met de host bijgewerkt.");
        var manifest=await Latest();
        // An equal or older version returns started=false without touching the disk.
        if(new System.Version(manifest.version)<=new System.Version(Version))return new { started=false };
        string current=Path.Combine(profile,"Updates",Guid.NewGuid().ToString("N")); SafePath(current); Directory.CreateDirectory(current);
        string staged=Path.Combine(current,"Client-nieuw.exe"); string agent=Path.Combine(current,"UpdateAgent.exe"); string plan=Path.Combine(current,"Plan.bin");
        var request=Request(origin+manifest.url);
        using(var response=(HttpWebResponse)await request.GetResponseAsync()){
            // An unknown length (-1) is accepted here; the read loop then enforces the exact size.
            if(response.StatusCode!=HttpStatusCode.OK||(response.ContentLength>=0&&response.ContentLength!=manifest.size))throw new Exception("Updatedownload niet beschikbaar.");
            // CreateNew refuses an existing file; a chunk that pushes total past size throws
            // before it is written.
            using(var source=response.GetResponseStream()) using(var destination=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ var buffer=new byte[65536]; long total=0; int count; while((count=await source.ReadAsync(buffer,0,buffer.Length))>0){ total+=count; if(total>manifest.size)throw new Exception("Updatedownload te groot."); await destination.WriteAsync(buffer,0,count); } if(total!=manifest.size)throw new Exception("Updatedownload onvolledig."); }
        }
        if(Hash(staged)!=manifest.sha256)throw new Exception("De updatecontrole is mislukt.");
        using(var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdateAgent.exe")) using(var destination=new FileStream(agent,FileMode.CreateNew,FileAccess.Write,FileShare.None))resource.CopyTo(destination);
        var app=Process.GetCurrentProcess(); string target=Application.ExecutablePath; SafePath(target);
        // The plan records this process's id and UTC start ticks, plus the hash of the current
        // executable.
        var body=new{ target=target, staged=staged, sha=manifest.sha256, targetSha=Hash(target), pid=app.Id, start=app.StartTime.ToUniversalTime().Ticks };
        var data=Encoding.UTF8.GetBytes(json.Serialize(body));
        // Encrypted for the current user with fixed entropy bytes; the plaintext buffer is zeroed
        // even if writing fails.
        try{File.WriteAllBytes(plan,ProtectedData.Protect(data,Encoding.UTF8.GetBytes("BelveTro update v1"),DataProtectionScope.CurrentUser));}finally{Array.Clear(data,0,data.Length);}
        var start=new ProcessStartInfo(agent,"\""+plan+"\""){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=current};
        var agentProcess=Process.Start(start);
        // Polls 100 times at 100 ms, about 10 seconds: agent exit or a Failed file throws, a Ready
        // file returns started=true.
        for(int i=0;i<100;i++){ if(agentProcess.HasExited||File.Exists(Path.Combine(current,"Failed")))throw new Exception("De updater kon niet schrijven in de appmap. De app blijft open."); if(File.Exists(Path.Combine(current,"Ready")))return new { started=true }; await Task.Delay(100);}throw new Exception("De updater kon niet starten. De app blijft open.");
    }
    /// <summary>
    /// Public fields so JavaScriptSerializer can fill them.
    /// </summary>
    public sealed class Manifest{public string version;public string sha256;public string url;public long size;}
}
