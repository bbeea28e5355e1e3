/*
 * Pauses passive hunger and thirst drain for players who have stayed in one place long enough. A
 * Harmony transpiler sends the AddHealth and AddWater calls inside the GaugesTick(float)
 * enumerator through hooks that ask the plugin whether to skip a negative delta. Each frame the
 * plugin samples the local player's position into a StationaryTracker. Guests send their mask,
 * delay and threshold to the host over named Netcode messages, and the host keeps a
 * RemoteProtection per client, samples that client's position itself and sends an ack. Placement,
 * respawn, scene, session and setting changes reset the trackers, and any caught exception clears
 * all state so normal drain resumes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx; using BepInEx.Configuration; using BepInEx.Logging;
using HarmonyLib;
using SpaceCraft;
using Unity.Collections; using Unity.Netcode;
using UnityEngine; using UnityEngine.SceneManagement;
namespace AFKResourcePreserver {
internal static class MessagePayload {
 /// <summary>
 /// StateSize is one int mask plus two floats (4+4+4 bytes); AckSize is one int.
 /// </summary>
 internal const int StateSize=12, AckSize=4;
 /// <summary>
 /// Unread bytes must equal the expected size exactly, so short or padded payloads are rejected
 /// before any ReadValueSafe.
 /// </summary>
 internal static bool HasExactSize(FastBufferReader reader,int expectedSize){return reader.IsInitialized&&expectedSize>0&&reader.Position>=0&&reader.Position<=reader.Length&&reader.Length-reader.Position==expectedSize;}
}
/// <summary>
/// Reports whether a position has stayed within threshold of an anchor point for at least delay
/// seconds.
/// </summary>
internal sealed class StationaryTracker {
 internal bool Active{get;private set;} bool sampled; double anchorX,anchorY,anchorZ,since,lastSample;
 internal void Reset(){sampled=false;Active=false;}
 /// <summary>
 /// Non-finite input or out-of-range settings reset the tracker and return false. Example with
 /// delay 30 and threshold .02: the first sample at t=0 anchors; frames that stay within .02 of the
 /// anchor make Active true once t reaches 30; a gap of more than 2 seconds at t=10 re-anchors, and
 /// the count starts again from 10.
 /// </summary>
 internal bool Sample(double x,double y,double z,double now,double delay,double threshold){
  if(!Finite(x)||!Finite(y)||!Finite(z)||!Finite(now)||!ValidSettings(delay,threshold)){Reset();return false;}
  double dx=x-anchorX,dy=y-anchorY,dz=z-anchorZ;
  // Distance is measured from the anchor, not from the previous sample, so slow drift also
  // re-anchors once it adds up past the threshold; comparing squares avoids a square root.
  if(!sampled||now<lastSample||now-lastSample>2||dx*dx+dy*dy+dz*dz>threshold*threshold){anchorX=x;anchorY=y;anchorZ=z;since=now;sampled=true;Active=false;}
  else Active=now-since>=delay; lastSample=now; return Active;}
 internal static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
 /// <summary>
 /// These are the same ranges as the config AcceptableValueRange, and they also check values
 /// received from the network.
 /// </summary>
 internal static bool ValidSettings(double delay,double threshold){return Finite(delay)&&delay>=1&&delay<=3600&&Finite(threshold)&&threshold>=.001&&threshold<=1;}
 /// <summary>
 /// Only a negative delta (drain) can be suppressed, so gains such as eating or drinking always
 /// pass.
 /// </summary>
 internal static bool Suppress(float delta,bool enabled,bool active,bool preserve){return delta<0f&enabled&active&preserve;}
}
/// <summary>
/// Host-side state for one guest: the settings and mask it last sent, plus a tracker the host feeds
/// from that guest's position.
/// </summary>
internal sealed class RemoteProtection {
 /// <summary>
 /// Received starts at -100, so Fresh is false until the first Receive.
 /// </summary>
 internal readonly StationaryTracker Tracker=new StationaryTracker(); internal double Received{get;private set;}=-100;
 internal float Delay{get;private set;} internal float Threshold{get;private set;} internal int Mask{get;private set;}
 /// <summary>
 /// Mask bits: 1 hunger, 2 thirst, 4 guest reports being stationary. Values outside 0..7, invalid
 /// settings or a non-finite time are rejected and stored state is left unchanged.
 /// </summary>
 internal bool Receive(int mask,float delay,float threshold,double now){
  if(mask<0||mask>7||!StationaryTracker.ValidSettings(delay,threshold)||!StationaryTracker.Finite(now))return false;
  // The host tracker restarts when delay or threshold changes, when the hunger/thirst bits change,
  // when bit 4 drops from set to clear, or when the previous message had gone stale; bit 4 going
  // from clear to set keeps the timer.
  if(Delay!=delay||Threshold!=threshold||(Mask&3)!=(mask&3)||(Mask&4)!=0&&(mask&4)==0||!Fresh(now))Tracker.Reset();
  Delay=delay;Threshold=threshold;Mask=mask;Received=now;return true;}
 /// <summary>
 /// Fresh means within 15 seconds of the last message; guests resend at least every 5 seconds.
 /// </summary>
 internal bool Fresh(double now){return now>=Received&&now-Received<=15;}
 /// <summary>
 /// Host tracker and guest bit 4 must both agree the player is stationary, the message must be
 /// fresh, and the matching gauge bit must be set.
 /// </summary>
 internal bool Suppress(float delta,bool hunger,double now){return Fresh(now)&&StationaryTracker.Suppress(delta,true,Tracker.Active&&(Mask&4)!=0,(Mask&(hunger?1:2))!=0);}
 /// <summary>
 /// Clears only bit 4, so suppression stops until the guest reports stationary again; the settings
 /// are kept.
 /// </summary>
 internal void Reset(){Tracker.Reset();Mask&=3;}
}
[HarmonyPatch]
internal static class PassiveDepletionPatch {
 /// <summary>
 /// Throwing when the method is missing makes PatchAll fail in Awake, which removes all patches.
 /// </summary>
 static MethodBase TargetMethod(){return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerGaugesHandler),"GaugesTick",new Type[]{typeof(float)}))
   ?? throw new MissingMethodException("PlayerGaugesHandler.GaugesTick iterator was not found.");}
 /// <summary>
 /// Rewrites the original call to a static call: the stack already holds the handler and then the
 /// float, matching ApplyHunger(gauges, delta). It requires exactly one AddHealth and one AddWater
 /// call, and otherwise throws so patching is rolled back.
 /// </summary>
 internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source){
  MethodInfo health=AccessTools.Method(typeof(PlayerGaugesHandler),"AddHealth",new Type[]{typeof(float)});
  MethodInfo water=AccessTools.Method(typeof(PlayerGaugesHandler),"AddWater",new Type[]{typeof(float)});
  var result=new List<CodeInstruction>();int h=0,w=0;
  foreach(CodeInstruction original in source){var ins=new CodeInstruction(original);
   if(ins.Calls(health)){ins.opcode=OpCodes.Call;ins.operand=AccessTools.Method(typeof(PassiveDepletionPatch),nameof(ApplyHunger));h++;}
   else if(ins.Calls(water)){ins.opcode=OpCodes.Call;ins.operand=AccessTools.Method(typeof(PassiveDepletionPatch),nameof(ApplyThirst));w++;}
   result.Add(ins);}
  if(h!=1||w!=1)throw new InvalidOperationException(string.Format("Expected one passive hunger and one thirst call; found {0}/{1}.",h,w));return result;}
 /// <summary>
 /// Without a plugin instance, or when not suppressed, the original call runs unchanged.
 /// </summary>
 internal static void ApplyHunger(PlayerGaugesHandler gauges,float delta){if(Plugin.Instance==null||!Plugin.Instance.ShouldSuppress(gauges,delta,true))gauges.AddHealth(delta);}
 internal static void ApplyThirst(PlayerGaugesHandler gauges,float delta){if(Plugin.Instance==null||!Plugin.Instance.ShouldSuppress(gauges,delta,false))gauges.AddWater(delta);}
}
[HarmonyPatch(typeof(PlayerMainController),nameof(PlayerMainController.SetPlayerPlacement))]
internal static class PlacementResetPatch {static void Prefix(PlayerMainController __instance){Plugin.Instance?.ResetPlayer(__instance);}}
[HarmonyPatch(typeof(PlayerStatus),nameof(PlayerStatus.DieAndRespawn))]
internal static class RespawnResetPatch {static void Prefix(PlayerStatus __instance){Plugin.Instance?.ResetPlayer(__instance.GetComponent<PlayerMainController>());}}
[BepInPlugin(Id,"AFK Resource Preserver",Version)][BepInProcess("Planet Crafter.exe")]
public sealed class Plugin : BaseUnityPlugin {
 public const string Id="norvovio.planetcrafter.afkresourcepreserver", Version="1.0.1"; const string StateMessage=Id+".state.v1", AckMessage=Id+".ack.v1";
 internal static Plugin Instance; readonly StationaryTracker local=new StationaryTracker();
 /// <summary>
 /// expired collects keys during enumeration so they can be removed from the dictionary afterwards.
 /// </summary>
 readonly Dictionary<ulong,RemoteState> remotes=new Dictionary<ulong,RemoteState>(); readonly List<ulong> expired=new List<ulong>();
 class RemoteState {internal PlayerMainController Player; internal readonly RemoteProtection Protection=new RemoteProtection();internal bool ReportedActive;}
 ConfigEntry<bool> enabledSetting,hunger,thirst; ConfigEntry<float> delay,threshold; Harmony harmony; ManualLogSource log;
 bool ready,configDirty,warnedHost; PlayerMainController localPlayer; NetworkManager network; CustomMessagingManager messaging;
 /// <summary>
 /// The -100 values make the first send and the ack timing act at once; lastMask -1 forces a first
 /// send because valid masks are 0..7.
 /// </summary>
 double lastSend=-100,lastAck=-100,connectedSince,nextError; int lastMask=-1;
 void Awake(){Instance=this;log=Logger;enabledSetting=Config.Bind("General","Enabled",true,"Enable preservation for this player. On a host, false also disables remote preservation.");
  delay=Config.Bind("Detection","AfkDelaySeconds",30f,new ConfigDescription("Continuous stationary seconds before preservation starts.",new AcceptableValueRange<float>(1,3600)));
  threshold=Config.Bind("Detection","MovementThreshold",.02f,new ConfigDescription("World-space distance from the stationary anchor. Includes vertical movement; ignores camera rotation.",new AcceptableValueRange<float>(.001f,1)));
  hunger=Config.Bind("Preservation","PreserveHunger",true,"Pause passive food drain only; damage and healing remain normal.");
  thirst=Config.Bind("Preservation","PreserveThirst",true,"Pause passive thirst drain only; drinking remains normal.");
  Config.SettingChanged+=OnSettingChanged;harmony=new Harmony(Id);
  // ready is set only if patching succeeds; otherwise Update, LateUpdate and ShouldSuppress return
  // at once.
  try{harmony.PatchAll(typeof(Plugin).Assembly);ready=true;SceneManager.activeSceneChanged+=OnSceneChanged;
   log.LogInfo("AFK Resource Preserver "+Version+" loaded. Applied GaugesTick.MoveNext depletion transpiler and placement/respawn reset prefixes. Oxygen and damage untouched.");}
  catch(Exception ex){harmony.UnpatchSelf();log.LogError("Unsupported game or patch conflict; all AFK Resource Preserver patches removed. "+ex);}}
 void OnSettingChanged(object sender,SettingChangedEventArgs args){configDirty=true;}
 void OnSceneChanged(Scene oldScene,Scene newScene){ResetLocal("scene transition");remotes.Clear();lastSend=-100;}
 /// <summary>
 /// The network is refreshed first, then a pending setting change wipes local and remote state
 /// before the new sample, so old settings never carry over.
 /// </summary>
 void Update(){if(!ready)return;try{double now=Time.unscaledTimeAsDouble;RefreshNetwork(now);if(configDirty){configDirty=false;ResetLocal("configuration changed");remotes.Clear();lastSend=-100;}SampleLocal(now);
  // The host drops guests that disconnected or have been silent for over 15 seconds and samples
  // the rest.
  if(network!=null&&network.IsServer){expired.Clear();foreach(var pair in remotes){if(!network.ConnectedClients.ContainsKey(pair.Key)||!pair.Value.Protection.Fresh(now))expired.Add(pair.Key);else SampleRemote(pair.Value,now);}foreach(ulong id in expired)remotes.Remove(id);}SendLocalState(now);}catch(Exception ex){FailOpen(ex);}}
 void LateUpdate(){if(!ready)return;try{double now=Time.unscaledTimeAsDouble;SampleLocal(now);SendLocalState(now);}catch(Exception ex){FailOpen(ex);}}
 bool WorldReady(){PlanetLoader loader=Managers.GetManager<PlanetLoader>();return loader!=null&&loader.GetIsLoaded()&&loader.GetIsInitialLoadingSequenceCompleted();}
 /// <summary>
 /// No owned, spawned and active player, or a world still loading, clears both the timer and the
 /// remembered player.
 /// </summary>
 void SampleLocal(double now){PlayersManager players=Managers.GetManager<PlayersManager>();PlayerMainController player=players!=null?players.GetActivePlayerController():null;
  if(player==null||!player.IsOwner||!player.IsSpawned||!player.gameObject.activeInHierarchy||!WorldReady()){ResetLocal("local player unavailable/loading");return;}
  if(localPlayer!=player){ResetLocal("local player changed");localPlayer=player;log.LogInfo("Local player acquired (owner "+player.OwnerClientId+").");}
  PlayerGaugesHandler gauges=player.GetPlayerGaugesHandler();PlayerCanAct act=player.GetPlayerCanAct();
  // Keeps localPlayer but restarts the timer while disabled, while consumption is paused, while
  // dying, or before the player can move.
  if(!enabledSetting.Value||!StationaryTracker.ValidSettings(delay.Value,threshold.Value)||gauges==null||gauges.GetPauseConsumption()||gauges.GetPlayerIsDying()||act==null||!act.GetCanMoveAfterStart()){ResetLocalTimer("disabled/loading/respawning");return;}
  bool was=local.Active;Vector3 p=player.transform.position;local.Sample(p.x,p.y,p.z,now,delay.Value,threshold.Value);
  if(was!=local.Active)log.LogInfo(local.Active?(network!=null&&network.IsServer?"AFK protection activated for the local player.":"AFK stationary delay reached; preservation requested (co-op requires host support)."):"AFK protection deactivated following movement or interrupted sampling; timer reset.");}
 /// <summary>
 /// The host judges the guest's stillness itself, using the delay and threshold the guest sent.
 /// </summary>
 void SampleRemote(RemoteState state,double now){RemoteProtection protection=state.Protection;PlayerMainController player=state.Player;
  if(!enabledSetting.Value||player==null||!player.IsSpawned||!player.gameObject.activeInHierarchy||!WorldReady()){protection.Reset();state.ReportedActive=false;return;}
  PlayerGaugesHandler gauges=player.GetPlayerGaugesHandler();
  if(gauges==null||!gauges.IsServer||!gauges.HasStarted()||gauges.GetPauseConsumption()||gauges.GetPlayerIsDying()){protection.Reset();state.ReportedActive=false;return;}
  Vector3 p=player.transform.position;protection.Tracker.Sample(p.x,p.y,p.z,now,protection.Delay,protection.Threshold);
  // Probes Suppress with delta -1 for each gauge only to log changes in state.
  bool active=protection.Suppress(-1,true,now)||protection.Suppress(-1,false,now);if(state.ReportedActive!=active)log.LogInfo("AFK protection "+(active?"activated":"deactivated following movement/reset")+" for owner "+player.OwnerClientId+".");state.ReportedActive=active;}
 /// <summary>
 /// Runs from the transpiled hooks, and only on the server side for negative deltas. The host's own
 /// player is resampled first so the state is current; a guest counts only if registered, fresh,
 /// and its stored controller owns these gauges.
 /// </summary>
 internal bool ShouldSuppress(PlayerGaugesHandler gauges,float delta,bool isHunger){
  if(!ready||!enabledSetting.Value||delta>=0||gauges==null||!gauges.IsServer||!gauges.IsSpawned)return false;
  try{double now=Time.unscaledTimeAsDouble;if(gauges.IsOwner){SampleLocal(now);return localPlayer!=null&&localPlayer.GetPlayerGaugesHandler()==gauges&&StationaryTracker.Suppress(delta,enabledSetting.Value,local.Active,isHunger?hunger.Value:thirst.Value);}
   RemoteState state;if(remotes.TryGetValue(gauges.OwnerClientId,out state)&&state.Protection.Fresh(now)&&state.Player!=null&&state.Player.GetPlayerGaugesHandler()==gauges){SampleRemote(state,now);return state.Protection.Suppress(delta,isHunger,now);}}
  catch(Exception ex){FailOpen(ex);}return false;}
 /// <summary>
 /// Handlers are reattached whenever the manager or its messaging object changes, including when
 /// listening stops and cm becomes null.
 /// </summary>
 void RefreshNetwork(double now){NetworkManager manager=NetworkManager.Singleton;CustomMessagingManager cm=manager!=null&&manager.IsListening?manager.CustomMessagingManager:null;
  if(cm==messaging&&manager==network)return;DetachNetwork();ResetLocal("network session changed");remotes.Clear();network=manager;messaging=cm;lastAck=-100;lastSend=-100;lastMask=-1;warnedHost=false;connectedSince=now;
  if(messaging==null)return;messaging.RegisterNamedMessageHandler(StateMessage,ReceiveState);messaging.RegisterNamedMessageHandler(AckMessage,ReceiveAck);network.OnClientDisconnectCallback+=OnDisconnect;}
 /// <summary>
 /// Only connected guests send state.
 /// </summary>
 void SendLocalState(double now){if(messaging==null||network==null||network.IsServer||!network.IsConnectedClient)return;
  // Mask 0 when disabled or without a local player, so the host suppresses nothing for this guest.
  int mask=localPlayer!=null&&enabledSetting.Value?(hunger.Value?1:0)|(thirst.Value?2:0)|(local.Active?4:0):0;
  // Sends when the mask changes and at least every 5 seconds as a keepalive inside the host's
  // 15-second window.
  if(mask!=lastMask||now-lastSend>=5){
   // The write order mask, delay, threshold must match the read order in ReceiveState.
   using(FastBufferWriter writer=new FastBufferWriter(16,Allocator.Temp)){writer.WriteValueSafe(ref mask);float d=delay.Value,th=threshold.Value;writer.WriteValueSafe(ref d);writer.WriteValueSafe(ref th);
    messaging.SendNamedMessage(StateMessage,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);}
   lastMask=mask;lastSend=now;}
  // Warns once if no ack with value 1 has arrived 10 seconds after connecting; an ack of 0 from a
  // disabled host does not update lastAck.
  if(!warnedHost&&now-connectedSince>10&&now-lastAck>10){warnedHost=true;log.LogWarning("No enabled host acknowledgement received for AFK Resource Preserver. Both host and guest need v1.0.1 or later. If both are installed, check the host log for loading errors or disabled settings.");}}
 void ReceiveState(ulong sender,FastBufferReader reader){
  // Accepted only on the host, only from a connected client, and only as an exact 12-byte payload.
  try{if(!ready||network==null||!network.IsServer||!network.ConnectedClients.ContainsKey(sender)||!MessagePayload.HasExactSize(reader,MessagePayload.StateSize))return;
   int mask;float d,th;reader.ReadValueSafe(out mask);reader.ReadValueSafe(out d);reader.ReadValueSafe(out th);if(mask<0||mask>7||!StationaryTracker.ValidSettings(d,th))return;
   PlayersManager players=Managers.GetManager<PlayersManager>();PlayerMainController player=players!=null?players.GetOwnedPlayerController(sender):null;
   // A new RemoteState replaces the old one when the client's controller object changes,
   // discarding the old tracker.
   if(player==null||!player.IsSpawned||player.OwnerClientId!=sender)return;RemoteState state;if(!remotes.TryGetValue(sender,out state)||state.Player!=player){state=new RemoteState{Player=player};remotes[sender]=state;log.LogInfo("AFK-capable co-op player registered (owner "+sender+").");}
   // The ack is 1 only when the host is enabled; guests ignore any other value.
   state.Protection.Receive(mask,d,th,Time.unscaledTimeAsDouble);SampleRemote(state,Time.unscaledTimeAsDouble);int ack=enabledSetting.Value?1:0;
   using(FastBufferWriter writer=new FastBufferWriter(MessagePayload.AckSize,Allocator.Temp)){writer.WriteValueSafe(ref ack);messaging.SendNamedMessage(AckMessage,sender,writer,NetworkDelivery.ReliableSequenced);}}
  catch(Exception ex){FailOpen(ex);}}
 void ReceiveAck(ulong sender,FastBufferReader reader){if(network==null||network.IsServer||sender!=NetworkManager.ServerClientId||!MessagePayload.HasExactSize(reader,MessagePayload.AckSize))return;int ack;reader.ReadValueSafe(out ack);
  // Clearing warnedHost lets the warning fire again if acks stop for more than 10 seconds.
  if(ack==1){if(lastAck<0||warnedHost)log.LogInfo("Host confirmed AFK Resource Preserver support.");lastAck=Time.unscaledTimeAsDouble;warnedHost=false;}}
 /// <summary>
 /// Setting lastSend to -100 forces the next SendLocalState to send even if the mask is unchanged.
 /// </summary>
 internal void ResetPlayer(PlayerMainController player){if(player==null)return;if(player==localPlayer){ResetLocalTimer("placement/respawn");lastSend=-100;}RemoteState state;if(remotes.TryGetValue(player.OwnerClientId,out state))state.Protection.Reset();}
 void ResetLocalTimer(string reason){if(local.Active)log.LogInfo("AFK protection deactivated: "+reason+".");local.Reset();}
 void ResetLocal(string reason){ResetLocalTimer(reason);localPlayer=null;}
 void OnDisconnect(ulong id){remotes.Remove(id);if(network!=null&&id==network.LocalClientId)ResetLocal("disconnected");}
 /// <summary>
 /// Every error clears all state, but the log is limited to one entry per 30 seconds.
 /// </summary>
 void FailOpen(Exception ex){ResetLocal("runtime error");remotes.Clear();if(Time.unscaledTimeAsDouble<nextError)return;nextError=Time.unscaledTimeAsDouble+30;log.LogError("Preservation reset; normal survival continues. "+ex);}
 void DetachNetwork(){if(network!=null)network.OnClientDisconnectCallback-=OnDisconnect;if(messaging!=null){messaging.UnregisterNamedMessageHandler(StateMessage);messaging.UnregisterNamedMessageHandler(AckMessage);}messaging=null;network=null;}
 /// <summary>
 /// Clears Instance only if it still points here, so the patched hooks fall back to normal drain.
 /// </summary>
 void OnDestroy(){ready=false;Config.SettingChanged-=OnSettingChanged;SceneManager.activeSceneChanged-=OnSceneChanged;DetachNetwork();remotes.Clear();local.Reset();if(harmony!=null)harmony.UnpatchSelf();if(Instance==this)Instance=null;}
}
}
