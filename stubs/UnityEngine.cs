// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, Unity.Collections): only
// what the plugin and the example call. No frames run by themselves: the example sends Update and
// LateUpdate to each GameObject once a frame and sets the clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine {
public class Object {public static void Destroy(Object obj){if(obj is Component c){c.gameObject.Components.Remove(c);c.Call("OnDestroy");}}}
public class Component : Object {
 public GameObject gameObject{get;internal set;} public Transform transform=>gameObject.transform; public T GetComponent<T>(){return gameObject.GetComponent<T>();}
 internal void Call(string method){GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)?.Invoke(this,null);}
}
public class MonoBehaviour : Component {}
public sealed class GameObject : Object {
 internal readonly List<Component> Components=new List<Component>(); public Transform transform{get;}=new Transform(); public bool activeInHierarchy=>true;
 /// <summary>Awake runs at once, as Unity runs it for a component added to an active object.</summary>
 public T AddComponent<T>() where T:Component,new(){T c=new T{gameObject=this};Components.Add(c);c.Call("Awake");return c;}
 public T GetComponent<T>(){return Components.OfType<T>().FirstOrDefault();}
 public void SendMessage(string methodName){foreach(Component c in Components.ToArray())c.Call(methodName);}
}
public sealed class Transform {public Vector3 position{get;set;}}
public struct Vector3 {public float x,y,z; public Vector3(float x,float y,float z){this.x=x;this.y=y;this.z=z;}}
public static class Time {public static double unscaledTimeAsDouble{get;set;}}
}
namespace UnityEngine.SceneManagement {
public struct Scene {}
public static class SceneManager {
 static Scene active; public static event Action<Scene,Scene> activeSceneChanged;
 public static bool SetActiveScene(Scene scene){Scene old=active;active=scene;activeSceneChanged?.Invoke(old,scene);return true;}
}
}
namespace Unity.Collections {public enum Allocator {Temp}}
