/*
 * Keeps a chosen RGB lighting setting alive in a long-running process whose working folder holds
 * the saved choice. Main returns 0 if the pipe server cannot be created. Otherwise it reapplies
 * the saved choice, then answers one request per pipe connection until a shutdown request sets
 * Ended. Effects are handed to RgbEffects, while solid colors are written straight to each
 * matching device over a fresh OpenRgb connection. An error reported by the effects callback or by
 * Restore is kept and shown in the next state reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;

// Houdt de gekozen RGB-verlichting aan, ook als de app gesloten is. PersistentRgb praat ermee over de
// pijp RgbSettings.Pipe(): één regel per kant (RgbWire). De werkmap is de RGB-map met keuze.json.
public sealed class RgbAgent:IDisposable{
readonly string root;readonly int port;readonly RgbEffects effects;string error;
public bool Ended{get;private set;}
/// <summary>
/// The callback reads a "message" property by reflection from whatever notice object RgbEffects
/// passes and stores it as error. A notice without that property clears the error.
/// </summary>
public RgbAgent(string folder,int sdkPort=6742){root=folder;port=sdkPort;effects=new RgbEffects(notice=>{var message=notice.GetType().GetProperty("message");error=message==null?null:message.GetValue(notice) as string;},sdkPort);}
public static int Main(){
NamedPipeServerStream server;
try{server=new NamedPipeServerStream(RgbSettings.Pipe(),PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);}catch(IOException){return 0;}
using(server)using(var agent=new RgbAgent(Directory.GetCurrentDirectory())){
agent.Restore();
while(!agent.Ended){
server.WaitForConnection();
try{RgbWire.Write(server,agent.Handle(RgbWire.Read(server)));RgbWire.Read(server);}catch(Exception){}// wacht tot de app het antwoord las en de verbinding sloot
server.Disconnect();
}}
return 0;
}
// Zet de bewaarde keuze terug; een fout blijft bewaard voor de volgende state.
public void Restore(){try{var saved=RgbSettings.Load(root);if(saved!=null)Apply(saved);}catch(Exception failure){error=failure.Message;}}
object Apply(RgbSettings choice){
if(choice.mode=="effect")return effects.Start(choice.device,choice.preset,choice.speed,choice.colors);
if(choice.mode!="solid")return effects.Stop();
// Drops the first character of the color and parses the rest as hex, so "#ff8000" gives 0xFF8000.
effects.Stop();var color=Convert.ToInt32(choice.color.Substring(1),16);
using(var rgb=new OpenRgb(port)){
// Devices with no LEDs are always skipped. "all" selects every remaining device; any other value
// selects only the device whose token matches.
var devices=rgb.List().FindAll(d=>(choice.device=="all"||d.token==choice.device)&&d.colors>0);
if(devices.Count==0)throw new Exception("Geen RGB-leds gevonden. Zoek apparaten of stel het aantal leds in OpenRGB in.");
foreach(var device in devices){rgb.Direct(device);rgb.Colors(device,Enumerable.Repeat(color,device.colors).ToArray());}
return new{running=false,message="RGB-kleur ingesteld op "+devices.Count+" apparaten."};
}}
object Change(string mode,Dictionary<string,object> request){
var choice=RgbSettings.Load(root)??new RgbSettings();choice.mode=mode;object value;
if(request.TryGetValue("device",out value))choice.device=value as string;
if(request.TryGetValue("color",out value))choice.color=value as string;
if(request.TryGetValue("preset",out value))choice.preset=value as string;
if(request.TryGetValue("speed",out value))choice.speed=Convert.ToDouble(value);
if(request.TryGetValue("colors",out value))choice.colors=value==null?null:((System.Collections.IEnumerable)value).Cast<object>().Select(c=>c as string).ToArray();
// The choice is saved only after Apply succeeds, so a failed request leaves the previously saved
// choice on disk.
choice.Validate();error=null;var result=Apply(choice);choice.Save(root);return result;
}
object State(){
var saved=RgbSettings.Load(root);var choice=saved??new RgbSettings();object devices=null;
// If OpenRGB cannot be reached, devices stays null and the state reply is still sent.
try{using(var rgb=new OpenRgb(port))devices=rgb.List().Select(d=>new{token=d.token,name=d.name,leds=d.colors}).ToArray();}catch(Exception){}
return new{running=true,stopped=choice.mode=="stopped",saved=saved!=null,mode=choice.mode,device=choice.device,color=choice.color,preset=choice.preset,speed=choice.speed,colors=choice.colors,error,devices};
}
// Eén verzoek van PersistentRgb: {"action":…} in, {"ok":true,"data":…} of {"ok":false,"error":…} uit.
public string Handle(string line){
try{
var request=RgbSettings.Json().Deserialize<Dictionary<string,object>>(line);object action;
if(request==null||!request.TryGetValue("action",out action))throw new Exception("Ongeldig RGB-verzoek.");
object data;
switch(action as string){
case"effect":data=Change("effect",request);break;
case"solid":data=Change("solid",request);break;
case"stop":data=Change("stopped",new Dictionary<string,object>());break;
case"state":data=State();break;
case"shutdown":data=effects.Stop();Ended=true;break;
default:throw new Exception("Onbekende RGB-actie.");
}
return RgbSettings.Json().Serialize(new{ok=true,data});
}catch(Exception failure){return RgbSettings.Json().Serialize(new{ok=false,error=failure.Message});}
}
public void Dispose(){effects.Dispose();}
}
