// Plain stand-in for the parts of Unity that the plugin uses; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None, LeftShift, LeftControl, LeftAlt }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion { }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        public static float time;
    }

    public static class Input
    {
        public static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
    }

    public class Object
    {
        /// <summary>
        /// Destroy here calls OnDestroy at once and leaves the components attached, unlike Unity,
        /// which destroys at the end of the frame, after which the object compares equal to null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var targets = obj is GameObject go ? go.m_components.ToArray() : new Object[] { obj };
            foreach (var target in targets)
            {
                target.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
            }
        }
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public class GameObject : Object
    {
        public readonly Transform transform = new Transform();
        internal readonly List<Component> m_components = new List<Component>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            m_components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T? GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject = null!;
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<IEnumerator> s_coroutines = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) s_coroutines.Add(routine);
        }

        /// <summary>Runs one frame: advances Time.time and steps every started coroutine once.</summary>
        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.time += deltaTime;
            foreach (var routine in s_coroutines.ToArray())
            {
                if (!routine.MoveNext()) s_coroutines.Remove(routine);
            }
        }
    }
}
