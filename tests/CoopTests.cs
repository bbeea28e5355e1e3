/*
 * Runs the example as two dotnet processes, a host and a guest on one loopback port, feeds each
 * one commands through standard input and asserts on the lines they print. Lines polls the
 * collected output until enough matches appear or 30 s pass. The host must be up before the guest
 * starts, since the guest connects once at start-up and exits if nothing listens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>A host and a guest process of the example on a free loopback port, each fed its own commands.</summary>
public class CoopTests {
 sealed class Peer : IDisposable {
  readonly Process process; readonly List<string> lines=new List<string>();
  internal Peer(string mode,int port){ProcessStartInfo start=new ProcessStartInfo("dotnet"){RedirectStandardInput=true,RedirectStandardOutput=true};
   foreach(string arg in new[]{typeof(Game).Assembly.Location,mode,port.ToString()})start.ArgumentList.Add(arg);
   process=Process.Start(start);process.OutputDataReceived+=(sender,e)=>{if(e.Data!=null)lock(lines)lines.Add(e.Data);};process.BeginOutputReadLine();}
  internal void Send(string line){process.StandardInput.WriteLine(line);}
  /// <summary>The lines containing the text, once at least count of them are printed; none after 30 s.</summary>
  internal string[] Lines(string text,int count){for(Stopwatch clock=Stopwatch.StartNew();clock.Elapsed.TotalSeconds<30;Thread.Sleep(100))
   lock(lines){string[] found=lines.Where(l=>l.Contains(text)).ToArray();if(found.Length>=count)return found;}return new string[0];}
  public void Dispose(){process.Kill(true);process.Dispose();}
 }
 static (Peer,Peer) Join(params string[] hostCommands){
  // Binding port 0 lets the system pick a free port, which is then released for the host to take.
  TcpListener probe=new TcpListener(IPAddress.Loopback,0);probe.Start();int port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
  Peer host=new Peer("host",port);foreach(string command in hostCommands)host.Send(command);Assert.NotEmpty(host.Lines("Local player acquired (owner 0).",1));
  Peer guest=new Peer("guest",port);guest.Send("set Detection.AfkDelaySeconds 2");return (host,guest);}

 [Theory]
 [InlineData("true","Host confirmed AFK Resource Preserver support.")]
 [InlineData("false","No enabled host acknowledgement received for AFK Resource Preserver.")]
 public void GuestLearnsWhetherTheHostAcknowledges(string hostEnabled,string expected){
  (Peer host,Peer guest)=Join("set General.Enabled "+hostEnabled);using(host)using(guest)Assert.NotEmpty(guest.Lines(expected,1));}

 [Fact] public void HostPausesAStillGuestsDrainUntilItMovesAndDropsItOnQuit(){
  (Peer host,Peer guest)=Join("set Detection.AfkDelaySeconds 2");using(host)using(guest){
   Assert.NotEmpty(host.Lines("AFK-capable co-op player registered (owner 1).",1));Assert.NotEmpty(host.Lines("AFK protection activated for owner 1.",1));
   // Two waits while the guest stands still must print identical gauges for owner 1.
   host.Send("wait 2");host.Send("wait 2");string[] kept=host.Lines("owner 1:",2);Assert.Equal(kept[0],kept[1]);
   guest.Send("move 3 0 0");Assert.NotEmpty(host.Lines("AFK protection deactivated following movement/reset for owner 1.",1));
   host.Send("wait 2");Assert.NotEqual(kept[1],host.Lines("owner 1:",3)[2]);
   // The pause lets the host's socket thread see the closed connection; wait 1 then runs the
   // frames that drop the guest.
   guest.Send("quit");Thread.Sleep(1000);host.Send("wait 1");Assert.NotEmpty(host.Lines("owner 0:",4));
   // A count of 0 returns at once with every matching line so far, so still three owner 1 lines
   // means the guest's player was no longer printed.
   Assert.Equal(3,host.Lines("owner 1:",0).Length);Assert.Empty(host.Lines("[Error",0));}}
}
