/*
 * Runs as its own process that sets a full-screen color matrix through the Windows Magnification
 * API and answers one JSON request line per named-pipe connection, one connection at a time. Main
 * checks its three arguments and initializes magnification, then starts a background watcher that
 * polls the app process every 500 ms. Once that process is gone, the watcher restores the default
 * matrix and exits. Handle runs under the shared gate lock, so a request never interleaves with
 * the watcher's restore. Replies are {ok,data} or {ok:false,error}, and a stop request ends the
 * loop with exit code 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Past de schermkleuren van ScreenColors toe op het hele scherm (Windows Magnification API) en zet het
// normale scherm terug bij stop, of zodra de app (pid met starttijd) weg is.
// Argumenten: <pijpnaam> <pid van de app> <starttijd van de app, UTC-ticks>.
public static class ColorAgent{
  [DllImport("Magnification.dll")] static extern bool MagInitialize();
  [DllImport("Magnification.dll")] static extern bool MagSetFullscreenColorEffect(float[] effect);
  [DllImport("Magnification.dll")] static extern bool MagGetFullscreenColorEffect(float[] effect);
  /// <summary>
  /// applied holds the 25-float matrix last set and values holds the settings it came from; Restore
  /// sets both to null. Handle and the watcher touch them only while holding gate.
  /// </summary>
  static readonly object gate=new object();static float[] applied;static Dictionary<string,object> values;
  public static int Main(string[] args){
    // Exit code 2 means wrong or unparsable arguments; exit code 3 means magnification could not
    // be initialized.
    int pid;long start;if(args.Length!=3||!int.TryParse(args[1],out pid)||!long.TryParse(args[2],out start))return 2;
    if(!MagInitialize())return 3;
    new Thread(()=>{while(AppProcess.Alive(pid,start))Thread.Sleep(500);lock(gate){Restore();Environment.Exit(0);}}){IsBackground=true}.Start();
    using(var server=new NamedPipeServerStream(args[0],PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous))
      while(true){
        server.WaitForConnection();bool stop=false;
        try{
          var reader=new StreamReader(server,Encoding.UTF8,false,4096,true);var writer=new StreamWriter(server,new UTF8Encoding(false),4096,true){AutoFlush=true};
          string line=reader.ReadLine();object data;string answer;
          try{lock(gate)data=Handle(line,out stop);answer=new JavaScriptSerializer().Serialize(new{ok=true,data});}
          catch(Exception error){answer=new JavaScriptSerializer().Serialize(new{ok=false,error=error.Message});}
          writer.WriteLine(answer);reader.ReadLine();// wacht tot de app het antwoord las en de verbinding sloot
        }catch(IOException){}
        server.Disconnect();if(stop)return 0;
      }
  }
  static void Restore(){MagSetFullscreenColorEffect(ScreenColorMath.Matrix(ScreenColorMath.Default()));applied=null;values=null;}
  /// <summary>
  /// Reports true only when a matrix was set and the screen's current effect still equals it, so a
  /// matrix changed from outside shows as inactive.
  /// </summary>
  static bool Active(){var now=new float[25];return applied!=null&&MagGetFullscreenColorEffect(now)&&ScreenColorMath.Same(now,applied);}
  static object Handle(string line,out bool stop){
    var request=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line??"");object action;stop=false;
    if(request==null||!request.TryGetValue("action",out action))throw new Exception("Ongeldig kleurverzoek.");
    switch(action as string){
      case"set":{object raw;request.TryGetValue("values",out raw);var chosen=raw as Dictionary<string,object>;var matrix=ScreenColorMath.Matrix(chosen);
        if(!MagSetFullscreenColorEffect(matrix))throw new Exception("Windows kon de schermkleuren niet toepassen.");applied=matrix;values=chosen;return new{active=Active(),values};}
      case"state":{bool active=Active();return new{active,values=active?values:ScreenColorMath.Default()};}
      case"stop":Restore();stop=true;return new{active=false,values=ScreenColorMath.Default()};
      default:throw new Exception("Onbekende kleuractie.");
    }
  }
}
