// Stand-in for Unity's UnityEngine (the engine is not rebuilt): objects, components and the frame loop
// that the host (the example) runs. Only the members that BossGate and the example call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, == is not overridden here, so null checks compare plain references.
    /// </summary>
    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return m_id; }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name = "")
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
        }

        public Transform transform { get; }

        // Creates the component and calls its Awake, as Unity does.
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Add(behaviour);
            // Only Awake is sent here. Unity also calls OnEnable right after Awake and Start
            // before the first Update, and this stub calls neither.
            EngineLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components) if (c is T found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return m_gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Ignored in this stub, which never sends a Layout event. Unity sends one ahead of each
        /// event when this is true.
        /// </summary>
        public bool useGUILayout { get; set; } = true;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>The host's entry into the engine: input events and frames.</summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Queue<Event> s_input = new Queue<Event>();
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        /// <summary>Text and screen rect of every label and text field of the last Repaint.</summary>
        public static readonly List<KeyValuePair<Rect, string>> Drawn = new List<KeyValuePair<Rect, string>>();

        internal static void Add(MonoBehaviour behaviour) { s_behaviours.Add(behaviour); }

        internal static void Send(object target, string message)
        {
            Type type = target.GetType();
            string key = type.FullName + "." + message;
            if (!s_methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Unity] Exception in " + key + ": " + e.InnerException); }
        }

        public static void Input(Event e) { s_input.Enqueue(e); }

        /// <summary>One frame of the given seconds: Update on every enabled behaviour, then OnGUI once per input event and once for Repaint.</summary>
        public static void Frame(float seconds)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            foreach (MonoBehaviour b in s_behaviours.ToArray()) if (b.enabled) Send(b, "Update");
            Vector2 mouse = Event.current.mousePosition;
            while (s_input.Count > 0) Gui(s_input.Dequeue());
            Drawn.Clear();
            Gui(new Event { type = EventType.Repaint, mousePosition = mouse });
        }

        private static void Gui(Event e)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
            {
                if (!b.enabled) continue;
                Event.current = e;
                GUI.BeginPass();
                Send(b, "OnGUI");
            }
        }
    }
}
