/*
 * Stores the user's RGB choice as JSON in a per-user local application data folder and sends
 * commands to a separate helper process over a named pipe. RgbSettings checks every field, refuses
 * any path that passes through a reparse point, and saves by writing a temp file that then takes
 * the place of the final one. RgbWire frames each message as one UTF-8 line of at most 16384
 * bytes, and each read or write has a 10-second limit. PersistentRgb runs requests one at a time
 * under a single lock and starts the helper when nothing answers on the pipe. It then unwraps the
 * ok, data and error fields of the reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

public sealed class RgbSettings{
public string mode="stopped",device="all",color="#a13aff",preset="wave";
public double speed=1;
public string[]colors=new[]{"#a13aff","#18e6d8","#ff3cae"};
public void Validate(){
if(mode!="solid"&&mode!="effect"&&mode!="stopped")throw new Exception("Ongeldige RGB-keuze.");
// The device must be "all" or a one- or two-digit number, a colon and 64 lowercase hex characters.
// A null device is treated as empty, so it fails.
if(!Regex.IsMatch(device??"","^(all|[0-9]{1,2}:[a-f0-9]{64})$"))throw new Exception("Ongeldig RGB-apparaat.");
// Speed must be finite and between 0.2 and 3, the same range RgbEffects.Parse accepts. The colors
// array needs two to six entries.
if(!ValidColor(color)||Array.IndexOf(RgbEffects.Presets,preset)<0||double.IsNaN(speed)||double.IsInfinity(speed)||speed<.2||speed>3||colors==null||colors.Length<2||colors.Length>6)throw new Exception("Ongeldige RGB-instellingen.");
foreach(var item in colors)if(!ValidColor(item))throw new Exception("Ongeldige RGB-kleur.");
}
/// <summary>
/// Accepts '#' followed by exactly six hex digits of either case; null fails.
/// </summary>
public static bool ValidColor(string c){return Regex.IsMatch(c??"","^#[a-fA-F0-9]{6}$");}
public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=16384,RecursionLimit=12};}
public static string Root(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelveTroClient","RGB");}
/// <summary>
/// Hashes the user SID and session id, joined by "|", with SHA-256 and keeps the first 32 hex
/// characters in lowercase. Each user and session therefore gets its own pipe name.
/// </summary>
public static string Pipe(){using(var hash=SHA256.Create()){var sid=WindowsIdentity.GetCurrent().User.Value;return "GamingServerRGB-"+BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(sid+"|"+Process.GetCurrentProcess().SessionId))).Replace("-","").Substring(0,32).ToLowerInvariant();}}
public static void Safe(string path){
// Walks from the full path up through each parent until GetDirectoryName returns null past the
// root. Any existing entry flagged as a reparse point aborts, and missing entries are skipped.
for(var current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){
if((Directory.Exists(current)||File.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new Exception("RGB-pad is een koppeling.");
}
}
public static RgbSettings Load(string root){
// A missing file returns null, which Request treats as nothing saved.
var path=Path.Combine(root,"keuze.json");Safe(path);if(!File.Exists(path))return null;
// The size is checked before the file is read, so a file over 8192 bytes is never parsed.
if(new FileInfo(path).Length>8192)throw new Exception("RGB-instellingen te groot.");
var value=Json().Deserialize<RgbSettings>(File.ReadAllText(path,Encoding.UTF8));if(value==null)throw new Exception("RGB-keuze ontbreekt.");
value.Validate();return value;
}
public void Save(string root){
// Validation and the link check run before the directory is created. The Guid makes the temp name
// unique for each call.
Validate();var final=Path.Combine(root,"keuze.json");var temp=final+"."+Guid.NewGuid().ToString("N")+".tmp";Safe(final);Directory.CreateDirectory(root);
try{
// CreateNew throws if the temp file already exists, and UTF8Encoding(false) writes no byte order
// mark.
using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var writer=new StreamWriter(output,new UTF8Encoding(false)))writer.Write(Json().Serialize(this));
// File.Replace needs an existing target, so the first save moves the temp file instead.
if(File.Exists(final))File.Replace(temp,final,null);else File.Move(temp,final);
}finally{if(File.Exists(temp))File.Delete(temp);}
}
}

public static class RgbWire{
public static void Write(Stream stream,string value){
// The trailing newline marks the end of the message for Read, and the size cap includes it.
var data=Encoding.UTF8.GetBytes(value+"\n");
if(data.Length>16384)throw new Exception("RGB-bericht te groot.");
var op=stream.WriteAsync(data,0,data.Length);
if(!op.Wait(10000))throw new Exception("RGB-verbinding reageert niet.");
}
public static string Read(Stream stream){
using(var output=new MemoryStream()){var buffer=new byte[1024];
// Reads 1024-byte chunks until one contains byte 10; the bytes after that newline in the same
// chunk are not kept. For example, a chunk "abc\nxy" keeps only "abc". A read of zero bytes means
// the other end closed.
while(true){var op=stream.ReadAsync(buffer,0,buffer.Length);if(!op.Wait(10000))throw new Exception("RGB-verbinding reageert niet.");var count=op.Result;if(count==0)throw new Exception("RGB-verbinding gesloten.");var index=Array.IndexOf(buffer,(byte)10,0,count);var use=index<0?count:index;if(output.Length+use>16384)throw new Exception("RGB-bericht te groot.");output.Write(buffer,0,use);if(index>=0)break;}
// Strict decoding throws on invalid UTF-8, and a trailing carriage return is removed.
return new UTF8Encoding(false,true).GetString(output.ToArray()).TrimEnd('\r');}
}
}

public sealed class PersistentRgb:IDisposable{
[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeServerProcessId(IntPtr handle,out uint processId);
/// <summary>
/// The gate lock covers Request and Clear. The root and pipe name are computed once for each
/// instance.
/// </summary>
readonly object gate=new object();readonly string root=RgbSettings.Root();readonly string pipe=RgbSettings.Pipe();
/// <summary>
/// Starts the helper hidden and with no window, then disposes the process handle at once without
/// waiting for it.
/// </summary>
void StartHelper(){RgbSettings.Safe(root);Directory.CreateDirectory(root);var helper=ClientAssets.Helper("RgbAgent.exe",root,"RgbAgent-",false);using(var ignored=Process.Start(new ProcessStartInfo(helper){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=root})){}}
object Request(string action,Dictionary<string,object>values=null){
lock(gate){
using(var client=new NamedPipeClientStream(".",pipe,PipeDirection.InOut,PipeOptions.Asynchronous)){
// A 250 ms timeout here means no helper is listening yet.
var connected=false;try{client.Connect(250);connected=true;}catch(TimeoutException){}
// With no helper running, shutdown and a state query with nothing saved are answered locally
// without starting one. Any other action starts the helper and allows it 4 seconds to open the
// pipe.
if(!connected){if(action=="shutdown")return new{running=false};if(action=="state"&&RgbSettings.Load(root)==null)return new{running=false,stopped=true,saved=false};StartHelper();client.Connect(4000);}
// The server process id is captured before the request so that shutdown can wait for that exact
// process.
uint helperProcessId=0;if(action=="shutdown")GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(),out helperProcessId);
// Copies the caller's values so their dictionary is left unchanged. Add throws if the caller
// already supplied "action".
var body=values==null?new Dictionary<string,object>():new Dictionary<string,object>(values);body.Add("action",action);
RgbWire.Write(client,RgbSettings.Json().Serialize(body));
var response=RgbSettings.Json().Deserialize<Dictionary<string,object>>(RgbWire.Read(client));
// The reply needs a boolean ok. On failure, the error string becomes the exception message.
if(response==null||!response.ContainsKey("ok")||!(response["ok"] is bool))throw new Exception("Ongeldig RGB-antwoord.");
if(!(bool)response["ok"])throw new Exception(response["error"] as string);
// A successful reply must contain "data"; if it is missing, the indexer throws.
var data=response["data"];
if(action=="shutdown"&&helperProcessId>0){
// Closes the pipe first, then waits up to 10 seconds for the helper to exit. ArgumentException
// from GetProcessById means the process is already gone, and that counts as done.
client.Dispose();try{using(var process=Process.GetProcessById((int)helperProcessId))if(!process.WaitForExit(10000))throw new Exception("De RGB-helper is nog bezig. Probeer opnieuw te verwijderen.");}catch(ArgumentException){}
}
return data;
}}}
public object Start(string device,string preset,double speed,string[]colors){return Request("effect",new Dictionary<string,object>{{"device",device},{"preset",preset},{"speed",speed},{"colors",colors}});}
public object Set(string device,string color){return Request("solid",new Dictionary<string,object>{{"device",device},{"color",color}});}
public object Stop(){return Request("stop",null);}
public object State(){return Request("state",null);}
public object Shutdown(){return Request("shutdown",null);}
public void Clear(){
// Runs under the lock so no request overlaps the removal of the settings folder.
lock(gate){RgbSettings.Safe(root);if(Directory.Exists(root))RgbInstallFiles.RemoveTree(root,Path.GetDirectoryName(root));}
}
/// <summary>
/// Has nothing to release, because each Request opens and disposes its own pipe.
/// </summary>
public void Dispose(){}
}
