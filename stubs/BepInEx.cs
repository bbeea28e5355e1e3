// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): a plugin's name, settings
// held in memory and a log printed to standard output. Settings are not clamped to their ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)] public sealed class BepInPlugin : Attribute {public BepInPlugin(string GUID,string Name,string Version){this.Name=Name;} public string Name{get;}}
[AttributeUsage(AttributeTargets.Class,AllowMultiple=true)] public sealed class BepInProcess : Attribute {public BepInProcess(string ProcessName){}}
public abstract class BaseUnityPlugin : MonoBehaviour {
 protected BaseUnityPlugin(){Logger=new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);}
 public ConfigFile Config{get;}=new ConfigFile(); protected ManualLogSource Logger{get;}
}
}
namespace BepInEx.Configuration {
public sealed class ConfigFile {
 readonly Dictionary<(string,string),ConfigEntryBase> entries=new Dictionary<(string,string),ConfigEntryBase>();
 public event EventHandler<SettingChangedEventArgs> SettingChanged;
 public ConfigEntryBase this[string section,string key]=>entries[(section,key)];
 public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description){return Bind(section,key,defaultValue,new ConfigDescription(description));}
 public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,ConfigDescription configDescription){
  if(!entries.TryGetValue((section,key),out ConfigEntryBase entry))entries[(section,key)]=entry=new ConfigEntry<T>(this,defaultValue);return (ConfigEntry<T>)entry;}
 internal void OnSettingChanged(ConfigEntryBase entry){SettingChanged?.Invoke(this,new SettingChangedEventArgs(entry));}
}
public abstract class ConfigEntryBase {public abstract void SetSerializedValue(string value);}
public sealed class ConfigEntry<T> : ConfigEntryBase {
 readonly ConfigFile file; T value; internal ConfigEntry(ConfigFile file,T value){this.file=file;this.value=value;}
 /// <summary>
 /// Every set raises SettingChanged, even for an equal value; BepInEx raises it only on a real
 /// change.
 /// </summary>
 public T Value{get=>value;set{this.value=value;file.OnSettingChanged(this);}}
 /// <summary>
 /// A value that does not convert throws here; BepInEx instead logs a warning and keeps the old
 /// value.
 /// </summary>
 public override void SetSerializedValue(string value){Value=(T)Convert.ChangeType(value,typeof(T),CultureInfo.InvariantCulture);}
}
public sealed class ConfigDescription {public ConfigDescription(string description,AcceptableValueBase acceptableValues=null){}}
public abstract class AcceptableValueBase {}
public sealed class AcceptableValueRange<T> : AcceptableValueBase where T:IComparable {public AcceptableValueRange(T minValue,T maxValue){}}
/// <summary>
/// The entry is dropped here; BepInEx's args expose it as ChangedSetting.
/// </summary>
public sealed class SettingChangedEventArgs : EventArgs {public SettingChangedEventArgs(ConfigEntryBase changedSetting){}}
}
namespace BepInEx.Logging {
public sealed class ManualLogSource {
 readonly string name; public ManualLogSource(string sourceName){name=sourceName;}
 public void LogInfo(object data){Log("Info",data);} public void LogWarning(object data){Log("Warning",data);} public void LogError(object data){Log("Error",data);}
 void Log(string level,object data){Console.WriteLine("["+level.PadRight(7)+":"+name+"] "+data);}
}
}
