// Stand-in for the Unity engine: objects, game objects and components, coroutines on game time, and scene loading.
// Only what the plug-in calls, plus what the host needs: Destroy, and Time.Pass to let game time pass.
// As in Unity, a destroyed object compares equal to null and its behaviours' coroutines stop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> Live = [];

        public virtual string name { get; set; } = "";

        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>().FirstOrDefault();

        internal static IEnumerable<T> FindAll<T>() => Live.SelectMany(gameObject => gameObject.Components).OfType<T>();

        public static void Destroy(GameObject obj)
        {
            Live.Remove(obj);
            Coroutine.Running.RemoveAll(coroutine => ReferenceEquals(coroutine.Owner.gameObject, obj));
        }

        internal virtual bool Destroyed => false;

        public static bool operator ==(Object a, Object b) => a is null || a.Destroyed ? b is null || b.Destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = [];

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Live.Add(this);
        }

        internal override bool Destroyed => !Live.Contains(this);

        // Unity creates the component, then calls its Awake.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal override bool Destroyed => gameObject is not null && gameObject.Destroyed;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new(routine, this);
            Coroutine.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Coroutine.Running.Remove(routine);
    }

    public class Coroutine
    {
        internal static readonly List<Coroutine> Running = [];
        internal readonly IEnumerator Routine;
        internal readonly MonoBehaviour Owner;
        internal float WakeTime;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner) => (Routine, Owner) = (routine, owner);

        // Runs the routine to its next yield, and waits as long as it asks.
        internal static void Step(Coroutine coroutine)
        {
            Running.Remove(coroutine);
            if (!coroutine.Routine.MoveNext())
                return;
            coroutine.WakeTime = Time.time + (coroutine.Routine.Current is WaitForSeconds wait ? wait.Seconds : 0f);
            Running.Add(coroutine);
        }
    }

    public class WaitForSeconds(float seconds)
    {
        internal readonly float Seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; private set; }

        // The host's clock: lets game time pass, resuming each coroutine when its wait is over.
        public static void Pass(float seconds)
        {
            float end = time + seconds;
            while (Coroutine.Running.Where(c => c.WakeTime <= end).OrderBy(c => c.WakeTime).FirstOrDefault() is { } next)
            {
                time = Math.Max(time, next.WakeTime);
                Coroutine.Step(next);
            }
            time = end;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene(string name)
    {
        public string name { get; } = name;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene(sceneName), LoadSceneMode.Single);
    }
}
