// Stand-in of the Unity player loop, Time and the legacy Input class (UnityEngine). The host
// steps frames with Engine.Step and holds keys with Input.Hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Object> destroyQueue = new();
        internal static readonly HashSet<Graphic> dirty = new();
        private static readonly Dictionary<(Type, string), MethodInfo?> messages = new();

        /// <summary>One frame: Awake and Start where due, Update, coroutines, destruction, UI rebuild.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // Only Start and Update are sent each frame; Unity's player loop also sends
            // FixedUpdate and LateUpdate, which nothing here calls.
            MonoBehaviour[] behaviours = objects.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour behaviour in behaviours.Where(Running))
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
                if (Running(behaviour))
                    Send(behaviour, "Update");
            }
            foreach (MonoBehaviour behaviour in behaviours.Where(Running))
                foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
                    if (behaviour.coroutines.Contains(coroutine) && !coroutine.Resume())
                        behaviour.coroutines.Remove(coroutine);
            DestroyQueued();
            foreach (Graphic graphic in dirty.ToArray().Where(g => g && g.enabled && g.gameObject.activeInHierarchy))
            {
                dirty.Remove(graphic);
                graphic.Rebuild();
            }
        }

        /// <summary>Destroys every object, as when the host quits.</summary>
        public static void Reset()
        {
            destroyQueue.AddRange(objects.Where(g => g.transform.parent is null));
            DestroyQueued();
            objects.Clear();
            dirty.Clear();
            Input.ReleaseAll();
        }

        private static bool Running(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Wake(GameObject root)
        {
            foreach (GameObject g in root.Hierarchy().Where(g => g.activeInHierarchy))
                foreach (MonoBehaviour behaviour in g.components.OfType<MonoBehaviour>().ToArray().Where(b => !b.awake))
                {
                    behaviour.awake = true;
                    // Only Awake is sent; Unity follows it with OnEnable, which this stub never
                    // sends, whether on waking, on SetActive or on setting enabled.
                    Send(behaviour, "Awake");
                }
        }

        private static void DestroyQueued()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] queue = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in queue.Where(o => o))
                {
                    if (o is GameObject g)
                    {
                        g.transform.parent?.children.Remove(g.transform);
                        foreach (GameObject child in g.Hierarchy().ToArray())
                        {
                            foreach (Component component in child.components.ToArray())
                                Kill(component);
                            child.destroyed = true;
                            objects.Remove(child);
                        }
                    }
                    else if (o is Component c)
                    {
                        Kill(c);
                        c.gameObject.components.Remove(c);
                    }
                    else
                        o.destroyed = true;
                }
            }
        }

        private static void Kill(Component component)
        {
            if (component is MonoBehaviour { awake: true } behaviour)
            {
                if (Running(behaviour))
                    Send(behaviour, "OnDisable");
                Send(behaviour, "OnDestroy");
                behaviour.coroutines.Clear();
            }
            component.destroyed = true;
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo? method))
            {
                for (Type? t = type; method is null && t is not null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[(type, message)] = method;
            }
            // With DoNotWrapExceptions, an exception thrown in a message leaves Step as it is and
            // ends the frame there, whereas Unity logs it and carries on with the other scripts.
            method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;
        internal Coroutine(IEnumerator routine) => this.routine = routine;

        /// <summary>Runs to the next yield unless it waits on an unfinished operation; false once it ends.</summary>
        internal bool Resume() => routine.Current is AsyncOperation { isDone: false } || routine.MoveNext();
    }

    /// <summary>A key reads as down only in the first frame it is held.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> held = new();
        public static bool GetKey(KeyCode key) => held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => held.TryGetValue(key, out int frame) && frame == Time.frameCount;
        /// <summary>Host: holds the key from the next frame on.</summary>
        public static void Hold(KeyCode key) => held.TryAdd(key, Time.frameCount + 1);
        public static void Release(KeyCode key) => held.Remove(key);
        internal static void ReleaseAll() => held.Clear();
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, LeftControl, LeftAlt,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}
