/*
 * Talks to the OpenRGB SDK server over one local TCP connection that stays open for the object's
 * lifetime. Every message is a 16-byte header followed by the payload: "ORGB", device index,
 * request id and payload length, in machine byte order. Send writes one message. Receive reads
 * messages until one matches the awaited device and id, and discards the rest. List asks for the
 * count and then each device's data, which Parse walks only to reach the color count and to hash
 * the text fields into a token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

// Client van de OpenRGB SDK-server (TCP op 127.0.0.1), protocolversie 0.
public sealed class OpenRgb:IDisposable{
public sealed class Device{public int index;public string name,token;public int colors;}
readonly TcpClient tcp;readonly NetworkStream stream;
public OpenRgb(int port){
tcp=new TcpClient();
// Connecting is limited to two seconds; a timeout or any connection error closes the client and
// raises a single message.
try{if(!tcp.ConnectAsync("127.0.0.1",port).Wait(2000))throw new Exception();}catch{tcp.Close();throw new Exception("OpenRGB is niet bereikbaar. Start OpenRGB met de SDK-server aan.");}
tcp.NoDelay=true;stream=tcp.GetStream();stream.ReadTimeout=stream.WriteTimeout=5000;
}
void Send(int device,int id,byte[] data){
var packet=new byte[16+data.Length];Encoding.ASCII.GetBytes("ORGB",0,4,packet,0);
BitConverter.GetBytes(device).CopyTo(packet,4);BitConverter.GetBytes(id).CopyTo(packet,8);BitConverter.GetBytes(data.Length).CopyTo(packet,12);data.CopyTo(packet,16);
try{stream.Write(packet,0,packet.Length);}catch(IOException){throw new Exception("OpenRGB-verbinding verbroken.");}
}
byte[] Exact(int count){var data=new byte[count];for(int read=0,n;read<count;read+=n){try{n=stream.Read(data,read,count-read);}catch(IOException){throw new Exception("OpenRGB reageert niet.");}if(n==0)throw new Exception("OpenRGB-verbinding verbroken.");}return data;}
byte[] Receive(int device,int id){
while(true){var head=Exact(16);if(Encoding.ASCII.GetString(head,0,4)!="ORGB")throw new Exception("Ongeldig OpenRGB-antwoord.");
int size=BitConverter.ToInt32(head,12);if(size<0||size>4000000)throw new Exception("OpenRGB-antwoord te groot.");var data=Exact(size);
if(BitConverter.ToInt32(head,8)==id&&BitConverter.ToInt32(head,4)==device)return data;}
}
public List<Device> List(){
Send(0,0,new byte[0]);var count=BitConverter.ToInt32(Receive(0,0),0);if(count<0||count>100)throw new Exception("Ongeldig aantal OpenRGB-apparaten.");
var result=new List<Device>();
for(int i=0;i<count;i++){Send(i,1,new byte[0]);result.Add(Parse(i,Receive(i,1)));}
return result;
}
// Apparaatgegevens: naam, beschrijving, versie, serienummer en locatie bepalen samen het token.
static Device Parse(int index,byte[] data){
try{
// Reading starts at offset 8, past the 4-byte data size and the 4-byte device type. Each text
// field is a 16-bit length that counts a trailing NUL, which is dropped; a length of 0 gives an
// empty string.
int at=8;Func<int> u16=()=>{at+=2;return BitConverter.ToUInt16(data,at-2);};Func<int> u32=()=>{at+=4;return BitConverter.ToInt32(data,at-4);};
Func<string> text=()=>{int length=u16();at+=length;return Encoding.UTF8.GetString(data,at-length,Math.Max(0,length-1));};
var fields=new List<string>();for(int i=0;i<5;i++)fields.Add(text());
int modes=u16();u32();
for(int m=0;m<modes;m++){text();at+=36;at+=4*u16();}
int zones=u16();for(int z=0;z<zones;z++){text();at+=16;at+=u16();}
int leds=u16();for(int l=0;l<leds;l++){text();at+=4;}
int colors=u16();if(at+4*colors>data.Length)throw new ArgumentException();
// For example, device 2 gets "2:" followed by 64 lowercase hex digits of SHA-256 over the five
// fields joined by newlines. The same hardware at another index therefore gets another token.
using(var sha=SHA256.Create())return new Device{index=index,name=fields[0],colors=colors,token=index+":"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n",fields)))).Replace("-","").ToLowerInvariant()};
}catch(ArgumentException){throw new Exception("Ongeldige OpenRGB-apparaatgegevens.");}
}
public void Direct(Device device){Send(device.index,1100,new byte[0]);}
public void Colors(Device device,int[] colors){
// The payload starts with its own total length and a 16-bit count, followed by 4 bytes per LED:
// red, green, blue and a zero byte. Three LEDs give 6 + 12 = 18 bytes.
var data=new byte[6+4*colors.Length];BitConverter.GetBytes(data.Length).CopyTo(data,0);BitConverter.GetBytes((ushort)colors.Length).CopyTo(data,4);
for(int i=0;i<colors.Length;i++){data[6+4*i]=(byte)(colors[i]>>16);data[7+4*i]=(byte)(colors[i]>>8);data[8+4*i]=(byte)colors[i];}
Send(device.index,1050,data);
}
public void Dispose(){tcp.Close();}
}
