/*
 * Computes per-LED colors for named animation presets and, once started, pushes frames to devices
 * through an OpenRgb connection on a 50 ms timer. Parse checks the preset and speed and packs hex
 * strings into 0xRRGGBB integers. PreparedColor maps an LED's position and the elapsed seconds to
 * one color, and Color and Frame expose this for one LED or a whole strip. Start, Apply and Stop
 * share state guarded by gate. A generation counter lets Stop invalidate callbacks from an older
 * timer, and a failed frame stops the effect and is reported through the notify callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;

public sealed class RgbEffects:IDisposable{
readonly object gate=new object();
readonly int port;
readonly Action<object> send;
/// <summary>
/// Stop increments generation, and each timer carries the value it started with.
/// </summary>
Timer timer;OpenRgb rgb;List<OpenRgb.Device> devices;string preset;int[] palette;int[][] buffers;double speed;Stopwatch clock;int tick;int generation;
public static readonly string[] Presets=new[]{"rainbow","wave","sunset","aurora","fire","ice","ocean","candy","breathing","police","christmas","custom"};
public RgbEffects(Action<object> notify,int sdkPort=6742){if(sdkPort<1||sdkPort>65535)throw new ArgumentOutOfRangeException("sdkPort");send=notify;port=sdkPort;}
static string[] Palette(string mode){
switch(mode){
case"sunset":return new[]{"#ff5838","#ffb74d","#a12cff"};
case"aurora":return new[]{"#0aff89","#05c9ea","#832cff"};
case"fire":return new[]{"#ff1100","#ff8200","#ffe040"};
case"ice":return new[]{"#006cff","#40dfff","#ffffff"};
case"ocean":return new[]{"#002b9e","#02b5cf","#37ffb6"};
case"candy":return new[]{"#ff54d8","#9375ff","#74ffdf"};
case"police":return new[]{"#ff1600","#003bff"};
case"christmas":return new[]{"#f02b2b","#20ce55","#fff1b0"};
// Wave, rainbow and breathing fall to this default. Custom never reaches Palette.
default:return new[]{"#a13aff","#18e6d8","#ff3cae"};}}
static int[]Parse(string mode,double rate,string[]custom){
if(Array.IndexOf(Presets,mode)<0||double.IsNaN(rate)||double.IsInfinity(rate)||rate<.2||rate>3)throw new Exception("Ongeldig RGB-effect.");
var values=mode=="custom"?custom:Palette(mode);
if(values==null||values.Length<2||values.Length>6)throw new Exception("Kies twee tot zes eigen kleuren.");
var parsed=new int[values.Length];
for(var i=0;i<parsed.Length;i++){
if(!Regex.IsMatch(values[i]??"","^#[a-fA-F0-9]{6}$"))throw new Exception("Ongeldige RGB-kleur.");
// For example, "#ff8200" becomes 0xFF8200, which is 16744960.
parsed[i]=Convert.ToInt32(values[i].Substring(1),16);
}
return parsed;
}
static int Channel(int first,int next,int shift,double blend,double intensity){
// Takes the 8-bit channel at the given shift from both colors, mixes them linearly, scales by
// intensity, rounds and shifts back. Blending 0xff0000 with 0x0000ff at 0.5 gives red 127.5, which
// rounds to 128.
return((int)Math.Round(((first>>shift&255)*(1-blend)+(next>>shift&255)*blend)*intensity))<<shift;
}
static int PreparedColor(string mode,int led,int count,double seconds,double rate,int[]values){
// At speed 1 the pattern moves 0.12 of a full cycle per second.
var offset=seconds*rate*.12;
var ratio=(double)led/Math.Max(1,count);
if(mode=="rainbow"){
// The double modulo keeps the value in [0,1) before it is scaled to six hue sections. For ratio
// 0.25 and offset 0, global is 1.5, section 1 and falling 128, giving 0x80ff00.
var global=((ratio+offset)%1+1)%1*6;
var section=(int)global;
var fraction=global-section;
var falling=(int)Math.Round(255*(1-fraction));
var rising=(int)Math.Round(255*fraction);
switch(section){case 0:return 0xff0000|rising<<8;case 1:return falling<<16|0xff00;case 2:return 0xff00|rising;case 3:return falling<<8|0xff;case 4:return rising<<16|0xff;default:return 0xff0000|falling;}
}
// Breathing ignores the LED position, so the whole strip shares one color. Custom ignores time, so
// it shows a still gradient along the strip.
var phase=(mode=="breathing"?0:ratio)+(mode=="custom"?0:offset);
// Switches the whole strip every 1/(2*rate) seconds, which is every 0.5 seconds at speed 1.
if(mode=="police")return values[(int)(seconds*rate*2)%values.Length];
var position=((phase%1)+1)%1*values.Length;
// The right index wraps to the first color so the gradient loops.
var left=(int)position;var right=(left+1)%values.Length;var blend=position-left;
// Breathing brightness swings between 0.2 and 1.0.
var intensity=mode=="breathing"?.2+.8*(.5+.5*Math.Sin(seconds*rate*2)):1.0;
return Channel(values[left],values[right],16,blend,intensity)|Channel(values[left],values[right],8,blend,intensity)|Channel(values[left],values[right],0,blend,intensity);
}
public static int Color(string mode,int led,int count,double seconds,double rate,string[]custom){
if(count<1||count>10000||led<0||led>=count||double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0)throw new Exception("Ongeldig RGB-frame.");
return PreparedColor(mode,led,count,seconds,rate,Parse(mode,rate,custom));
}
public static int[]Frame(string mode,int count,double seconds,double rate,string[]custom){
if(count<1||count>10000||double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0)throw new Exception("Ongeldig RGB-frame.");
var values=Parse(mode,rate,custom);
var result=new int[count];
for(var led=0;led<count;led++)result[led]=PreparedColor(mode,led,count,seconds,rate,values);
return result;
}
public object Start(string token,string mode,double rate,string[]custom){
var values=Parse(mode,rate,custom);
lock(gate){
// Stop clears any earlier timer and connection. The lock is reentrant, so calling it here works.
Stop();
rgb=new OpenRgb(port);
try{
// Devices with no LEDs are left out.
devices=rgb.List().FindAll(d=>(token=="all"||d.token==token)&&d.colors>0);
if(devices.Count==0)throw new Exception("Geen RGB-leds gevonden. Zoek apparaten of stel het aantal leds in OpenRGB in.");
buffers=new int[devices.Count][];
for(var i=0;i<devices.Count;i++){rgb.Direct(devices[i]);buffers[i]=new int[devices[i].colors];}
// The timer receives the current generation as its state and fires at once, then every 50 ms.
preset=mode;palette=values;speed=rate;clock=Stopwatch.StartNew();tick=0;timer=new Timer(Apply,generation,0,50);
return new{running=true,message="RGB-preset actief op "+devices.Count+" apparaten."};
}catch{Stop();throw;}
}}
void Apply(object epoch){
// TryEnter skips a tick while Start, Stop or a slow frame holds the lock, instead of queuing
// behind it.
if(!Monitor.TryEnter(gate))return;
try{
if(rgb==null||(int)epoch!=generation)return;
// Every 40 ticks, about 2 seconds, checks by token that every chosen device still exists.
if(++tick%40==0){var now=rgb.List();foreach(var chosen in devices)if(!now.Exists(n=>n.token==chosen.token))throw new Exception("RGB-apparaten zijn gewijzigd. Zoek opnieuw.");}
var mode=preset;var seconds=clock.Elapsed.TotalSeconds;
for(var i=0;i<devices.Count;i++){
var colors=buffers[i];
for(var led=0;led<colors.Length;led++)colors[led]=PreparedColor(mode,led,colors.Length,seconds,speed,palette);
rgb.Colors(devices[i],colors);
}
}catch(Exception error){Stop();send(new{type="rgb-effect-error",message=error.Message});} finally{Monitor.Exit(gate);} }
public object Stop(){
// Incrementing generation first makes any callback already waiting return without drawing.
lock(gate){generation++;if(timer!=null){timer.Dispose();timer=null;}if(rgb!=null){rgb.Dispose();rgb=null;}devices=null;buffers=null;palette=null;return new{running=false,message="RGB-effect gestopt."};}
}
public void Dispose(){Stop();}
}
