// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): a NetworkManager that runs as a host with
// no transport (single player), or carries named messages between a host and its guests over loopback
// TCP. Each frame on the wire is the message name, the payload's length and the payload. Socket threads
// only queue what arrives; Update handles the queue on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using UnityEngine;
namespace Unity.Netcode {
public enum NetworkDelivery {ReliableSequenced}
public sealed class NetworkClient {}
public sealed class NetworkManager : MonoBehaviour {
 public const ulong ServerClientId=0; public static NetworkManager Singleton{get;private set;}
 public bool IsListening{get;private set;} public bool IsServer{get;private set;} public bool IsConnectedClient{get;private set;} public ulong LocalClientId{get;private set;}
 public readonly Dictionary<ulong,NetworkClient> ConnectedClients=new Dictionary<ulong,NetworkClient>();
 public CustomMessagingManager CustomMessagingManager{get;private set;} public event Action<ulong> OnClientConnectedCallback,OnClientDisconnectCallback;
 readonly ConcurrentQueue<Action> inbox=new ConcurrentQueue<Action>(); readonly Dictionary<ulong,NetworkStream> links=new Dictionary<ulong,NetworkStream>(); TcpListener listener;
 void Awake(){Singleton=this;}
 /// <summary>With no port the host opens none, as the game's single player does.</summary>
 public bool StartHost(int port=0){Begin(true,ServerClientId);ConnectedClients[ServerClientId]=new NetworkClient();
  if(port>0){listener=new TcpListener(IPAddress.Loopback,port);listener.Start();new Thread(Accept){IsBackground=true}.Start();}return true;}
 public bool StartClient(int port){TcpClient tcp=new TcpClient{NoDelay=true};tcp.Connect(IPAddress.Loopback,port);NetworkStream stream=tcp.GetStream();
  Begin(false,new BinaryReader(stream).ReadUInt64());links[ServerClientId]=stream;Listen(ServerClientId,stream);return true;}
 void Begin(bool server,ulong id){IsServer=server;LocalClientId=id;IsListening=IsConnectedClient=true;CustomMessagingManager=new CustomMessagingManager(this);}
 void Accept(){try{for(ulong next=1;;next++){ulong id=next;TcpClient tcp=listener.AcceptTcpClient();tcp.NoDelay=true;NetworkStream stream=tcp.GetStream();new BinaryWriter(stream).Write(id);
   inbox.Enqueue(()=>{links[id]=stream;ConnectedClients[id]=new NetworkClient();OnClientConnectedCallback?.Invoke(id);});Listen(id,stream);}}catch(Exception){}}
 void Listen(ulong id,NetworkStream stream){new Thread(()=>{BinaryReader reader=new BinaryReader(stream);
  try{while(true){string name=reader.ReadString();byte[] data=reader.ReadBytes(reader.ReadInt32());inbox.Enqueue(()=>CustomMessagingManager?.Deliver(name,id,data));}}catch(Exception){}inbox.Enqueue(()=>Drop(id));}){IsBackground=true}.Start();}
 void Drop(ulong id){if(!links.Remove(id,out NetworkStream stream))return;stream.Dispose();if(IsServer)ConnectedClients.Remove(id);else IsConnectedClient=false;OnClientDisconnectCallback?.Invoke(IsServer?id:LocalClientId);}
 internal void Send(ulong clientId,string name,byte[] data){if(!links.TryGetValue(clientId,out NetworkStream stream))return;
  try{BinaryWriter writer=new BinaryWriter(new BufferedStream(stream));writer.Write(name);writer.Write(data.Length);writer.Write(data);writer.Flush();}catch(IOException){}}
 void Update(){while(inbox.TryDequeue(out Action handle))handle();}
 public void Shutdown(){listener?.Stop();foreach(NetworkStream stream in links.Values)stream.Dispose();links.Clear();ConnectedClients.Clear();IsListening=IsServer=IsConnectedClient=false;CustomMessagingManager=null;}
}
public delegate void HandleNamedMessageDelegate(ulong senderClientId,FastBufferReader messagePayload);
public sealed class CustomMessagingManager {
 readonly NetworkManager network; readonly Dictionary<string,HandleNamedMessageDelegate> handlers=new Dictionary<string,HandleNamedMessageDelegate>();
 internal CustomMessagingManager(NetworkManager network){this.network=network;}
 public void RegisterNamedMessageHandler(string name,HandleNamedMessageDelegate callback){handlers[name]=callback;}
 public void UnregisterNamedMessageHandler(string name){handlers.Remove(name);}
 public void SendNamedMessage(string messageName,ulong clientId,FastBufferWriter messageStream,NetworkDelivery networkDelivery){network.Send(clientId,messageName,messageStream.ToArray());}
 internal void Deliver(string name,ulong sender,byte[] data){if(handlers.TryGetValue(name,out HandleNamedMessageDelegate handler))handler(sender,new FastBufferReader(data,Allocator.Temp));}
}
/// <summary>Ownership and spawn state of a GameObject, read by its NetworkBehaviours.</summary>
public sealed class NetworkObject : MonoBehaviour {
 public ulong OwnerClientId{get;private set;} public bool IsSpawned{get;private set;}
 /// <summary>
 /// Here any peer may spawn, nothing is sent to other peers, and Despawn only clears the flag. In
 /// Netcode only the server may spawn, spawned objects appear on clients, and Despawn destroys the
 /// GameObject by default.
 /// </summary>
 public void SpawnWithOwnership(ulong clientId){OwnerClientId=clientId;IsSpawned=true;} public void Despawn(){IsSpawned=false;}
}
public abstract class NetworkBehaviour : MonoBehaviour {
 NetworkObject NetworkObject=>GetComponent<NetworkObject>(); public ulong OwnerClientId=>NetworkObject.OwnerClientId; public bool IsSpawned=>NetworkObject.IsSpawned;
 public bool IsOwner=>IsSpawned&&NetworkManager.Singleton.LocalClientId==OwnerClientId; public bool IsServer=>NetworkManager.Singleton.IsServer;
}
public sealed class FastBufferWriter : IDisposable {
 /// <summary>
 /// This buffer grows past size; Netcode's writer, given no larger maxSize, throws when a write
 /// would pass size.
 /// </summary>
 readonly MemoryStream data; public FastBufferWriter(int size,Allocator allocator){data=new MemoryStream(size);}
 public void WriteValueSafe<T>(ref T value) where T:unmanaged{data.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value,1)));}
 public byte[] ToArray(){return data.ToArray();} public void Dispose(){}
}
public sealed class FastBufferReader {
 readonly byte[] data; public FastBufferReader(byte[] buffer,Allocator allocator){data=buffer;}
 public bool IsInitialized=>data!=null; public int Length=>data.Length; public int Position{get;private set;}
 public void ReadValueSafe<T>(out T value) where T:unmanaged{value=MemoryMarshal.Read<T>(data.AsSpan(Position));Position+=Unsafe.SizeOf<T>();}
}
}
