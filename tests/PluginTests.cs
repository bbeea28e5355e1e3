/*
 * Runs the example's single-player Game in the test process, with a clock that gains 0.02 s a
 * frame without sleeping, and checks the plugin's log and printed gauges; the other tests call the
 * plugin's types directly. Tests run one at a time because the console, the clock, the managers
 * and the network singleton are shared statics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using AFKResourcePreserver;
using HarmonyLib;
using SpaceCraft;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization=true)]

public class PluginTests {
 const string Log="[Info   :AFK Resource Preserver] ";
 /// <summary>Runs the example's single player with the clock set by hand (50 frames a second), quits, and returns what it printed.</summary>
 static List<string> Run(params string[] commands){
  TextWriter console=Console.Out; StringWriter output=new StringWriter(); Console.SetOut(output);
  Game game=new Game(new string[0]){Tick=()=>Time.unscaledTimeAsDouble+=.02};
  try{foreach(string command in commands)game.Execute(command);}finally{game.Execute("quit");Console.SetOut(console);}
  return output.ToString().Split(Environment.NewLine).ToList();}
 /// <summary>
 /// A line such as "owner 0: health 99.0 water 98.0" splits into six words, so index 3 is health
 /// and index 5 is water.
 /// </summary>
 static List<string[]> Gauges(List<string> log){return log.Where(l=>l.StartsWith("owner 0:")).Select(l=>l.Split(' ')).ToList();}
 static float Value(string[] line,int index){return float.Parse(line[index],CultureInfo.InvariantCulture);}

 [Fact] public void LoadsItsPatchesAndRemovesThemOnQuit(){
  List<string> log=Run("wait 1");
  Assert.Contains(Log+"AFK Resource Preserver 1.0.1 loaded. Applied GaugesTick.MoveNext depletion transpiler and placement/respawn reset prefixes. Oxygen and damage untouched.",log);
  Assert.Contains("methods patched by the plugin: 0",log);}

 [Fact] public void StillPlayerKeepsGaugesUntilMoving(){
  // The player never leaves the origin, so after the 2 s delay the second wait prints the same
  // gauges; wait 0 runs no frames, so the eaten point shows exactly.
  List<string> log=Run("set Detection.AfkDelaySeconds 2","wait 5","wait 3","eat 1","wait 0","move 3 0 0","wait 3");
  List<string[]> gauges=Gauges(log);
  Assert.Contains(Log+"AFK protection activated for the local player.",log); Assert.Equal(gauges[0],gauges[1]);
  Assert.Equal(Value(gauges[1],3)+1,Value(gauges[2],3));
  Assert.Contains(Log+"AFK protection deactivated following movement or interrupted sampling; timer reset.",log);
  Assert.True(Value(gauges[3],3)<Value(gauges[2],3)&&Value(gauges[3],5)<Value(gauges[2],5));}

 [Theory]
 [InlineData("set Preservation.PreserveThirst false",true,false)]
 [InlineData("set General.Enabled false",false,false)]
 [InlineData("set Detection.AfkDelaySeconds 0",false,false)]
 public void SettingsChooseWhatIsKept(string setting,bool healthKept,bool waterKept){
  // Turning thirst off keeps only health; disabling the plugin or a zero delay keeps neither.
  List<string[]> gauges=Gauges(Run("set Detection.AfkDelaySeconds 2",setting,"wait 3","wait 3"));
  Assert.Equal(healthKept,gauges[0][3]==gauges[1][3]); Assert.Equal(waterKept,gauges[0][5]==gauges[1][5]);}

 [Theory]
 [InlineData("teleport 5 0 5","placement/respawn")]
 [InlineData("die","placement/respawn")]
 [InlineData("scene","scene transition")]
 [InlineData("set Preservation.PreserveHunger true","configuration changed")]
 public void ResetsDropProtectionAndRestartTheDelay(string command,string reason){
  List<string> log=Run("set Detection.AfkDelaySeconds 2","wait 3",command,"wait 1.5","wait 1");
  // The gauges printed 1.5 s after the command must come before the next activation, because the 2
  // s delay restarts from the command.
  int reset=log.IndexOf(Log+"AFK protection deactivated: "+reason+".");
  Assert.True(reset>0); Assert.True(log.FindIndex(reset,l=>l.StartsWith("owner"))<log.IndexOf(Log+"AFK protection activated for the local player.",reset));}

 [Theory]
 [InlineData(3,.019,2,.02,true)]
 [InlineData(3,.021,2,.02,false)]
 [InlineData(4.5,0,2,.02,false)]
 [InlineData(1.5,0,2,.02,false)]
 [InlineData(3,0,0,.02,false)]
 [InlineData(3,0,2,2,false)]
 [InlineData(3,double.NaN,2,.02,false)]
 public void TrackerStaysActiveOnlyWhileStillInTimeAndInRange(double now,double x,double delay,double threshold,bool active){
  StationaryTracker tracker=Still(new StationaryTracker()); Assert.Equal(active,tracker.Sample(x,0,0,now,delay,threshold));}
 /// <summary>
 /// Samples at 0 s and 2 s with a 2 s delay and a 0.02 threshold make the tracker active before
 /// each case.
 /// </summary>
 static StationaryTracker Still(StationaryTracker tracker){tracker.Sample(0,0,0,0,2,.02);Assert.True(tracker.Sample(0,0,0,2,2,.02));return tracker;}

 [Fact] public void OnlyDrainIsSuppressed(){
  // Only a negative change counts as drain: -1 is suppressed, while +1 and 0 are not.
  Assert.True(StationaryTracker.Suppress(-1,true,true,true)); Assert.False(StationaryTracker.Suppress(1,true,true,true)); Assert.False(StationaryTracker.Suppress(0,true,true,true));}

 [Fact] public void TranspilerRefusesAnythingButOneCallOfEach(){
  CodeInstruction Call(string name){return new CodeInstruction(OpCodes.Callvirt,AccessTools.Method(typeof(PlayerGaugesHandler),name));}
  // Only exactly one AddHealth and one AddWater callvirt are accepted, and every instruction
  // returned is then a plain Call.
  Assert.Throws<InvalidOperationException>(()=>PassiveDepletionPatch.Transpiler(new[]{Call("AddHealth"),Call("AddHealth"),Call("AddWater")}));
  Assert.Throws<InvalidOperationException>(()=>PassiveDepletionPatch.Transpiler(new[]{Call("AddHealth")}));
  Assert.All(PassiveDepletionPatch.Transpiler(new[]{Call("AddHealth"),Call("AddWater")}),i=>Assert.Equal(OpCodes.Call,i.opcode));}

 [Fact] public void PayloadMustHaveExactlyTheRemainingSize(){
  // 12 bytes fit StateSize exactly, while 11 and 13 do not; after a 4-byte int is read from 8
  // bytes, the 4 left fit AckSize.
  Assert.True(MessagePayload.HasExactSize(new FastBufferReader(new byte[12],Allocator.Temp),MessagePayload.StateSize));
  Assert.False(MessagePayload.HasExactSize(new FastBufferReader(new byte[11],Allocator.Temp),MessagePayload.StateSize));
  Assert.False(MessagePayload.HasExactSize(new FastBufferReader(new byte[13],Allocator.Temp),MessagePayload.StateSize));
  FastBufferReader read=new FastBufferReader(new byte[8],Allocator.Temp); read.ReadValueSafe(out int _); Assert.True(MessagePayload.HasExactSize(read,MessagePayload.AckSize));}

 [Fact] public void RemoteReportIsFreshFor15SecondsAndNeverBackwards(){
  // Reports with a first value of 8 or a zero delay are refused; one accepted at 100 stays fresh
  // through 115, but not at 115.5 or at 99.
  RemoteProtection remote=new RemoteProtection(); Assert.False(remote.Receive(8,2,.02f,100)); Assert.False(remote.Receive(7,0,.02f,100));
  Assert.True(remote.Receive(7,2,.02f,100)); Assert.True(remote.Fresh(115)); Assert.False(remote.Fresh(115.5)); Assert.False(remote.Fresh(99));}

 [Theory]
 [InlineData(7,7,3f,.02f,0,true)]
 [InlineData(7,7,2f,.03f,0,true)]
 [InlineData(7,5,2f,.02f,0,true)]
 [InlineData(7,3,2f,.02f,0,true)]
 [InlineData(7,7,2f,.02f,20,true)]
 [InlineData(3,7,2f,.02f,0,false)]
 public void RemoteTimerRestartsOnAChangedReport(int first,int mask,float delay,float threshold,double later,bool restarts){
  // Starting from a report of 7, a later report with another delay, threshold or value (5 or 3),
  // or one 20 s later, restarts the timer; going from 3 to 7 does not.
  RemoteProtection remote=new RemoteProtection(); remote.Receive(first,2,.02f,0); Still(remote.Tracker);
  remote.Receive(mask,delay,threshold,2+later); Assert.Equal(restarts,!remote.Tracker.Active);}

 [Fact] public void RemoteSuppressNeedsTheGuestAndTheHostTracker(){
  // After the report of 1, Suppress refuses; after the report of 5 it suppresses, but not with
  // false as its second argument or once the host's tracker is reset.
  RemoteProtection remote=new RemoteProtection(); remote.Receive(1,2,.02f,0); Still(remote.Tracker);
  Assert.False(remote.Suppress(-1,true,2)); remote.Receive(5,2,.02f,2);
  Assert.True(remote.Suppress(-1,true,2)); Assert.False(remote.Suppress(-1,false,2));
  remote.Tracker.Reset(); Assert.False(remote.Suppress(-1,true,2));}
}
