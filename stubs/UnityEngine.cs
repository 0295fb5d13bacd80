// Stand-in for the Unity engine, which can't run here: only the members that src/ and the example
// use. Debug writes to the console, SceneManager.LoadScene logs and records the scene it loads, and
// GameObject.AddComponent creates a component and runs its Awake, as the engine does.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Nothing unloads objects here, so every object already survives a scene load.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class MonoBehaviour : Object { }

    public class GameObject : Object
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The build index of the scene loaded last; -1 until one is loaded.
        public static int LastLoadedScene = -1;

        public static void LoadScene(int sceneBuildIndex)
        {
            Debug.Log("Loading scene " + sceneBuildIndex);
            LastLoadedScene = sceneBuildIndex;
        }
    }
}
