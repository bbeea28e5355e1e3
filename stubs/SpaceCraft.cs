// Stand-in for the game (namespace SpaceCraft): the types the plugin patches and calls, as the example
// sets them up. Gauges tick on the server only: once a second of Time.unscaledTimeAsDouble, GaugesTick
// drains health (food) and water by fixed amounts unless consumption is paused.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
namespace SpaceCraft {
public static class Managers {
 static object[] managers={}; public static void SetManagers(params object[] all){managers=all;}
 public static T GetManager<T>() where T:class{return managers.OfType<T>().FirstOrDefault();}
}
public sealed class PlanetLoader : MonoBehaviour {public bool IsLoaded; public bool GetIsLoaded(){return IsLoaded;} public bool GetIsInitialLoadingSequenceCompleted(){return IsLoaded;}}
public sealed class PlayersManager : MonoBehaviour {
 public readonly List<PlayerMainController> Players=new List<PlayerMainController>();
 public PlayerMainController GetActivePlayerController(){return Players.Find(p=>p.IsOwner);}
 public PlayerMainController GetOwnedPlayerController(ulong clientId){return Players.Find(p=>p.OwnerClientId==clientId);}
}
public sealed class PlayerMainController : NetworkBehaviour {
 public void SetPlayerPlacement(Vector3 position){transform.position=position;}
 public PlayerGaugesHandler GetPlayerGaugesHandler(){return GetComponent<PlayerGaugesHandler>();} public PlayerCanAct GetPlayerCanAct(){return GetComponent<PlayerCanAct>();}
}
public sealed class PlayerGaugesHandler : NetworkBehaviour {
 const float HealthDrain=1,WaterDrain=2; public float Health=100,Water=100; public bool PauseConsumption; IEnumerator tick;
 void Update(){if(IsServer)(tick??=GaugesTick(1f)).MoveNext();}
 IEnumerator GaugesTick(float interval){double next=Time.unscaledTimeAsDouble+interval;
  while(true){for(;Time.unscaledTimeAsDouble>=next;next+=interval)if(!PauseConsumption){AddHealth(-HealthDrain);AddWater(-WaterDrain);}yield return null;}}
 public void AddHealth(float value){Health=Math.Clamp(Health+value,0,100);} public void AddWater(float value){Water=Math.Clamp(Water+value,0,100);}
 public bool GetPauseConsumption(){return PauseConsumption;} public bool GetPlayerIsDying(){return Health<=0||Water<=0;} public bool HasStarted(){return tick!=null;}
}
public sealed class PlayerStatus : MonoBehaviour {
 public void DieAndRespawn(){PlayerGaugesHandler gauges=GetComponent<PlayerGaugesHandler>();gauges.Health=gauges.Water=100;transform.position=new Vector3(0,0,0);}
}
public sealed class PlayerCanAct : MonoBehaviour {public bool GetCanMoveAfterStart(){return true;}}
}
