/*
 * Hosts a web page from a fixed origin in a desktop window and answers the page's JSON messages,
 * dispatched by their "action" field, with a reply that echoes the message id. LocalWorkspace
 * gives the page access to one user-chosen folder, guarded by a random token. Snapshot reads small
 * text files from that folder, Apply writes text files with backups and rollback, and the artifact
 * calls stream one larger file in sequential base64 chunks into a part file before moving it into
 * place. ScreenPreview captures the current monitor as a scaled JPEG. ScreenColors checks slider
 * values with ScreenColorMath, then passes them over a named pipe to a helper process it starts on
 * demand. Token-checked workspace calls work only after Choose or Grant, and a new grant or Clear
 * invalidates the previous token.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
public sealed class LocalWorkspace {
  private string root;
  private string token;
  static readonly Encoding Utf8 = new UTF8Encoding(false, true);
  /// <summary>
  /// Extension whitelist shared by Snapshot (which files are read) and Apply (which files may be
  /// written); the comparison ignores case, so ".JS" counts as ".js".
  /// </summary>
  static readonly HashSet<string> TextExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".js",".mjs",".cjs",".ts",".tsx",".jsx",".py",".ps1",".html",".css",".json",".md",".txt",".yaml",".yml",".toml",".xml",".cs",".cpp",".c",".h",".cmd",".bat",".sql",".lua",".ini",".cfg",".sh",".go",".rs",".java",".csproj",".vbproj",".sln",".resx",".vue",".svelte" };
  /// <summary>
  /// Matches a single path segment, not a full path, so callers test each segment or file name
  /// separately; the prefix checks also catch variants such as ".env.local" and the backup and
  /// download-part names this class creates.
  /// </summary>
  static bool Excluded(string name){ return (name.StartsWith(".env",StringComparison.OrdinalIgnoreCase)||name.StartsWith(".belvetro-",StringComparison.OrdinalIgnoreCase))||new HashSet<string>(new[]{".git","node_modules",".venv","venv","AppData",".ssh",".aws",".codex","credentials.json","auth.json","tokens.json","secrets.json"},StringComparer.OrdinalIgnoreCase).Contains(name); }
  /// <summary>
  /// Walks from the full path up through every ancestor to the drive root and throws if any
  /// existing one is a reparse point; segments that do not exist yet are skipped, so a target for a
  /// file still to be created passes.
  /// </summary>
  public static void Ordinary(string path) { for (string p=Path.GetFullPath(path); !string.IsNullOrEmpty(p); p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new Exception("Koppelingen worden niet gebruikt voor AI-projecten."); }
  /// <summary>
  /// Accepts only forward-slash relative paths and checks every segment before combining, e.g.
  /// "src/app.js" under C:\proj becomes C:\proj\src\app.js, while "src/../x", "a//b", "con.txt" or
  /// "x/.env" throw; the final prefix test includes the separator so C:\proj2 cannot pass for
  /// C:\proj.
  /// </summary>
  public static string RelativeTarget(string folder,string relative) { if(string.IsNullOrWhiteSpace(relative)||relative.Length>400||relative.Contains("\\")||relative.Contains(":")||relative.StartsWith("/")||relative.EndsWith("/")) throw new Exception("Ongeldig projectpad."); foreach(var part in relative.Split('/')) if(part=="."||part==".."||part.Length==0||Excluded(part)||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,"^(con|nul|aux|prn|com[1-9]|lpt[1-9])(\\.|$)",RegexOptions.IgnoreCase)) throw new Exception("Ongeldig projectpad."); string target=Path.GetFullPath(Path.Combine(folder,relative.Replace('/',Path.DirectorySeparatorChar))); if(!target.StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Projectpad buiten gekozen map."); Ordinary(target);return target; }
  /// <summary>
  /// Clearing first means a failed grant leaves no folder or token active, and any earlier token
  /// and pending artifact part files are discarded.
  /// </summary>
  internal object Grant(string folder) { lock(gate){ ClearCore(); return GrantCore(folder); } }
  /// <summary>
  /// The trimmed length test rejects drive roots such as "C:" and the profile test rejects the
  /// user's home folder itself, though its subfolders are allowed; system and application-data
  /// folders are rejected together with everything beneath them, and each grant issues a fresh
  /// 32-hex-digit token.
  /// </summary>
  object GrantCore(string folder) { string chosen=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);Ordinary(chosen); if(!Directory.Exists(chosen)||chosen.Length<=3||chosen.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),StringComparison.OrdinalIgnoreCase))throw new Exception("Kies een specifieke projectmap."); foreach(string system in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"F:\BelveTro"}) if(!string.IsNullOrEmpty(system)&&(chosen.Equals(system,StringComparison.OrdinalIgnoreCase)||chosen.StartsWith(system+"\\",StringComparison.OrdinalIgnoreCase)))throw new Exception("Kies een eigen projectmap buiten systeem- en appmappen."); root=chosen;token=Guid.NewGuid().ToString("N"); return new{token,name=Path.GetFileName(root),path=root}; }
  /// <summary>
  /// A cancelled dialog returns without touching the current grant; Validate also rechecks the root
  /// for reparse points on every call, because the folder can change after it was granted.
  /// </summary>
  public object Choose(IWin32Window owner){ using(var dialog=new FolderBrowserDialog()){dialog.Description="Kies de projectmap die de AI mag lezen en aanpassen. Antwoorden worden hier opgeslagen; eerdere bestanden krijgen een herstelkopie.";dialog.ShowNewFolderButton=true;if(dialog.ShowDialog(owner)!=DialogResult.OK)return new{canceled=true}; return Grant(dialog.SelectedPath);}} private readonly object gate=new object(); void Validate(string value){if(root==null||token==null||value!=token)throw new Exception("Kies eerst jouw projectmap opnieuw.");Ordinary(root);}
  public object Snapshot(string value){ lock(gate){ return SnapshotCore(value);} }
  object SnapshotCore(string value)
  {
    // Depth-first walk with an explicit stack; total counts bytes of files already included, and
    // omitted counts skipped entries so the page can tell the listing is partial.
    Validate(value);var list=new List<object>();int total=0,omitted=0,entries=0;var stack=new Stack<string>();stack.Push(root);
    while(stack.Count>0)
    {
      string dir=stack.Pop();Ordinary(dir);foreach(string path in Directory.GetFileSystemEntries(dir))
      {
        // Every entry seen counts toward the 5000 limit, skipped ones too, so a huge folder fails
        // fast instead of being read partially.
        if(++entries>5000)throw new Exception("Deze projectmap bevat te veel onderdelen. Kies een kleinere submap.");
        string name=Path.GetFileName(path);
        // Excluded names and reparse points are skipped before the directory test, so the walk
        // never descends into them.
        if(Excluded(name)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0){omitted++;continue;}
        if(Directory.Exists(path)){stack.Push(path);continue;}
        if(!TextExtensions.Contains(Path.GetExtension(path))){omitted++;continue;}
        FileInfo info=new FileInfo(path);
        // Limits are 80 files, 64000 bytes per file and 240000 bytes overall; a file that would
        // cross the total is skipped, but later smaller files can still fit.
        if(list.Count>=80||info.Length>64000||total+info.Length>240000){omitted++;continue;}
        // Utf8 throws on invalid bytes, so non-UTF-8 files land in the catch and are omitted; text
        // containing a NUL character is treated as binary and omitted as well.
        try{string text=Utf8.GetString(File.ReadAllBytes(path));if(text.IndexOf('\0')>=0){omitted++;continue;}list.Add(new{path=path.Substring(root.Length+1).Replace('\\','/'),content=text});total+=(int)info.Length;}
        catch(DecoderFallbackException){omitted++;}
      }
    }
    return new{files=list,omitted,name=Path.GetFileName(root)};
  }
  public object Apply(string value,System.Collections.IEnumerable input){ lock(gate){ return ApplyCore(value,input);} }
  object ApplyCore(string value,System.Collections.IEnumerable input)
  {
    // All entries are validated before anything touches the disk, so a bad entry anywhere in the
    // list leaves the folder unchanged.
    Validate(value);if(input==null)throw new Exception("Geen projectbestanden ontvangen.");var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var writes=new List<KeyValuePair<string,string>>();int size=0;
    foreach(object item in input)
    {
      var dict=item as Dictionary<string,object>;
      // Each item must have exactly the keys "path" and "content", nothing more.
      if(dict==null||dict.Count!=2||!dict.ContainsKey("path")||!dict.ContainsKey("content"))throw new Exception("Ongeldig projectbestand.");
      string content=dict["content"] as string,target=RelativeTarget(root,dict["path"] as string);
      // Duplicates are detected on the resolved full path without regard to case, so "A.js" and
      // "a.js" in one request are rejected.
      if(content==null||!paths.Add(target)||!TextExtensions.Contains(Path.GetExtension(target)))throw new Exception("Ongeldig of dubbel projectbestand.");
      // size is the running total of UTF-8 bytes; the count check runs before the item is added,
      // which caps a request at 80 files.
      size+=Encoding.UTF8.GetByteCount(content);if(size>800000||writes.Count>=80)throw new Exception("Projectresultaat is te groot om automatisch op te slaan.");
      writes.Add(new KeyValuePair<string,string>(target,content));
    }
    // Each call gets its own backup folder under the root, named from the UTC time plus a GUID;
    // its name prefix is matched by Excluded, so Snapshot hides it and RelativeTarget refuses to
    // write into it.
    string backup=Path.Combine(root,".belvetro-backups",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));
    Ordinary(backup);
    var written=new List<string>();
    try{
      foreach(var entry in writes)
      {
        Ordinary(entry.Key);Directory.CreateDirectory(Path.GetDirectoryName(entry.Key));
        // Only files that already exist are copied to the backup, which is why the folder is
        // created lazily here; no copy means the target was new.
        if(File.Exists(entry.Key)){string copy=Path.Combine(backup,entry.Key.Substring(root.Length+1));Ordinary(copy);Directory.CreateDirectory(Path.GetDirectoryName(copy));File.Copy(entry.Key,copy,false);}
        // The target is recorded before the write so that a write failing halfway is still rolled
        // back.
        written.Add(entry.Key);File.WriteAllText(entry.Key,entry.Value,new UTF8Encoding(false));
      }
      return new{written=writes.Count,name=Path.GetFileName(root)};
    }catch{
      // Rollback restores each touched file from its backup copy, or deletes it if it had none
      // because it was new, then rethrows the original error.
      foreach(string target in written){Ordinary(target);string copy=Path.Combine(backup,target.Substring(root.Length+1));if(File.Exists(copy))File.Copy(copy,target,true);else if(File.Exists(target))File.Delete(target);}
      throw;
    }
  }
  private sealed class Artifact{public string path,target;public long size,written;}
  private readonly Dictionary<string,Artifact> artifacts=new Dictionary<string,Artifact>();
  /// <summary>
  /// name cannot contain "/", so downloads land directly in the root; at most 5 may be pending, and
  /// the empty part file is created with CreateNew, which fails if that file already exists.
  /// </summary>
  public object ArtifactStart(string value,string name,long size)
  {lock(gate){Validate(value);if(size<0||size>64000000||string.IsNullOrWhiteSpace(name)||name.Contains("/")||artifacts.Count>=5)throw new Exception("Ongeldig downloadbestand.");string target=RelativeTarget(root,name),id=Guid.NewGuid().ToString("N"),part=Path.Combine(root,".belvetro-download-"+id+".part");Ordinary(part);using(var create=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}artifacts[id]=new Artifact{path=part,target=target,size=size};return new{id};}}
  /// <summary>
  /// Chunks must arrive strictly in order: offset has to equal the bytes written so far and the
  /// part file's actual length. 400000 base64 characters decode to at most 300000 bytes, so the
  /// 262144-byte check is the one that limits a chunk.
  /// </summary>
  public object ArtifactChunk(string value,string id,long offset,string data)
  {lock(gate){Validate(value);Artifact a;if(!artifacts.TryGetValue(id??"",out a)||a.written!=offset||data==null||data.Length>400000)throw new Exception("Ongeldig downloaddeel.");byte[] bytes=Convert.FromBase64String(data);if(bytes.Length>262144||a.written+bytes.Length>a.size)throw new Exception("Downloaddeel te groot.");Ordinary(a.path);using(var f=new FileStream(a.path,FileMode.Open,FileAccess.Write,FileShare.None)){if(f.Length!=offset)throw new Exception("Downloadlengte klopt niet.");f.Position=offset;f.Write(bytes,0,bytes.Length);}a.written+=bytes.Length;return new{received=a.written};}}
  /// <summary>
  /// Completes only when the written count and the part file length both equal the declared size;
  /// File.Replace keeps the old target in a fresh backup folder, otherwise the part file is moved.
  /// If this throws, the entry stays registered so it can still be cancelled.
  /// </summary>
  public object ArtifactFinish(string value,string id)
  {lock(gate){Validate(value);Artifact a;if(!artifacts.TryGetValue(id??"",out a)||a.written!=a.size)throw new Exception("Download is onvolledig.");Ordinary(a.path);Ordinary(a.target);if(new FileInfo(a.path).Length!=a.size)throw new Exception("Downloadlengte klopt niet.");if(File.Exists(a.target)){string backup=Path.Combine(root,".belvetro-backups",Guid.NewGuid().ToString("N"),Path.GetFileName(a.target));Ordinary(backup);Directory.CreateDirectory(Path.GetDirectoryName(backup));File.Replace(a.path,a.target,backup);}else File.Move(a.path,a.target);artifacts.Remove(id);return new{saved=true};}}
  /// <summary>
  /// An unknown id still reports canceled, so cancelling twice is harmless.
  /// </summary>
  public object ArtifactCancel(string value,string id)
  {lock(gate){Validate(value);Artifact a;if(artifacts.TryGetValue(id??"",out a)){Ordinary(a.path);if(File.Exists(a.path))File.Delete(a.path);artifacts.Remove(id);}return new{canceled=true};}}
  public object Clear() { lock(gate) { return ClearCore(); } }
  /// <summary>
  /// Deletes every pending part file and forgets the root and token, so all outstanding artifact
  /// ids and tokens stop working.
  /// </summary>
  object ClearCore() { foreach(Artifact artifact in artifacts.Values){Ordinary(artifact.path);if(File.Exists(artifact.path))File.Delete(artifact.path);}artifacts.Clear();root=null;token=null;return new{cleared=true}; }
}
public static class ScreenPreview {
  [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr window,uint affinity);
  [DllImport("user32.dll")] private static extern bool GetWindowDisplayAffinity(IntPtr window,out uint affinity);
  public static async Task<object> Capture(Form window) {
    // Reads the handle on the UI thread before the work moves to the thread pool; the display
    // affinity is set only if the current value could be read, and changed records whether the
    // finally block must restore it.
    Rectangle bounds=Screen.FromControl(window).Bounds;IntPtr handle=window.Handle;uint previous=0;bool changed=GetWindowDisplayAffinity(handle,out previous)&&SetWindowDisplayAffinity(handle,0x11);
    try {
      return await Task.Run<object>(delegate {
        // Scales to at most 1280 pixels wide while keeping the aspect ratio, e.g. a 2560x1440
        // monitor gives 1280x720; height is at least 1.
        int width=Math.Min(1280,bounds.Width),height=Math.Max(1,(int)((double)bounds.Height*width/bounds.Width));
        // The JPEG is encoded at quality 85, and dataUrl holds the base64 of the raw JPEG bytes.
        using(var raw=new Bitmap(bounds.Width,bounds.Height)){using(Graphics graphics=Graphics.FromImage(raw))graphics.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size);using(var image=new Bitmap(width,height))using(Graphics graphics=Graphics.FromImage(image))using(var stream=new MemoryStream()){graphics.DrawImage(raw,0,0,width,height);var encoder=Array.Find(ImageCodecInfo.GetImageEncoders(),c=>c.FormatID==ImageFormat.Jpeg.Guid);using(var parameters=new EncoderParameters(1)){parameters.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,85L);image.Save(stream,encoder,parameters);}return new{dataUrl=Convert.ToBase64String(stream.ToArray()),width,height};}}
      });
    } finally{if(changed&&!window.IsDisposed)SetWindowDisplayAffinity(handle,previous);}
  }
}
public sealed class ScreenColors:IDisposable{
  readonly string profile;string pipe;Process helper;readonly object gate=new object();
  public ScreenColors(string path){profile=path;}
  /// <summary>
  /// For "set", Matrix is called only to validate the values, so bad input throws here before any
  /// helper process is started.
  /// </summary>
  public Task<object> Request(string action,Dictionary<string,object> values=null){
    if(action=="set")ScreenColorMath.Matrix(values);
    return Task.Run<object>(()=>{
      // The lock serializes helper startup and pipe conversations. When no helper is running, only
      // "set" starts one, with a new random pipe name plus this process's id and start time;
      // "state" and "stop" just report inactive.
      lock(gate){if(helper==null||helper.HasExited){if(action!="set")return new{active=false};string path=ClientAssets.Helper("ColorAgent.exe",Path.Combine(profile,"Schermkleuren"),"ColorAgent-",true);pipe="BelveTroColors-"+Guid.NewGuid().ToString("N");using(Process current=Process.GetCurrentProcess())helper=Process.Start(new ProcessStartInfo(path,pipe+" "+current.Id+" "+current.StartTime.ToUniversalTime().Ticks){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});}
      using(var client=new System.IO.Pipes.NamedPipeClientStream(".",pipe,System.IO.Pipes.PipeDirection.InOut,System.IO.Pipes.PipeOptions.Asynchronous)){
        try{client.Connect(3000);}catch{throw new Exception("Schermkleuren zijn al actief in een andere BelveTro-app, of Windows blokkeert de helper.");}
        // One request is one JSON line out and one line back; both the connect and the reply wait
        // are limited to 3 seconds, and a reply with ok false becomes an exception carrying the
        // helper's error text.
        using(var writer=new StreamWriter(client,new UTF8Encoding(false),4096,true))using(var reader=new StreamReader(client,Encoding.UTF8,false,4096,true)){writer.AutoFlush=true;writer.WriteLine(new JavaScriptSerializer().Serialize(values==null?(object)new Dictionary<string,object>{{"action",action}}:new{action=action,values=values}));var pending=reader.ReadLineAsync();if(!pending.Wait(3000))throw new Exception("De kleurhelper reageert niet. Het scherm wordt automatisch hersteld.");var response=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(pending.Result);if(!(bool)response["ok"])throw new Exception(response["error"] as string);return response["data"];}
      }}});
  }
  /// <summary>
  /// Asks the helper to stop, waits at most one second and ignores any failure; disposing the
  /// Process object frees the handle without ending the process.
  /// </summary>
  public void Dispose(){try{Request("stop",null).Wait(1000);}catch{}if(helper!=null)helper.Dispose();}
}
public static class ScreenColorMath {
  static readonly string[] keys={"brightness","contrast","exposure","gamma","saturation","vibrance","hue"};
  /// <summary>
  /// Per-slider limits and defaults, in the same order as keys.
  /// </summary>
  static readonly double[] min={0.7,0.7,-0.5,0.7,0,0,-180},max={1.3,1.3,0.5,1.5,1.8,1.5,180},defaults={1,1,0,1,1,1,0};
  public static float[] Matrix(Dictionary<string,object> input){
    // The dictionary must hold exactly the seven keys; strings and booleans are rejected even if
    // convertible, and NaN, infinity or out-of-range values throw.
    if(input==null||input.Count!=keys.Length)throw new Exception("Ongeldige schermkleuren.");double[] v=new double[keys.Length];
    for(int i=0;i<keys.Length;i++){object raw;if(!input.TryGetValue(keys[i],out raw)||raw is string||raw is bool)throw new Exception("Ongeldige schuifwaarde.");v[i]=Convert.ToDouble(raw);if(double.IsNaN(v[i])||double.IsInfinity(v[i])||v[i]<min[i]||v[i]>max[i])throw new Exception("Schuifwaarde buiten bereik.");}
    double[,] color=new double[3,3];
    // Saturation and vibrance multiply into one factor p, and hue is converted from degrees to
    // radians.
    double p=v[4]*v[5],angle=v[6]*Math.PI/180,cos=Math.Cos(angle),sin=Math.Sin(angle);
    double[] luma={0.213,0.715,0.072};
    // Saturation matrix built on the luma weights: p = 1 gives the identity, p = 0 maps every
    // channel to grey.
    for(int r=0;r<3;r++)for(int c=0;c<3;c++)color[r,c]=(1-p)*luma[r]+(r==c?p:0);
    double[,] hue={
      {0.213+0.787*cos-0.213*sin,0.715-0.715*cos-0.715*sin,0.072-0.072*cos+0.928*sin},
      {0.213-0.213*cos+0.143*sin,0.715+0.285*cos+0.140*sin,0.072-0.072*cos-0.283*sin},
      {0.213-0.213*cos-0.787*sin,0.715-0.715*cos+0.715*sin,0.072+0.928*cos+0.072*sin}};
    // Brightness times 2^exposure gives the gain, and contrast pivots around mid-grey. With only
    // contrast at 1.2: scale = 1.2 and offset = (1-1.2)*0.5 = -0.1; gamma adds 0.5^(1/gamma) - 0.5
    // to the offset.
    var matrix=new float[25];double contrast=v[0]*Math.Pow(2,v[2]),scale=contrast*v[1],offset=contrast*((1-v[1])*.5+Math.Pow(.5,1/v[3])-.5);
    // Each 3x3 cell is row r of the saturation matrix dotted with row c of the hue matrix, then
    // scaled, stored in a row-major 5x5 layout.
    for(int r=0;r<3;r++)for(int c=0;c<3;c++){double sum=0;for(int k=0;k<3;k++)sum+=color[r,k]*hue[c,k];matrix[r*5+c]=(float)(sum*scale);}
    // Offsets go in the last row (20-22) and the alpha and final diagonal cells are 1. With all
    // defaults, p = 1, the angle is 0, the gain is 1 and the offset is 0, so the result is the
    // identity matrix.
    matrix[20]=matrix[21]=matrix[22]=(float)offset;matrix[18]=matrix[24]=1;return matrix;
  }
  public static Dictionary<string,object> Default(){var values=new Dictionary<string,object>();for(int i=0;i<keys.Length;i++)values.Add(keys[i],defaults[i]);return values;}
  /// <summary>
  /// Null or wrongly sized arrays never match; elements count as equal within 0.00001.
  /// </summary>
  public static bool Same(float[] a,float[] b){if(a==null||b==null||a.Length!=25||b.Length!=25)return false;for(int i=0;i<25;i++)if(Math.Abs(a[i]-b[i])>0.00001)return false;return true;}
}
public sealed class ClientWindow:Form{
  readonly string profile,origin,logFile;readonly WebView2 view=new WebView2{Dock=DockStyle.Fill};readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=16777216};
  readonly LocalWorkspace workspace=new LocalWorkspace();readonly ScreenColors colors;readonly CredentialVault vault;readonly ClientUpdates updates;readonly LocalVpn vpn;readonly UploadQueue uploads;DownloadTransfers downloads;PersistentRgb rgb;string owner;bool started;
  public static void Run(string profile,string origin,string logFile){Application.EnableVisualStyles();using(var window=new ClientWindow(profile,origin,logFile))Application.Run(window);}
  ClientWindow(string p,string o,string log){
    profile=p;origin=o;logFile=log;Text="BelveTro";Width=1280;Height=800;StartPosition=FormStartPosition.CenterScreen;Controls.Add(view);
    // All services share the profile folder; the downloads and RGB objects are created later,
    // which is why those two fields are not readonly.
    colors=new ScreenColors(profile);vault=new CredentialVault(profile,origin);updates=new ClientUpdates(profile,origin);vpn=new LocalVpn(profile,origin);uploads=new UploadQueue(profile,origin);
    Load+=async delegate{
      try{
        // The web view's data folder is the profile, and both startup steps are wrapped with a
        // 30000 ms argument.
        var environment=await StartupPhase.Await(CoreWebView2Environment.CreateAsync(null,profile,null),30000);await StartupPhase.Await(view.EnsureCoreWebView2Async(environment),30000);
        // Downloads receive a callback that reads owner at call time, so they see the value last
        // set by the "session" action.
        var core=view.CoreWebView2;downloads=new DownloadTransfers(core,origin,()=>Task.FromResult(owner));core.WebMessageReceived+=Received;
        // started makes SuccessfulStart run only once, on the first successful navigation.
        core.NavigationCompleted+=(s,e)=>{if(e.IsSuccess&&!started){started=true;updates.SuccessfulStart();}};core.Navigate(origin);
      }catch(Exception error){
        // Logging failures are swallowed so the message box still appears and the window closes.
        try{File.AppendAllText(logFile,DateTime.UtcNow.ToString("o")+" WINDOW_FAILED "+error.GetType().FullName+": "+error.Message+Environment.NewLine+error.StackTrace+Environment.NewLine);}catch{}
        MessageBox.Show("De BelveTro App-app kon niet starten. Opstartverslag: "+logFile+". Open het dashboard via "+origin+".","BelveTro App",MessageBoxButtons.OK,MessageBoxIcon.Error);Close();
      }
    };
    // The VPN stop runs on the thread pool and the UI thread waits at most 20 seconds for it.
    FormClosing+=delegate{colors.Dispose();Task.Run(()=>vpn.Stop()).Wait(20000);if(downloads!=null)downloads.Dispose();};
  }
  /// <summary>
  /// Returns null both when the key is missing and when its value is not a string.
  /// </summary>
  static string Field(Dictionary<string,object> m,string key){object v;return m.TryGetValue(key,out v)?v as string:null;}
  static object Value(Dictionary<string,object> m,string key){object v;m.TryGetValue(key,out v);return v;}
  /// <summary>
  /// A string is enumerable, so it is excluded explicitly; missing or non-list values yield an
  /// empty list.
  /// </summary>
  static List<object> Items(Dictionary<string,object> m,string key){var v=Value(m,key) as System.Collections.IEnumerable;return v==null||v is string?new List<object>():v.Cast<object>().ToList();}
  /// <summary>
  /// Returns null only when the key is missing or null; non-string items become null entries.
  /// </summary>
  static string[] Strings(Dictionary<string,object> m,string key){return Value(m,key)==null?null:Items(m,key).Select(x=>x as string).ToArray();}
  PersistentRgb Rgb(){return rgb??(rgb=new PersistentRgb());}
  async void Received(object sender,CoreWebView2WebMessageReceivedEventArgs e){
    Uri source;if(!Uri.TryCreate(e.Source,UriKind.Absolute,out source)||source.GetLeftPart(UriPartial.Authority)!=origin)return;
    object id=null;var handles=new List<object>();
    try{var m=json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson);if(m==null)throw new Exception("Ongeldig bericht.");id=Value(m,"id");
      var data=await Handle(m,e.AdditionalObjects,handles);
      Post(new{kind="reply",id,ok=true,data},handles);
      // The window closes only after the reply is posted, and only when the install result has a
      // started property equal to true; BeginInvoke defers the close until this handler returns.
      if(Field(m,"action")=="update-install"&&data!=null&&true.Equals(data.GetType().GetProperty("started").GetValue(data)))BeginInvoke((Action)Close);
    }catch(Exception error){Post(new{kind="reply",id,ok=false,error=error.Message},null);}
  }
  /// <summary>
  /// The handle list is attached only when Share added something.
  /// </summary>
  void Post(object reply,List<object> handles){var text=json.Serialize(reply);if(handles==null||handles.Count==0)view.CoreWebView2.PostWebMessageAsJson(text);else view.CoreWebView2.PostWebMessageAsJson(text,handles);}
  /// <summary>
  /// The page gets a read-only file handle to the local file, sent together with the reply, plus
  /// the queue's info object.
  /// </summary>
  object Share(UploadQueue.Opened opened,List<object> handles){handles.Add(view.CoreWebView2.Environment.CreateWebFileSystemFileHandle(opened.path,CoreWebView2FileSystemHandlePermission.ReadOnly));return opened.info;}
  async Task<object> Handle(Dictionary<string,object> m,IReadOnlyList<object> extra,List<object> handles){
    // token feeds all workspace calls, and paths holds the local paths of files the page sent
    // alongside the message.
    string token=Field(m,"token");var workflow=Value(m,"workflow") as Dictionary<string,object>??new Dictionary<string,object>();var paths=extra.OfType<CoreWebView2File>().Select(f=>f.Path).ToList();
    switch(Field(m,"action")){
      case"workspace-choose":return workspace.Choose(this);
      case"workspace-snapshot":return workspace.Snapshot(token);
      case"workspace-apply":return workspace.Apply(token,Value(m,"files") as System.Collections.IEnumerable);
      case"workspace-clear":return workspace.Clear();
      // Convert.ToInt64 turns a missing number into 0, so an absent size is taken as an empty
      // download.
      case"artifact-start":return workspace.ArtifactStart(token,Field(m,"name"),Convert.ToInt64(Value(m,"size")));
      case"artifact-chunk":return workspace.ArtifactChunk(token,Field(m,"id"),Convert.ToInt64(Value(m,"offset")),Field(m,"data"));
      case"artifact-finish":return workspace.ArtifactFinish(token,Field(m,"id"));
      case"artifact-cancel":return workspace.ArtifactCancel(token,Field(m,"id"));
      case"screen-capture":return await ScreenPreview.Capture(this);
      case"colors-set":return await colors.Request("set",Value(m,"values") as Dictionary<string,object>);
      case"colors-state":return await colors.Request("state");
      case"colors-stop":return await colors.Request("stop");
      case"login-read":return vault.Read();
      case"login-save":vault.Save(Field(m,"username"),Field(m,"password"));return null;
      case"login-clear":vault.Clear();return null;
      case"update-check":return await updates.Check();
      case"update-install":return await updates.Install();
      case"rgb-effect":return await Task.Run(()=>Rgb().Start(Field(m,"device"),Field(m,"preset"),Convert.ToDouble(Value(m,"speed")),Strings(m,"colors")));
      case"rgb-solid":return await Task.Run(()=>Rgb().Set(Field(m,"device"),Field(m,"color")));
      case"rgb-stop":return await Task.Run(()=>Rgb().Stop());
      case"rgb-state":return await Task.Run(()=>Rgb().State());
      case"rgb-shutdown":return await Task.Run(()=>Rgb().Shutdown());
      case"rgb-clear":await Task.Run(()=>Rgb().Clear());return null;
      // Unlike the other RGB actions, this one runs directly on the UI thread.
      case"rgb-frame":return RgbEffects.Frame(Field(m,"preset"),Convert.ToInt32(Value(m,"count")),Convert.ToDouble(Value(m,"seconds")),Convert.ToDouble(Value(m,"speed")),Strings(m,"colors"));
      case"vpn-info":return vpn.Info();
      case"vpn-install":return await vpn.Install();
      case"vpn-start":await vpn.Start();return null;
      case"vpn-call":return await vpn.Call(new Dictionary<string,object>{{"method",Value(m,"method")},{"path",Value(m,"path")},{"body",Value(m,"body")}});
      case"vpn-setup":return await vpn.Setup();
      case"vpn-remove":return await vpn.Remove();
      // Sets the owner used by every later download and upload action; until this arrives, owner
      // is null.
      case"session":owner=Field(m,"owner");return null;
      case"downloads-list":return downloads.List(owner);
      case"download-cancel":return downloads.Cancel(owner,Field(m,"id"));
      case"uploads-register":return uploads.Register(owner,workflow,paths,Items(m,"files"));
      case"uploads-register-batch":return uploads.RegisterBatch(owner,Field(m,"id"),Convert.ToInt32(Value(m,"offset")),Convert.ToInt32(Value(m,"total")),workflow,paths,Items(m,"files"));
      case"uploads-list":return uploads.List(owner,true.Equals(Value(m,"compact")));
      case"uploads-files":return uploads.Files(owner,Field(m,"id"),Convert.ToInt32(Value(m,"offset")),Convert.ToInt32(Value(m,"limit")));
      case"uploads-forget":return uploads.Forget(owner,Field(m,"id"));
      case"uploads-open":return Share(uploads.Open(owner,Field(m,"id"),Convert.ToInt32(Value(m,"index"))),handles);
      case"uploads-open-many":return uploads.OpenMany(owner,Field(m,"id"),Items(m,"indices").Select(Convert.ToInt32).ToArray()).Select(o=>Share(o,handles)).ToList();
      default:throw new Exception("Onbekende actie.");
    }
  }
}
