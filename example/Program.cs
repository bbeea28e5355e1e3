// The start: a console program doing the host's part for the plugin. It loads the plugin as BepInEx does,
// builds the loaded world with the local player, runs frames and reads one command a line from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using AFKResourcePreserver;
using HarmonyLib;
using SpaceCraft;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

Game game;
// A bad mode, an unparseable port or a guest that cannot connect throws here; the program then
// prints usage and exits with code 2.
try{game=new Game(args);}catch(Exception ex){Console.WriteLine("usage: example [host PORT | guest PORT]: "+ex.Message);return 2;}
BlockingCollection<string> lines=new BlockingCollection<string>();
// ReadLine blocks, so a background thread queues the lines and marks the queue complete at end of
// input.
new Thread(()=>{for(string line;(line=Console.ReadLine())!=null;)lines.Add(line);lines.CompleteAdding();}){IsBackground=true}.Start();
// Each pass runs one queued command or one frame, so lines sent together all run before the next
// frame. End of input runs quit, so teardown happens before exit code 0.
while(true){if(lines.TryTake(out string line)){if(!game.Execute(line))return 0;}else if(lines.IsCompleted){game.Execute("quit");return 0;}else game.Frame();}

public sealed class Game {
 const string PositionMessage="example.position";
 /// <summary>
 /// Every GameObject made through Add, in creation order, which is the order in which Frame
 /// messages them.
 /// </summary>
 readonly List<GameObject> objects=new List<GameObject>(); readonly Plugin plugin; readonly NetworkManager network; readonly PlayersManager players; readonly PlayerMainController local;
 /// <summary>Runs before each frame: waits about 1/50 s and sets the clock. A test sets the clock by hand instead.</summary>
 public Action Tick;
 /// <summary>No argument: single player, a host that opens no port; "host PORT" listens on it; "guest PORT" joins it.</summary>
 public Game(string[] args){
  // No arguments give port 0, and with port 0 StartHost opens no listener. Two arguments starting
  // with host or guest give the parsed port, and anything else throws.
  bool guest=args.Length==2&&args[0]=="guest"; int port=args.Length==0?0:args.Length==2&&(guest||args[0]=="host")?int.Parse(args[1]):throw new ArgumentException("unknown mode");
  // The clock follows wall time since construction, not the frame count.
  Stopwatch clock=Stopwatch.StartNew(); Tick=()=>{Thread.Sleep(20);Time.unscaledTimeAsDouble=clock.Elapsed.TotalSeconds;};
  plugin=Add().AddComponent<Plugin>(); network=Add().AddComponent<NetworkManager>();
  if(guest)network.StartClient(port);else network.StartHost(port);
  GameObject world=Add(); PlanetLoader loader=world.AddComponent<PlanetLoader>(); loader.IsLoaded=true; players=world.AddComponent<PlayersManager>(); Managers.SetManagers(loader,players);
  // A guest returns here: it has only its own player and registers no handlers.
  local=Spawn(network.LocalClientId); if(!network.IsServer)return;
  // The host spawns a player for each guest and moves it as the guest reports its position.
  network.OnClientConnectedCallback+=id=>Spawn(id);
  // Despawn only clears IsSpawned here, so removing the player from both lists is what stops its
  // frames and its line in wait.
  network.OnClientDisconnectCallback+=id=>{PlayerMainController player=players.GetOwnedPlayerController(id);if(player==null)return;player.GetComponent<NetworkObject>().Despawn();players.Players.Remove(player);objects.Remove(player.gameObject);};
  // The three floats are read in the order Frame writes them; a sender with no player is ignored.
  network.CustomMessagingManager.RegisterNamedMessageHandler(PositionMessage,(sender,reader)=>{reader.ReadValueSafe(out float x);reader.ReadValueSafe(out float y);reader.ReadValueSafe(out float z);
   PlayerMainController player=players.GetOwnedPlayerController(sender);if(player!=null)player.transform.position=new Vector3(x,y,z);});}
 GameObject Add(){GameObject gameObject=new GameObject();objects.Add(gameObject);return gameObject;}
 PlayerMainController Spawn(ulong owner){GameObject gameObject=Add();NetworkObject networkObject=gameObject.AddComponent<NetworkObject>();PlayerMainController player=gameObject.AddComponent<PlayerMainController>();
  gameObject.AddComponent<PlayerGaugesHandler>();gameObject.AddComponent<PlayerStatus>();gameObject.AddComponent<PlayerCanAct>();networkObject.SpawnWithOwnership(owner);players.Players.Add(player);return player;}
 /// <summary>
 /// Both loops run over snapshots, because handlers run during Update can add or remove objects.
 /// </summary>
 public void Frame(){Tick();foreach(GameObject gameObject in objects.ToArray())gameObject.SendMessage("Update");foreach(GameObject gameObject in objects.ToArray())gameObject.SendMessage("LateUpdate");
  // Only a connected guest reports its position; the host and single player are servers and skip
  // this.
  if(network.IsServer||!network.IsConnectedClient)return; Vector3 p=local.transform.position;
  using(FastBufferWriter writer=new FastBufferWriter(12,Allocator.Temp)){writer.WriteValueSafe(ref p.x);writer.WriteValueSafe(ref p.y);writer.WriteValueSafe(ref p.z);network.CustomMessagingManager.SendNamedMessage(PositionMessage,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);}}
 /// <summary>Runs one command line; false after quit. A line it cannot read prints one error line.</summary>
 public bool Execute(string line){string[] words=line.Split(' ',StringSplitOptions.RemoveEmptyEntries);
  try{switch(words.Length>0?words[0]:""){
   // With the tests' clock of 0.02 s a frame, wait 1 runs about 50 frames, and wait 0 runs none
   // but still prints.
   case "wait":for(double end=Time.unscaledTimeAsDouble+Number(words,1);Time.unscaledTimeAsDouble<end;)Frame();
    if(network.IsServer)foreach(PlayerMainController player in players.Players.OrderBy(p=>p.OwnerClientId)){PlayerGaugesHandler gauges=player.GetPlayerGaugesHandler();
     Console.WriteLine(string.Format(CultureInfo.InvariantCulture,"owner {0}: health {1:F1} water {2:F1}",player.OwnerClientId,gauges.Health,gauges.Water));}break;
   case "move":local.transform.position=Point(words);break;
   // Unlike move, this goes through SetPlayerPlacement.
   case "teleport":local.SetPlayerPlacement(Point(words));break;
   case "die":local.GetComponent<PlayerStatus>().DieAndRespawn();break;
   case "eat":local.GetPlayerGaugesHandler().AddHealth((float)Number(words,1));break;
   case "drink":local.GetPlayerGaugesHandler().AddWater((float)Number(words,1));break;
   // Detection.AfkDelaySeconds splits at its last dot into section Detection and key
   // AfkDelaySeconds; a name without a dot makes Substring throw.
   case "set":int dot=words[1].LastIndexOf('.');plugin.Config[words[1].Substring(0,dot),words[1].Substring(dot+1)].SetSerializedValue(words[2]);break;
   case "scene":SceneManager.SetActiveScene(new Scene());break;
   // This counts the methods that still carry a patch owned by Plugin.Id after the plugin is
   // destroyed; the tests expect 0.
   case "quit":UnityEngine.Object.Destroy(plugin);network.Shutdown();Managers.SetManagers();Console.WriteLine("methods patched by the plugin: "+Harmony.GetAllPatchedMethods().Count(m=>Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)));return false;
   default:throw new FormatException("unknown command");}}
  catch(Exception ex){Console.WriteLine("error: cannot read '"+line+"': "+ex.Message);}return true;}
 /// <summary>
 /// Invariant culture, so 1.5 parses the same in any locale.
 /// </summary>
 static double Number(string[] words,int index){return double.Parse(words[index],CultureInfo.InvariantCulture);}
 static Vector3 Point(string[] words){return new Vector3((float)Number(words,1),(float)Number(words,2),(float)Number(words,3));}
}
