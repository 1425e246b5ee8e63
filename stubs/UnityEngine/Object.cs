// Stand-in for Unity's object model (UnityEngine.dll cannot be had here): objects, GameObjects,
// components and one scene, with Unity's destroyed-object null, plus the stand-in-only frame call.
// Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;
        internal bool Destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed, bNull = ReferenceEquals(b, null) || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return this == o as Object; }
        public override int GetHashCode() { return _id; }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, OnDestroy included, whereas Unity waits until the
            // end of the current frame.
            if (obj == null) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { Destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object
        {
            // This stub makes a shallow copy, so a cloned GameObject shares its component and
            // child lists with the original and is not registered in All, whereas Unity copies the
            // whole hierarchy.
            T copy = (T)original.MemberwiseClone();
            copy._id = ++_lastId;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Live components of active GameObjects.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public Scene scene { get { return new Scene(); } }
        public bool activeInHierarchy { get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { _active = value; }

        // Creates the component and calls its Awake, as Unity does.
        public T AddComponent<T>() where T : Component
        {
            // Awake runs here even on an inactive GameObject, whereas Unity defers it until the
            // object becomes active; OnEnable is never called.
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            Components.Add(c);
            StandIn.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in Components.ToArray()) Destroy(c);
            if (transform.parent != null) transform.parent.Children.Remove(transform);
            All.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        internal override void OnDestroyed()
        {
            StandIn.Call(this, "OnDestroy");
            gameObject.Components.Remove(this);
            base.OnDestroyed();
        }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null) _parent.Children.Remove(this);
                _parent = value;
                if (value != null) value.Children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Stand-in only: what the game's engine loop and the player do.</summary>
    public static class StandIn
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();

        /// <summary>The keys are pressed (and held) during the next frame.</summary>
        public static void Press(params KeyCode[] keys) { Keys.UnionWith(keys); }

        /// <summary>Runs LateUpdate on every enabled MonoBehaviour of an active GameObject,
        /// advances the time, then lets go of the keys.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour mb in Object.FindObjectsOfType<MonoBehaviour>())
                if (mb != null && mb.enabled) Call(mb, "LateUpdate");
            Time.unscaledTime += FrameSeconds;
            Keys.Clear();
        }

        /// <summary>Destroys every GameObject and resets the engine's global state.</summary>
        public static void Reset()
        {
            foreach (GameObject g in GameObject.All.ToArray()) Object.Destroy(g);
            Keys.Clear();
            Time.unscaledTime = 0f;
            RenderSettings.Reset();
            Shader.Globals.Clear();
            LightmapSettings.lightmaps = new LightmapData[0];
        }

        internal static void Call(object target, string method)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // The stand-in has one scene, which holds every GameObject.
    public struct Scene
    {
        public GameObject[] GetRootGameObjects()
        {
            return GameObject.All.Where(g => g.transform.parent == null).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return true; }
        public static bool operator !=(Scene a, Scene b) { return false; }
        public override bool Equals(object o) { return o is Scene; }
        public override int GetHashCode() { return 0; }
    }
}
